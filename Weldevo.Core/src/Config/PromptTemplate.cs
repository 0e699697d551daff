/*
 * Parses a JSON settings text into an immutable DictationConfig and turns its prompt templates
 * into the text sent for each dictation. Parse reads required keys with GetProperty, so a missing
 * one throws, while optional keys become null, false or an empty list. For each take, the caller
 * picks a cleanup prompt and filler lists by passing the raw text and an optional kind to
 * SpokenLanguage.Kind, then calls Render on the chosen template with the glossary words and the
 * digit toggle.
 */
using System.Text.Json;
using Weldevo.Core.Text;

namespace Weldevo.Core.Config;

/// <summary>
/// A cleanup prompt: the rules, the in-prompt examples, and optionally a
/// <c>{numbers}</c> slot that the digit toggle fills or removes.
/// </summary>
public sealed record PromptTemplate(
    string System,
    IReadOnlyList<Shot> Shots,
    string? Numbers = null)
{
    /// <summary>
    /// The exact token Render looks for, compared ordinally and so case-sensitively; lines holding
    /// it are dropped through Vocabulary.RemoveLines when the numbers rule is not used.
    /// </summary>
    public const string NumbersPlaceholder = "{numbers}";

    /// <summary>
    /// The prompt with the glossary appended, and the numbers rule either filled in
    /// (digits wanted, this model converts them) or taken out (they are not).
    /// When digits are wanted, each shot that carries digit-bearing text in
    /// <see cref="Shot.CleanedDigits"/> shows the model its converted form;
    /// without it, every <c>100</c> in a conversion shot is a reason to refuse one.
    /// </summary>
    public (string System, IReadOnlyList<Shot> Shots) Render(IReadOnlyList<string> words, bool digits)
    {
        // The glossary is filled in first, so the numbers step below works on the already filled
        // prompt.
        var system = Vocabulary.FillSystemPrompt(System, words);

        // Only digits true with a non-null Numbers fills the slot; digits true with Numbers null
        // takes the removal branch, the same as digits false.
        system = digits && Numbers is not null
            ? system.Replace(NumbersPlaceholder, Numbers, StringComparison.Ordinal)
            : Vocabulary.RemoveLines(system, NumbersPlaceholder);

        // Each shot with a non-null CleanedDigits becomes a copy whose Cleaned is that text, and
        // the rest keep their Cleaned; the result is a new list, so the template's own Shots stay
        // as they were.
        IReadOnlyList<Shot> shots = digits
            ? [.. Shots.Select(s => s with { Cleaned = s.CleanedDigits ?? s.Cleaned })]
            : Shots;

        return (system, shots);
    }
}

/// <summary>
/// All settings in one immutable record with init-only properties, built by Parse; the required
/// members cannot be left unset.
/// </summary>
public sealed record DictationConfig
{
    /// <summary>
    /// English fillers too often appear in a sentence. Remove these only for
    /// speech that is neither English nor CJK.
    /// </summary>
    private static readonly HashSet<string> EnglishFillers = new(StringComparer.Ordinal)
    {
        "uh", "um", "umm", "uhm", "er", "ah", "like", "so basically", "basically", "you know"
    };

    public required string AsrContextTemplate { get; init; }

    public required PromptTemplate Cleanup { get; init; }
    public required PromptTemplate CleanupEnglish { get; init; }
    public PromptTemplate? CleanupOther { get; init; }

    /// <summary>
    /// Only for SpeechKind.Other does it build a filtered copy; for example ["um", "ehm"] becomes
    /// ["ehm"]. Any other kind returns the given list instance unchanged.
    /// </summary>
    private static IReadOnlyList<string> For(
        string raw, IReadOnlyList<string> fillers, SpeechKind? kind) =>
        SpokenLanguage.Kind(raw, kind) is SpeechKind.Other
            ? [.. fillers.Where(f => !EnglishFillers.Contains(f))]
            : fillers;

    public IReadOnlyList<string> VerbatimFillersFor(
        string raw, SpeechKind? kind = null) => For(raw, VerbatimFillers, kind);

    public IReadOnlyList<string> RuleFillersFor(string raw, SpeechKind? kind = null) =>
        For(raw, RuleFillers, kind);

    /// <summary>
    /// CJK speech gets Cleanup, English gets CleanupEnglish, and every other kind falls to the last
    /// arm.
    /// </summary>
    public PromptTemplate CleanupFor(string raw, SpeechKind? kind = null) =>
        SpokenLanguage.Kind(raw, kind) switch {
            SpeechKind.Cjk => Cleanup,
            SpeechKind.English => CleanupEnglish,
            // Older config files have no `cleanup_other`; the generic English
            // prompt is then the safest shared fallback.
            _ => CleanupOther ?? CleanupEnglish,
        };
    public required PromptTemplate Verbatim { get; init; }
    public required IReadOnlyList<string> VerbatimFillers { get; init; }
    public required IReadOnlyList<string> RuleFillers { get; init; }
    /// <summary>
    /// Both default to empty, and Parse also sets them to empty when their keys are absent.
    /// </summary>
    public IReadOnlyList<string> SentenceStartFillers { get; init; } = [];
    public IReadOnlyList<string> StandaloneFillers { get; init; } = [];

