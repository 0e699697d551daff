namespace Weldevo.Core.Config;

/// <summary>
/// One model file this app uses, and the exact SHA-256 it must hash to.
/// </summary>
public sealed record ModelSpec(string Key, string File, string Sha256, long Size, string Url, bool Bundled, bool VerbatimOnly = false)
{
    public bool IsCleanup => Key == "llm" || Key.StartsWith("llm_", StringComparison.Ordinal);
}
