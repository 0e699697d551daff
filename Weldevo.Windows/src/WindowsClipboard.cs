/*
 * Saves the clipboard's contents as raw bytes per format, puts plain text on it, and can later put
 * the saved formats back. Every clipboard call runs on one dedicated message thread, because the
 * clipboard is opened and closed per thread and needs a window handle to own it. Each operation
 * opens the clipboard with retries and always closes it in a finally block. The three registered
 * marker formats are attached to every write this class makes, so that text and every restore
 * carry the same privacy flags. Snapshots are an opaque private subclass, so Restore only puts
 * back what Capture produced.
 */
using System.Text;
using Weldevo.Core.Pipeline;
using Weldevo.Windows.Interop;

namespace Weldevo.Windows;

/// <summary>
/// Every format, not the text alone, so a restore gives back more than text. Plus the exclusion
/// formats that keep our own writes out of clipboard monitors and history.
/// </summary>
public sealed class WindowsClipboard : IClipboard, IDisposable
{
    /// <summary>
    /// Owns the hidden window whose handle is passed to OpenClipboard; disposing the clipboard
    /// disposes this thread.
    /// </summary>
    readonly MessageThread _thread = new("Weldevo clipboard");

    static readonly uint ExcludeFromMonitor = Native.RegisterClipboardFormatW("ExcludeClipboardContentFromMonitorProcessing");
    static readonly uint CanIncludeInHistory = Native.RegisterClipboardFormatW("CanIncludeInClipboardHistory");
    static readonly uint CanUploadToCloud = Native.RegisterClipboardFormatW("CanUploadToCloudClipboard");

    public ClipboardSnapshot? Capture()
    {
        try
        {
            // Any failure, whether the clipboard can't be opened, no format could be read, or an
            // exception is thrown (including a size overflow in ReadGlobal), yields null rather
            // than a partial error.
            return _thread.Invoke(() =>
            {
                if (!Open()) return null;
                try
                {
                    var formats = new List<(uint, byte[])>();
                    // Passing 0 starts the enumeration, each call returns the format after the one
                    // given, and 0 ends it.
                    for (uint f = Native.EnumClipboardFormats(0); f != 0; f = Native.EnumClipboardFormats(f))
                    {
                        // Handle formats: GetClipboardData hands back a GDI handle, not global
                        // memory. Copying the handle bytes sets a corrupt format — skip.
                        if (HandleFormats.Contains(f)) continue;
                        if (f is >= 512 and <= 1023) continue;    // private and GDI-object ranges: meaningless out of process
                        var data = ReadGlobal(Native.GetClipboardData(f));
                        if (data is not null) formats.Add((f, data));
                    }
                    // An empty clipboard gives null, not an empty snapshot.
                    return formats.Count == 0 ? null : new Snapshot(formats);
                }
                finally { Native.CloseClipboard(); }
            });
        }
        catch (Exception) { return null; }   // no window — no access to any of this
    }

    public bool SetText(string text)
    {
        var crlf = text.ReplaceLineEndings("\r\n");   // the clipboard's line ending
        return _thread.Invoke(() =>
        {
            if (!Open()) return false;
            try
            {
                // EmptyClipboard makes this window the clipboard owner, which SetClipboardData
                // requires; if it fails nothing is written.
                if (!Native.EmptyClipboard()) return false;
                // One extra UTF-16 unit stays zero as the terminator: "a\nb" becomes "a\r\nb", 4
                // chars, so 10 bytes with the last two zero.
                var bytes = new byte[(crlf.Length + 1) * 2];
                Encoding.Unicode.GetBytes(crlf.AsSpan(), bytes);
                var ok = Put(Native.CF_UNICODETEXT, bytes);
                MarkPrivate();                        // private regardless of whether it succeeded
                return ok;
            }
            finally { Native.CloseClipboard(); }
        });
    }

