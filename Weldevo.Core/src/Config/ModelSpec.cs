namespace Weldevo.Core.Config;

/// <summary>Where a model comes from, where it goes, and what makes it the right one.</summary>
public sealed record ModelSpec(
    string Key,
    string File,
    string Sha256,
    long Size,
    string Url,
    bool Bundled,
    bool VerbatimOnly = false,
    IReadOnlyList<string>? Sources = null,
    IReadOnlyList<(long Size, string Sha256)>? Also = null)
{
    /// <summary>
    /// The digest for a file of this size. The spec's own first — the
    /// default build reads no settings file, and wanting the model must not
    /// depend on one being written. Then <c>models.checksums[key][size]</c>
    /// from the app's settings, for a file that differs but matches a
    /// digest accepted before on the fallback path.
    /// </summary>
    public string? ShaFor(long size) => size == this.Size ? Sha256 : Also?.FirstOrDefault(a => a.Size == size).Sha256;

    /// <summary>
    /// A cleanup model as opposed to a separate verbatim one. The two use
    /// different prompts, so turning cleanup off stops whatever of these is
    /// loaded rather than any verbatim model sharing its memory — which,
    /// short of the enum matching exactly, is the whole list.
    /// </summary>
    public bool IsCleanup => Key == "llm" || Key.StartsWith("llm_", StringComparison.Ordinal);
}

public static class CleanupModels
{
    public const string Standard = "llm";
    public const string Small = "llm_small";
    public const string Lite = "llm_lite";
    public const string Community = "llm_community";
    public const string SmallCommunity = "llm_small_community";

    /// <summary>
    /// Every cleanup model. Iterated for download, freshness and removal —
    /// the community ones need the same handling and wizard keeping to size
    /// would leave them on disk.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Standard,
        Small,
        Lite,
        Community,
        SmallCommunity,
    ];

    /// <summary>Every size, so <c>LlmSmall</c> means one choice rather than two in the Settings picker.</summary>
    public static readonly IReadOnlyList<string> Sizes =
    [
        Standard,
        Small,
        Lite,
    ];

    private const string CommunitySuffix = "_community";

    public static bool IsCommunity(string key) => key.EndsWith(CommunitySuffix, StringComparison.Ordinal);

    /// <summary>Small and standard have a community variant; lite has no derivative corpus to fine-tune.</summary>
    public static bool HasCommunity(string key) => SizeOf(key) is Standard or Small;

    public static string SizeOf(string key) => IsCommunity(key) ? key[..^CommunitySuffix.Length] : key;

    public static string Of(string size, bool community) => community && HasCommunity(size) ? SizeOf(size) + CommunitySuffix : SizeOf(size);
}

public sealed record VadSettings(
    double Threshold,
    double MinGapSeconds,
    double MinGroupSeconds,
    double MaxGroupSeconds,
    double PadSeconds,
    double? ChunkSeconds = null,
    double? SplitSpeechSeconds = null);
