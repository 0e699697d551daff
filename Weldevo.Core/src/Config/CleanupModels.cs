namespace Weldevo.Core.Config;

/// <summary>The cleanup passes this install carries.</summary>
public static class CleanupModels
{
    /// <summary>The released model, and the fallback.</summary>
    public const string Standard = "llm";

    public const string Small = "llm_small";

    public const string Lite = "llm_lite";

    public static readonly IReadOnlyList<string> All = [Standard, Small, Lite];
}
