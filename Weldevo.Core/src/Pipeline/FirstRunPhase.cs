/*
 * Progress of the one-time setup before the first dictation.
 */
namespace Weldevo.Core.Pipeline;

public enum FirstRunPhase
{
    Idle,

    /// <summary>First run only: the download and the integrity check.</summary>
    Preparing,
    Done
}
