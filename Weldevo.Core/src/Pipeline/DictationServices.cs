using Weldevo.Core.Models;
using Weldevo.Core.Llm;

namespace Weldevo.Core.Pipeline;

/// Everything the pipeline reaches across a boundary, so one take runs against real machinery and, in verifications, against
/// simulated machinery, with the same orchestration over both.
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
    Func<StartPlan>? Plan = null,
    Func<bool>? LivePreview = null);