    public required IReadOnlyList<ModelSpec> Models { get; init; }
    public required VadSettings Vad { get; init; }

    /// <summary>
    /// These are read with GetInt32, so a fractional or out-of-range JSON number makes Parse throw.
    /// </summary>
    public required int PasteDelayMs { get; init; }
    public required int KeepTakes { get; init; }
    public required int LoadTimeoutSeconds { get; init; }

    /// <summary>
    /// Linear search with an exact ordinal key match, where the first match wins; an unknown key
    /// throws rather than returning null.
    /// </summary>
    public ModelSpec Model(string key) =>
        Models.FirstOrDefault(m => m.Key == key)
        ?? throw new KeyNotFoundException($"config.json has no model '{key}'");

    /// <summary>
    /// Reads the whole file at once; file errors and JSON errors both reach the caller.
    /// </summary>
    public static DictationConfig Load(string path) =>
        Parse(File.ReadAllText(path));

    public static DictationConfig Parse(string json)
    {
        // Every list is materialized with ToList before the using scope ends, so no JsonElement is
        // used after the document is disposed.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var verbatim = root.GetProperty("verbatim");
        var vad = root.GetProperty("vad");

        return new DictationConfig
        {
            AsrContextTemplate = root.GetProperty("asr_context").GetString() ?? "",

            Cleanup = ParsePrompt(root.GetProperty("cleanup")),
            CleanupEnglish = ParsePrompt(root.GetProperty("cleanup_en")),
            CleanupOther = root.TryGetProperty("cleanup_other", out var co)
                ? ParsePrompt(co)
                : null,

            Verbatim = ParsePrompt(verbatim),
            VerbatimFillers = Strings(verbatim.GetProperty("fillers")),
            RuleFillers = Strings(verbatim.GetProperty("rule_fillers")),
            SentenceStartFillers = verbatim.TryGetProperty("sentence_start_fillers", out var ss)
                ? Strings(ss)
                : [],
            StandaloneFillers = verbatim.TryGetProperty("standalone_fillers", out var st)
                ? Strings(st)
                : [],

            Models = root.GetProperty("models").EnumerateObject().Select(p => new ModelSpec(
                p.Name,
                p.Value.GetProperty("file").GetString()!,
                p.Value.GetProperty("sha256").GetString()!,
                p.Value.GetProperty("size").GetInt64(),
                p.Value.GetProperty("url").GetString()!,
                Bundled: p.Value.TryGetProperty("bundled", out var b) && b.GetBoolean(),
                VerbatimOnly: p.Value.TryGetProperty("verbatim_only", out var v) && v.GetBoolean(),
                Sources: p.Value.TryGetProperty("sources", out var s) ? Strings(s) : null,
                Also: p.Value.TryGetProperty("also", out var a)
                    ? a.EnumerateArray()
                        .Select(ou => (ou.GetProperty("size").GetInt64(), ou.GetProperty("sha256").GetString()!))
                        .ToList()
                    : null)).ToList(),

            Vad = new VadSettings(
                Threshold: vad.GetProperty("threshold").GetDouble(),
                MinGapSeconds: vad.GetProperty("min_gap_s").GetDouble(),
                MinGroupSeconds: vad.GetProperty("min_group_s").GetDouble(),
                MaxGroupSeconds: vad.GetProperty("max_group_s").GetDouble(),
                PadSeconds: vad.GetProperty("pad_s").GetDouble(),
                ChunkSeconds: vad.TryGetProperty("chunk_s", out var c) ? c.GetDouble() : null,
                SplitSpeechSeconds: vad.TryGetProperty("split_speech_s", out var sp) ? sp.GetDouble() : null),

            PasteDelayMs = root.GetProperty("paste_delay_ms").GetInt32(),
            KeepTakes = root.GetProperty("keep_takes").GetInt32(),
            LoadTimeoutSeconds = root.GetProperty("load_timeout_s").GetInt32(),
        };
    }

    /// <summary>
    /// Each shot must be an array of at least two items, because indexing a shorter one throws; a
    /// third item, if present, is the digits variant.
    /// </summary>
    private static PromptTemplate ParsePrompt(JsonElement e) => new(
        System: e.GetProperty("system").GetString() ?? "",
        Shots: e.GetProperty("shots").EnumerateArray()
            .Select(s => new Shot(
                s[0].GetString() ?? "",
                s[1].GetString() ?? "",
                // [raw, cleaned] or [raw, cleaned, cleaned_with_digits]
                s.GetArrayLength() > 2 ? s[2].GetString() : null))
            .ToList(),
        Numbers: e.TryGetProperty("numbers", out var n) ? n.GetString() : null);

    /// <summary>
    /// JSON null entries become empty strings, so the list keeps its original length and order.
    /// </summary>
    private static List<string> Strings(JsonElement e) =>
        e.EnumerateArray().Select(x => x.GetString() ?? "").ToList();
}
