/*
 * The two occasions a usage recap is shown for.
 */
namespace Weldevo.Core.Stats;

/// <summary>
/// A keepsake rather than a score, shown on the day it lands (never later).
/// </summary>
public enum RecapKind
{
    YearEnd,
    Anniversary
}
