/*
 * Runs a hidden window on a dedicated STA thread and marshals work onto it. Invoke queues a
 * closure, posts WM_RUN, and blocks until the closure completes. The static window procedure finds
 * the owning instance by window handle, drains the whole queue in order, and passes other messages
 * to the Message event. The constructor doesn't return until the window handle exists, and Dispose
 * closes the window and waits a bounded time for the thread to end.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Weldevo.Windows.Interop;

namespace Weldevo.Windows.Interop;

/// <summary>
/// A hidden window on its own STA thread. Work handed to Invoke runs there, in order, through
/// a posted message; other messages are raised through <see cref="Message"/>.
/// </summary>
internal sealed partial class MessageThread : IDisposable
{
    const uint WM_RUN = Native.WM_APP + 1;

    /// <summary>
    /// The window procedure is static and has no instance, so this map from window handle to
    /// instance is how it finds its queue and event.
    /// </summary>
    static readonly ConcurrentDictionary<nint, MessageThread> ByWindow = new();
    static int _classCounter;

    readonly Thread _thread;
    readonly ConcurrentQueue<Action> _work = new();
    readonly TaskCompletionSource<nint> _ready =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    nint _hwnd;

    public MessageThread(string name)
    {
        _thread = new Thread(Run) { IsBackground = true, Name = name };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // Blocking here means Hwnd is valid from the first Invoke onward.
        _hwnd = _ready.Task.GetAwaiter().GetResult();   // blocks until the window exists
    }

    public nint Hwnd => _hwnd;

    public event Action<uint, nint, nint>? Message;

    /// <summary>Runs func on the message thread and waits for its result; exceptions are
    /// rethrown to the caller.</summary>
    public T Invoke<T>(Func<T> func)
    {
        // A call already on the message thread runs inline; queueing it and waiting would
        // deadlock, since that thread couldn't pump the message it waits for.
        if (Environment.CurrentManagedThreadId == _thread.ManagedThreadId) return func();
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _work.Enqueue(() =>
        {
            try { tcs.SetResult(func()); }
            catch (Exception e) { tcs.SetException(e); }
        });
        if (!Native.PostMessageW(_hwnd, WM_RUN, 0, 0))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastPInvokeError());
        // GetResult rethrows the original exception rather than wrapping it in an
        // AggregateException.
        return tcs.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action action) => Invoke(() => { action(); return 0; });

    [UnmanagedCallersOnly]
    static nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        // Messages for a handle that isn't in the map go straight to default processing.
        if (!ByWindow.TryGetValue(hwnd, out var self))
            return Native.DefWindowProcW(hwnd, msg, wParam, lParam);
        try
        {
            if (msg == Native.WM_DESTROY) { Native.PostQuitMessage(0); return 0; }
            if (msg == WM_RUN)
            {
                while (self._work.TryDequeue(out var work)) work();
                return 0;
            }
            self.Message?.Invoke(msg, wParam, lParam);
            return Native.DefWindowProcW(hwnd, msg, wParam, lParam);
        }
        catch (Exception) { return 0; }   // a delegate that throws across the native boundary kills the process
    }

    public void Dispose()
    {
        // The exchange makes Dispose run once and leaves Hwnd at 0 afterwards.
        var h = Interlocked.Exchange(ref _hwnd, 0);
        if (h == 0) return;
        // Default processing of WM_CLOSE destroys the window, and WM_DESTROY then posts the quit
        // message that ends the thread's message loop.
        Native.PostMessageW(h, Native.WM_CLOSE, 0, 0);
        _thread.Join(TimeSpan.FromSeconds(2));
    }
}
