using System.Diagnostics;

namespace Weldevo.Engines;

/// <summary>
/// Process stopper with no graceful-shutdown step, so the caller falls back to a hard kill.
/// </summary>
public sealed class KillOnlyStopper : IProcessStopper
{
    /// <summary>Always returns <c>false</c>: there is no graceful shutdown.</summary>
    public bool RequestStop(Process process)
    {
        return false;
    }
}
