namespace Weldevo.Core.Pipeline;

/// <summary>
/// The OS / platform side effects and resource providers a dictation attempt
/// needs. Grouping them keeps the pipeline's dependency list readable and lets
/// a single substitute replace a whole collaborator.
/// </summary>
/// <param name="Recorder">The microphone capture session.</param>
/// <param name="SpeechDetector">The voice-activity detector used to trim silence.</param>
/// <param name="Servers">The llama-server host for the speech and cleanup models.</param>
/// <param name="Clipboard">The clipboard port.</param>
/// <param name="PasteKeys">The synthesized paste-keystroke port.</param>
/// <param name="Status">The status overlay port.</param>
/// <param name="Models">The model catalog.</param>
/// <param name="Prewarmer">Driver of background model loading.</param>
/// <param name="Takes">On-disk store of raw takes.</param>
/// <param name="Time">The clock.</param>
/// <param name="PreloadCleanup">
/// Optional pre-load of the cleanup model. Null disables it.
/// </param>
public sealed record DictationServices(
    IRecorder Recorder,
    ISpeechDetector SpeechDetector,
    ILlamaServerHost Servers,
    IClipboard Clipboard,
    IPasteKeys PasteKeys,
    IStatusSink Status,
    IModelCatalog Models,
    IPrewarmer Prewarmer,
    TakeStore Takes,
    TimeProvider Time,
    Func<bool>? PreloadCleanup = null);
