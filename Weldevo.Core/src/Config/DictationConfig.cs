/*
 * Reads the dictation settings from JSON text into a record and, per transcript, picks the cleanup
 * prompt and filler lists to use. Load reads a file and hands the text to Parse, which throws when
 * any required property is missing; cleanup_other, sentence_start_fillers, each model's bundled
 * and verbatim_only, vad chunk_s and a prompt's numbers may be absent. At dictation time
 * CleanupFor and the filler lookups classify the raw transcript through SpokenLanguage and choose
 * among the parsed templates and lists.
 */
using System.Text.Json;
using Weldevo.Core.Text;

namespace Weldevo.Core.Config;

public sealed record DictationConfig
{
    public required string AsrContextTemplate { get; init; }

    public required PromptTemplate Cleanup { get; init; }
    public required PromptTemplate CleanupEnglish { get; init; }

    /// <summary>
    /// Null when cleanup_other is absent, in which case CleanupFor falls back to CleanupEnglish.
    /// </summary>
    public PromptTemplate? CleanupOther { get; init; }

    /// <summary>
    /// Compared ordinally, so only these exact lowercase spellings are filtered out; "Um" would
    /// stay.
    /// </summary>
    private static readonly HashSet<string> EnglishFillers = new(StringComparer.Ordinal)
    {
        "uh", "um", "umm", "uhm", "er", "ah", "like", "so basically", "basically", "you know"
    };

    /// <summary>
    /// For a transcript SpokenLanguage classes as other, keeps only the configured fillers that are
    /// not in EnglishFillers, so words such as "like" stay in the text; otherwise returns the
    /// configured list itself. Example: ["um", "eh"] becomes ["eh"].
    /// </summary>
    private static IReadOnlyList<string> For(
        string raw, IReadOnlyList<string> fillers) =>
        SpokenLanguage.IsOther(raw) ? fillers
            .Where(f => !EnglishFillers.Contains(f))
            .ToList() : fillers;

    public IReadOnlyList<string> VerbatimFillersFor(string raw) =>
        For(raw, VerbatimFillers);
    public IReadOnlyList<string> RuleFillersFor(string raw) => For(raw, RuleFillers);

    /// <summary>
    /// CJK is tested first, so a transcript with any CJK text gets Cleanup even if it also looks
    /// English.
    /// </summary>
    public PromptTemplate CleanupFor(string raw) =>
        SpokenLanguage.HasCjk(raw) ? Cleanup
        : SpokenLanguage.LooksEnglish(raw) ? CleanupEnglish
        : CleanupOther ?? CleanupEnglish;

    public required PromptTemplate Verbatim { get; init; }
    public required IReadOnlyList<string> VerbatimFillers { get; init; }
    public required IReadOnlyList<string> RuleFillers { get; init; }
    public IReadOnlyList<string> SentenceStartFillers { get; init; } = [];
    public required IReadOnlyList<ModelSpec> Models { get; init; }
    public required VadSettings Vad { get; init; }
    public required int PasteDelayMs { get; init; }
    public required int KeepTakes { get; init; }
    public required int LoadTimeoutSeconds { get; init; }

    /// <summary>
    /// Returns the first spec whose key matches exactly, comparing ordinally.
    /// </summary>
    public ModelSpec Model(string key) =>
        Models.FirstOrDefault(m => m.Key == key)
        ?? throw new KeyNotFoundException($"config.json has no model '{key}'");

    public static DictationConfig Load(string path) =>
        Parse(File.ReadAllText(path));

    public static DictationConfig Parse(string json)
    {
        // The document is disposed when Parse returns, so every value is read out into strings and
        // numbers before then.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // The verbatim object serves both as the Verbatim prompt and as the holder of the filler
        // lists.
        var verbatim = root.GetProperty("verbatim");
        var vad = root.GetProperty("vad");
        return new DictationConfig
        {
            AsrContextTemplate = root.GetProperty("asr_context").GetString() ?? "",
            Cleanup = ParsePrompt(root.GetProperty("cleanup")),
            CleanupEnglish = ParsePrompt(root.GetProperty("cleanup_en")),
            CleanupOther = root.TryGetProperty("cleanup_other", out var cleanupOtherElement) ? ParsePrompt(cleanupOtherElement) : null,
            Verbatim = ParsePrompt(verbatim),
            VerbatimFillers = Strings(verbatim.GetProperty("fillers")),
            RuleFillers = Strings(verbatim.GetProperty("rule_fillers")),
            SentenceStartFillers = verbatim.TryGetProperty(
                "sentence_start_fillers", out var fillers) ? Strings(fillers) : [],
            Models = root.GetProperty("models").EnumerateObject().Select(p => new ModelSpec(
                p.Name, p.Value.GetProperty("file").GetString()!,
                p.Value.GetProperty("sha256").GetString()!,
                p.Value.GetProperty("size").GetInt64(),
                p.Value.GetProperty("url").GetString()!,
                p.Value.TryGetProperty("bundled", out var b) && b.GetBoolean(),
                p.Value.TryGetProperty("verbatim_only", out var v)
                && v.GetBoolean())).ToList(),
            Vad = new VadSettings(
                vad.GetProperty("threshold").GetDouble(),
                vad.GetProperty("min_gap_s").GetDouble(),
                vad.GetProperty("min_group_s").GetDouble(),
                vad.GetProperty("max_group_s").GetDouble(),
                vad.GetProperty("pad_s").GetDouble(),
                vad.TryGetProperty("chunk_s", out var chunk) ? chunk.GetDouble() : null),
            PasteDelayMs = root.GetProperty("paste_delay_ms").GetInt32(),
            KeepTakes = root.GetProperty("keep_takes").GetInt32(),
            LoadTimeoutSeconds = root.GetProperty("load_timeout_s").GetInt32()
        };
    }

    /// <summary>
    /// Each shot is a JSON array of two strings plus an optional third, which becomes null when
    /// missing; null strings become empty.
    /// </summary>
    private static PromptTemplate ParsePrompt(JsonElement e) => new(
        e.GetProperty("system").GetString() ?? "",
        e.GetProperty("shots").EnumerateArray().Select(s => new Shot(
            s[0].GetString() ?? "", s[1].GetString() ?? "",
            s.GetArrayLength() > 2 ? s[2].GetString() : null)).ToList(),
        e.TryGetProperty("numbers", out var n) ? n.GetString() : null);

    /// <summary>
    /// A null array element becomes an empty string rather than being skipped.
    /// </summary>
    private static List<string> Strings(JsonElement e) =>
        e.EnumerateArray().Select(x => x.GetString() ?? "").ToList();
}
