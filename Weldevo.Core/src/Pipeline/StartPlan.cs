/*
 * The placements Start can commit to before recording begins.
 */
namespace Weldevo.Core.Pipeline;

/// <summary>
/// What Start commits to.
/// </summary>
public enum StartPlan
{
    AfterEndKey,
    AsrOnCpu,
    BothOnGpu
}