    public void Restore(ClipboardSnapshot snapshot)
    {
        try
        {
            _thread.Invoke(() =>
            {
                if (!Open()) return;                 // nothing to restore INTO; the clipboard keeps our own transcript
                try
                {
                    // The clipboard is emptied even for a snapshot this class didn't make, in
                    // which case it is left empty.
                    Native.EmptyClipboard();
                    if (snapshot is not Snapshot s) return;
                    foreach (var (format, data) in s.Formats)
                        Put(format, data);           // best-effort, one format at a time
                    MarkPrivate();
                }
                finally { Native.CloseClipboard(); }
            });
        }
        catch (Exception) { /* prior content lost */ }
    }

    public string? GetText() => _thread.Invoke(() =>
    {
        if (!Open()) return null;
        try
        {
            // The handle stays owned by the clipboard; ReadGlobal copies it so the bytes outlive
            // CloseClipboard.
            var data = ReadGlobal(Native.GetClipboardData(Native.CF_UNICODETEXT));
            // A terminator inside the data truncates undetectably;
            // callers comparing content must match whatever this returns.
            return data is null ? null : Encoding.Unicode.GetString(data).TrimEnd('\0');
        }
        finally { Native.CloseClipboard(); }
    });

    static readonly HashSet<uint> HandleFormats =
    [
        Native.CF_BITMAP, Native.CF_METAFILEPICT, Native.CF_PALETTE,
        Native.CF_ENHMETAFILE, Native.CF_OWNERDISPLAY, Native.CF_DSPBITMAP,
        131 /* CF_DSPMETAFILEPICT */, Native.CF_DSPENHMETAFILE,
    ];

    sealed class Snapshot(List<(uint Format, byte[] Data)> formats) : ClipboardSnapshot
    {
        public List<(uint Format, byte[] Data)> Formats { get; } = formats;
    }

    // Whether the clipboard currently holds the registered format called name.
    internal bool HasFormat(string name)
    {
        // Registering an existing name returns its existing id, so this looks a format up without
        // creating a duplicate.
        var wanted = Native.RegisterClipboardFormatW(name);
        return _thread.Invoke(() =>
        {
            if (!Open()) return false;
            try
            {
                for (uint f = Native.EnumClipboardFormats(0); f != 0; f = Native.EnumClipboardFormats(f))
                    if (f == wanted) return true;
                return false;
            }
            finally { Native.CloseClipboard(); }
        });
    }

    // One zero DWORD per marker format, each on its own allocation.
    void MarkPrivate()
    {
        var zero = new byte[4];
        Put(ExcludeFromMonitor, zero);
        Put(CanIncludeInHistory, zero);
        Put(CanUploadToCloud, zero);
    }

    bool Open()
    {
        // Every attempt runs on the message thread, which sleeps between tries, so a busy
        // clipboard delays any other queued work.
        for (var i = 0; i < 25; i++)                 // ~500 ms: another process may hold the clipboard
        {
            if (Native.OpenClipboard(_thread.Hwnd)) return true;
            Thread.Sleep(20);
        }
        return false;
    }

    static unsafe byte[]? ReadGlobal(nint handle)
    {
        if (handle == 0) return null;
        var size = Native.GlobalSize(handle);
        var ptr = Native.GlobalLock(handle);
        if (ptr == null) return null;
        // GlobalSize is the whole allocation; a size above int.MaxValue throws from checked rather
        // than wrapping.
        try { return new ReadOnlySpan<byte>(ptr, checked((int)size)).ToArray(); }
        finally { Native.GlobalUnlock(handle); }
    }

    static unsafe bool Put(uint format, byte[] data)
    {
        // Clipboard data has to be moveable global memory; at least one byte is allocated so an
        // empty payload still gets a valid handle.
        var g = Native.GlobalAlloc(Native.GMEM_MOVEABLE, (nuint)Math.Max(1, data.Length));
        if (g == 0) return false;
        var ptr = Native.GlobalLock(g);
        if (ptr == null) { Native.GlobalFree(g); return false; }
        data.CopyTo(new Span<byte>(ptr, data.Length));
        Native.GlobalUnlock(g);
        // Ownership passes to the clipboard only on success, so the block is freed only when
        // SetClipboardData refuses it.
        if (Native.SetClipboardData(format, g) == 0) { Native.GlobalFree(g); return false; }
        return true;                                 // the clipboard owns g now — never free it
    }

    public void Dispose() => _thread.Dispose();
}
