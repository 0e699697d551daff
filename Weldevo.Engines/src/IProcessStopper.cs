/*
 * Declares a single operation that asks a given process to stop, returning a bool.
 */
using System.Diagnostics;

namespace Weldevo.Engines;

public interface IProcessStopper
{
    bool RequestStop(Process process);
}
