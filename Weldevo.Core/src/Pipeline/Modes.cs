/*
 * Declares the enumerations the dictation pipeline reports and is configured with: modes, phases
 * and status steps, error kinds, failure reasons, first-run phases, residency modes, and the
 * outcomes of sending the paste keystroke and of starting the recorder. They carry no behaviour,
 * and their ordinal values follow declaration order, e.g. DictationMode.Verbatim is 0.
 */
namespace Weldevo.Core.Pipeline
{
    public enum DictationMode { Verbatim, Clean, Raw }

    /// <summary>The pipeline's current phase.</summary>
    public enum DictationPhase { Idle, Listening, Processing }

    /// <summary>What the pipeline is doing.</summary>
    public enum DictationStatus { Listening, Recognizing, Cleaning, CleaningVerbatim }

    public enum ErrorKind
    {
        ModelsMissing, MicrophoneDenied, MicrophoneUnavailable, RecorderFailed,
        NoSpeech, RecognitionFailed, NoText,
        CleanupFailed, VerbatimFellBack, CleanupModelMissing, CleanupTranslated, CleanupUnsupported,
        PasteFailed, PasteBlockedElevated, ClipboardFailed,
        Busy, NothingToRetry, Copied, Unexpected,
    }

    public enum FailureReason
    {
        OutOfMemory, ModelLoadFailed, ModelLoadTimeout, RequestFailed, HttpError, EmptyResult, NotLikeSpeech,
    }

    public enum FirstRunPhase { Idle, Preparing, Done }

    public enum ResidencyMode { OnDemand, CleanupResident, BothResident }

    public enum PasteKeyResult { Sent, TargetElevated, Failed }

    public enum RecorderFailure { PermissionDenied, NoDevice, Failed }
}
