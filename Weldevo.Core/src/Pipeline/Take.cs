/*
 * Gives typed access to one recording's directory. Mode and raw text are cached under a lock and
 * written through to their files on every set. Results and segment groups are written as whole
 * files, and log lines are appended with a local timestamp. The constructor reloads mode and raw
 * text from disk, so a Take rebuilt for an existing directory sees what was saved earlier. Read
 * and log-append failures are swallowed, while other writes let exceptions through.
 */
using System.Globalization;
using System.Text;
using Weldevo.Core.Vad;

namespace Weldevo.Core.Pipeline;

/// <summary>
/// 一条录音及其产物，文件直接摆在这一条的目录里：
///
///   audio.wav                录音（保留策略可能删掉它）
///   verbatim.txt             整段原话
///   clean.txt                清理过的
///   segments.json            分组
///   log.txt                  日志
/// </summary>
public sealed class Take
{
    /// <summary>
    /// UTF-8 without a byte-order mark, used for every read and write here.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new(false);
    readonly TimeProvider _time;
    readonly object _lock = new();
    DictationMode? _mode;
    string? _raw;

    public Take(string dir, TimeProvider time)
    {
        Dir = dir;
        _time = time;
        // A missing or unreadable file, or an unknown token, leaves Mode null.
        _mode = DictationModes.FromFileValue(ReadOrNull("mode"));
        // The RawText setter appends a newline, and trimming removes it, so "hi" stored as "hi\n"
        // reads back as "hi". Every trailing newline is trimmed, not just one.
        _raw = ReadOrNull("raw.txt")?.TrimEnd('\n');
    }

    public string Dir { get; }
    public string Name => Path.GetFileName(Dir);
    public string AudioPath => Path.Combine(Dir, "audio.wav");
    public bool HasAudio => File.Exists(AudioPath);

    /// <summary>这一条目录里某个文件的路径。</summary>
    public string FilePath(string name) => Path.Combine(Dir, name);

    /// <summary>这一条的处置方式（<c>mode</c> 文件）。<c>null</c> 没写过。</summary>
    public DictationMode? Mode
    {
        get { lock (_lock) return _mode; }
        set
        {
            lock (_lock)
            {
                _mode = value;
                // Setting null deletes the file rather than writing an empty one.
                Write("mode", value is null ? null : value.Value.ToFileValue() + "\n");
            }
        }
    }

    /// <summary>落盘值，未写过就按 <see cref="DictationMode.Clean"/> 看待。</summary>
    public DictationMode EffectiveMode => Mode ?? DictationMode.Clean;

    /// <summary>原话（<c>raw.txt</c>）；<c>null</c> 没写过。</summary>
    public string? RawText
    {
        get { lock (_lock) return _raw; }
        set
        {
            lock (_lock)
            {
                _raw = value;
                Write("raw.txt", value is null ? null : value + "\n");
            }
        }
    }

    /// <summary>识别判定的语言；未知时为 <c>null</c>。<see cref="Heard"/> 记下的那个。</summary>
    public string? Language { get { lock (_lock) return _language; } }
    string? _language;

    /// <summary>记下识别判定的语言，最后来的那个胜出。</summary>
    public void Heard(string language) { lock (_lock) _language = language; }

    /// <summary>
    /// Verbatim goes to verbatim.txt. Clean and Raw both go to clean.txt, so the later of them
    /// overwrites the earlier.
    /// </summary>
    public void WriteResult(DictationMode mode, string text) =>
        Write(mode == DictationMode.Verbatim ? "verbatim.txt" : "clean.txt", text + "\n");

    /// <summary>分组（起止秒）。</summary>
    public void WriteSegments(IReadOnlyList<TimeRange> groups) => Write(
        "segments.json",
        System.Text.Json.JsonSerializer.Serialize(groups.Select(g => new[] { g.Start, g.End })));

    /// <summary>
    /// Uses local time from the injected TimeProvider with the invariant culture, producing lines
    /// like "14:03:07 started".
    /// </summary>
    public void Log(string message) =>
        AppendLine($"{_time.GetLocalNow().ToString("HH:mm:ss ", CultureInfo.InvariantCulture)}{message}");

    void Write(string name, string? content)
    {
        var p = Path.Combine(Dir, name);
        // File.Delete does nothing for an absent file, so clearing an unset value does not throw.
        if (content is null) File.Delete(p);
        else File.WriteAllText(p, content, Utf8);
    }

    string? ReadOrNull(string name)
    {
        // A missing file surfaces as an IOException subtype and becomes null.
        try { return File.ReadAllText(Path.Combine(Dir, name), Utf8); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    void AppendLine(string line)
    {
        var s = line + "\n";
        // Shares the lock with the cached fields, so appends from this instance run one at a time.
        lock (_lock)
        {
            try { File.AppendAllText(FilePath("log.txt"), s, Utf8); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
