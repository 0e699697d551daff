/*
 * The coarse state of a dictation: waiting, recording, or turning the recording into text.
 */
namespace Weldevo.Core.Pipeline;

public enum DictationPhase
{
    Idle,
    Listening,
    Processing
}
