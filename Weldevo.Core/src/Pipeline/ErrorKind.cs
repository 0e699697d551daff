/*
 * Every outcome the user can be shown after a dictation, listed from models and microphone through
 * recognition, cleanup and paste to general ones such as Busy and Copied. Each kind stands for
 * what the user is told, so close cases such as a blocked paste and a failed clipboard write stay
 * apart.
 */
namespace Weldevo.Core.Pipeline;

public enum ErrorKind
{
    ModelsMissing,
    MicrophoneDenied,
    MicrophoneUnavailable,
    RecorderFailed,
    MicrophoneSilent,
    NoSpeech,
    RecognitionFailed,
    NoText,
    CleanupFailed,

    /// <summary>Cleanup finished, was refused, and the words it was refused from still went out.</summary>
    VerbatimFellBack,

    CleanupModelMissing,
    CleanupFellBack,
    CleanupUnsupported,
    PasteFailed,

    /// <summary>
    /// The program that was frontmost when the paste keys went out has higher privilege than this
    /// process (Windows: it ran as administrator and this does not), and Windows blocked the input.
    /// Unfixable from here, but the words mean something different from a generic paste failure.
    /// </summary>
    PasteBlockedElevated,

    /// <summary>
    /// The words were cleaned up and not pasted because writing them to the clipboard failed.
    /// Distinct from PasteFailed, which means the words were already there for pasting by hand.
    /// </summary>
    ClipboardFailed,
    Busy,
    NothingToRetry,
    /// <summary>
    /// Copied sits among these kinds even though it reports a copy, so not every kind is a failure.
    /// </summary>
    Copied,
    Unexpected
}
