using System.Text.Json;
using Weldevo.Core.Text;
using Weldevo.Core.Vad;

namespace Weldevo.Core.Pipeline;

/// <summary>
/// One dictation: the folder that holds every file recorded about it (audio, segments,
/// transcriptions, result, diagnostics).
/// </summary>
public sealed class Take
{
    private static readonly System.Text.UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);
    private readonly TimeProvider _time;
    private readonly object _lock = new();
    private DictationMode? _mode;
    private string? _raw;

    public Take(string dir, TimeProvider time)
    {
        Dir = dir;
        _time = time;
        _mode = DictationModes.FromFileValue(ReadOrNull("mode"));
        _raw = ReadOrNull("raw.txt")?.TrimEnd('\n');
    }

    /// <summary>The take directory.</summary>
    public string Dir { get; }
    /// <summary>The directory's own name.</summary>
    public string Name => Path.GetFileName(Dir);
    public string AudioPath => Path.Combine(Dir, "audio.wav");
    public bool HasAudio => File.Exists(AudioPath);
    public string FilePath(string name) => Path.Combine(Dir, name);

    /// <summary>Null means follow the default mode.</summary>
    public DictationMode? Mode
    {
        get { lock (_lock) return _mode; }
        set
        {
            lock (_lock) { _mode = value; Write("mode", value is null ? null : value.Value.ToFileValue() + "\n"); }
        }
    }
    public DictationMode EffectiveMode => Mode ?? DictationMode.Clean;

    /// <remarks>raw.txt holds just the transcript so raw mode can re-paste it later with no rework.</remarks>
    public string? RawText
    {
        get { lock (_lock) return _raw; }
        set { lock (_lock) { _raw = value; Write("raw.txt", value is null ? null : value + "\n"); } }
    }

    /// <summary>The text stored for a finished take (clean.txt or verbatim.txt).</summary>
    public void WriteResult(DictationMode mode, string text) => Write(mode == DictationMode.Verbatim ? "verbatim.txt" : "clean.txt", text + "\n");

    public void WriteSegments(IReadOnlyList<TimeRange> groups) => Write("segments.json",
        JsonSerializer.Serialize(groups.Select(g => new[] { g.Start, g.End })));

    /// <summary>
    /// Diagnostic breadcrumbs for a run.
    /// </summary>
    public void Log(string message)
    {
        var line = _time.GetLocalNow().ToString("HH:mm:ss ", System.Globalization.CultureInfo.InvariantCulture) + message + "\n";
        lock (_lock)
        {
            try { File.AppendAllText(FilePath("log.txt"), line, Utf8); }
            // A failed breadcrumb never fails whatever produced the text around it.
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private void Write(string name, string? content)
    {
        var path = FilePath(name);
        if (content is null) File.Delete(path);
        else File.WriteAllText(path, content, Utf8);
    }

    private string? ReadOrNull(string name)
    {
        try { return File.ReadAllText(FilePath(name), Utf8); }
        // A take folder that cannot be read back loses its stored mode and transcript rather
        // than crashing the dictation.
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
