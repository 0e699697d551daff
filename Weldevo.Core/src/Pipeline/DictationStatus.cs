/*
 * The step a running dictation is on; cleanup has a separate value for Verbatim.
 */
namespace Weldevo.Core.Pipeline;

public enum DictationStatus
{
    Listening,
    Recognizing,
    Cleaning,
    CleaningVerbatim
}
