using Weldevo.Core.Audio;
using Weldevo.Core.Llm;
using Weldevo.Core.Text;
using Weldevo.Core.Vad;

namespace Weldevo.Core.Pipeline;

/// <summary>What the engine does changes; what the user sees about it is the front's business.</summary>
public interface IStatusSink
{
    void ShowStatus(DictationStatus status);

    void ClearStatus();

    void ReportError(DictationError error);

    /// <summary>
    /// A paste went through on this mode.
    /// </summary>
    void Pasted(DictationMode mode) => ClearStatus();
}

public interface IRecordingSession
{
    Task StopAsync();

    /// <summary>The audio as it lands, or null when this session cannot share it.</summary>
    LiveAudio? Audio => null;
}

public sealed class RecorderException : Exception
{
    public RecorderException(RecorderFailure failure, string detail) : base(detail)
    {
        Failure = failure;
    }

    public RecorderFailure Failure { get; }
}

public interface ISpeechDetector
{
    IReadOnlyList<SpeechGroup> DetectGroups(string wavPath);

    /// <summary>
    /// Estimate the groups while the key is down, from the audio as it lands.
    /// </summary>
    /// <remarks>
    /// Null when this detector cannot follow audio in flight.
    /// </remarks>
    ILiveSpeechDetector? Follow(LiveAudio audio) => null;
}

public interface ILlamaServerHost
{
    /// <summary>
    /// Start a server for <paramref name="request"/> and hand it over running.
    /// </summary>
    Task<ILlamaServer> StartAsync(ServerRequest request, string logPath, CancellationToken ct);

    /// <summary>
    /// Whether this role still lacks files before <see cref="StartAsync"/> can run it.
    /// </summary>
    public Task<bool> NeedsFirstRunAsync(ServerRole role) => Task.FromResult(false);

}

/// <summary>Whatever the platform needs to put the clipboard back after a paste.</summary>
public abstract class ClipboardSnapshot
{
}

public interface IModelCatalog
{
    /// <summary>Recognition and cleanup both have their models.</summary>
    bool AllReady();

    /// <summary>
    /// The asr model and the server alone, without cleanup's model.
    /// </summary>
    bool RecognitionReady();

    /// <summary>
    /// Whether cleanup only passes the verbatim text through.
    /// </summary>
    public bool CleanupVerbatimOnly => false;
}
