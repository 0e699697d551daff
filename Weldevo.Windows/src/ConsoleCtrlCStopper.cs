/*
 * Stops a console server the way a user at its console would: Ctrl+C. llama-server then shuts down
 * by itself and gives its video memory back, where a kill leaves that to the driver. This process
 * has no console of its own, so it attaches to the server's for the moment it takes to raise the
 * event. It is raised for every process on that console, this one included while attached, so a
 * handler here takes Ctrl+C as handled; it stays installed, so no late event can end this process.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Weldevo.Engines;
using Weldevo.Windows.Interop;

namespace Weldevo.Windows;

public sealed class ConsoleCtrlCStopper : IProcessStopper
{
    /// <summary>A process has one console at a time, so stops take turns.</summary>
    static readonly object Gate = new();
    static bool _handled;

    /// <summary>Sends Ctrl+C to <paramref name="process"/>'s console; false when it couldn't be
    /// sent, and the caller kills the process instead.</summary>
    public unsafe bool RequestStop(Process process)
    {
        lock (Gate)
        {
            if (!_handled) _handled = Native.SetConsoleCtrlHandler(&IgnoreCtrlC, true);
            if (!_handled || !Native.AttachConsole((uint)process.Id)) return false;
            try { return Native.GenerateConsoleCtrlEvent(Native.CTRL_C_EVENT, 0); }
            finally { Native.FreeConsole(); }
        }
    }

    [UnmanagedCallersOnly]
    static int IgnoreCtrlC(uint ctrlType) => ctrlType == Native.CTRL_C_EVENT ? 1 : 0;
}
