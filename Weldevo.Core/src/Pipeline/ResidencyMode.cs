/*
 * Chooses which llama-server processes stay loaded between dictations.
 */
namespace Weldevo.Core.Pipeline;

/// <summary>
/// Which server holds the device between uses.
/// </summary>
public enum ResidencyMode
{
    OnDemand,
    CleanupResident,

    /// <summary>Both servers stay up between uses: no per-dictation load.</summary>
    BothResident
}
