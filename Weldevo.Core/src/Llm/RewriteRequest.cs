using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Weldevo.Core.Config;
using Weldevo.Core.Text;

namespace Weldevo.Core.Llm;

/// <summary>
/// The request that turns text into cleaned text.
///
/// Rules go in the system prompt; the text goes in the last user turn,
/// wrapped in <c>&lt;transcript&gt;</c> tags so the model can tell content
/// from context.
///
/// <para>
/// Every examples-off run across the captured sweep came out identical
/// (28/28), so for cleanup the prompt decides and sampling doesn't.
/// Deterministic settings also make a failing clip reproducible instead
/// of lucky.
/// </para>
/// </summary>
public static partial class RewriteRequest
{
    /// <summary>Similarity below this means the output isn't based on the input at all.</summary>
    public const double UnrelatedBelow = 0.15;

    /// <summary>
    /// Where refusal phrasing separates on its own. A real translation keeps
    /// enough of the input to clear it; an apology about sensitive topics
    /// doesn't. Measured against the capture's local runs.
    /// </summary>
    public const double RefusalBelow = 0.5;

    /// <summary>New material from this share up reads as new content, refusals aside.</summary>
    public const double NewShareFrom = 0.7;

    public static string Wrap(string text) => "<transcript>\n" + text + "\n</transcript>";

    /// <summary>16 tokens per character measured through the real chat template, both forms.</summary>
    public static int ContextSize(string raw) => Py.Len(raw) >= 2000 ? 32768 : 8192;

    /// <summary>Every captured clip fits in under half this. Real speech is roughly one to one.</summary>
    public static int MaxTokens(string raw) => 2 * Py.Len(raw) + 256;

    /// <summary>
    /// A cap, not a target — one would take more than three and a half
    /// minutes and the whole pipeline another six (measured). This bounds
    /// the wait when the model stops talking.
    /// </summary>
    public static TimeSpan Timeout(string raw) => TimeSpan.FromSeconds(60 + Py.Len(raw) / 10d);

    /// <summary>
    /// The full chat request — system, fixed examples as prior turns, then
    /// the text. Settings match the capture: temperature 0, and
    /// <c>max_tokens</c> sized from the input.
    /// </summary>
    public static JsonObject Build(string system, IReadOnlyList<Shot> shots, string raw)
    {
        var messages = new JsonArray { new JsonObject { ["role"] = "system", ["content"] = system } };
        foreach (var s in shots)
        {
            messages.Add(new JsonObject { ["role"] = "user", ["content"] = Wrap(s.Said) });
            messages.Add(new JsonObject { ["role"] = "assistant", ["content"] = s.Cleaned });
        }

        messages.Add(new JsonObject { ["role"] = "user", ["content"] = Wrap(raw) });
        return new JsonObject
        {
            ["messages"] = messages,
            ["temperature"] = 0,
            ["max_tokens"] = MaxTokens(raw),
        };
    }

    [GeneratedRegex("</?transcript>")]
    private static partial Regex TranscriptTag();

    public static string CleanOutput(string output) => Py.Strip(TranscriptTag().Replace(output, ""));

    /// <summary>
    /// Output this much longer than the input is the model answering or
    /// adding something. Cleanup only ever shrinks; measured ratios across
    /// the captured clips run 0.32 to 1.26.
    /// </summary>
    public static bool LooksLikeAnAnswer(string raw, string cleaned) => Py.Len(cleaned) > 1.6 * Py.Len(raw) + 30;

    /// <summary>
    /// Refusals are short apology messages, worded the same way across the
    /// couple of models tried. Checked here because two of the clip pairs
    /// turned out to be one, and the shape round-trip won't say so.
    /// </summary>
    [GeneratedRegex(@"我(无法|不能|没办法)|无法(回答|提供|生成|协助|满足)|作为(一个)?\s*(AI|人工智能|语言模型)|抱歉，我|话题(比较|有些|过于)?敏感|换个话题|I can['’]t|I cannot|I['’]m sorry, but|As an AI|申し訳|お答えできません|できかねます|[请請]提供|需要整理的|[识識][别別]文本|テキストを(ご)?(提供|入力|送|貼)|整える(テキスト|文章)|文字起こし(の)?(テキスト|結果|文)を|(?i:please provide|provide the (text|transcript)|the text you('d like| want| would like)|no transcript)")]
    private static partial Regex RefusalPhrase();

    /// <summary>Share of the output's text that isn't in the input. -1 with too little on a side.</summary>
    public static double NewShare(string raw, string cleaned)
    {
        var ids = new Dictionary<string, char>(StringComparer.Ordinal);
        var a = Units(raw, ids);
        var b = Units(cleaned, ids);
        if (a.Length == 0 || b.Length == 0)
        return -1;

        var matched = new SequenceMatcher(b, a, false).GetMatchingBlocks().Sum(m => m.Size);
        return 1 - (double)matched / b.Length;
    }

    /// <summary>
    /// Output that shares almost nothing with the input, and apologies.
    /// Cleanup means changing decisions; summary means dropping most of
    /// the words. Keeping most of the input is what both modes have in
    /// common, and it separates a weak local summary run from a broken
    /// one without waiting for a second model — those stayed above 20.
    /// </summary>
    public static bool LooksUnrelated(string raw, string cleaned)
    {
        var ratio = Similarity(raw, cleaned);
        if (ratio < 0)
            return false;
        return ratio < UnrelatedBelow || (ratio < RefusalBelow && RefusalPhrase().IsMatch(cleaned) && !RefusalPhrase().IsMatch(raw)) || NewShare(raw, cleaned) >= NewShareFrom;
    }

    /// <summary>
    /// Similarity over whole words and symbols rather than characters.
    /// Translation between Japanese and Chinese keeps a third to half of
    /// its words while sharing only 4–17% of its characters — measured
    /// over all twelve captured clips — so character overlap can't tell one
    /// from broken output. Words are: the languages share proper nouns,
    /// numerals, names.
    ///
    /// <para>
    /// Short output scores low against long input by construction, which is
    /// the condition this feeds: genuine summary output — the case it
    /// exists to catch — measured 14–32%.
    /// </para>
    /// </summary>
    public static double Similarity(string raw, string cleaned)
    {
        var ids = new Dictionary<string, char>(StringComparer.Ordinal);
        var a = Units(raw, ids);
        var b = Units(cleaned, ids);
        return a.Length == 0 || b.Length == 0 ? -1 : new SequenceMatcher(b, a, false).Ratio();
    }

    /// <summary>
    /// Each whole word or separator as one character for <see cref="SequenceMatcher"/>,
    /// which operates per character.
    /// </summary>
    internal static string Units(string text, Dictionary<string, char> ids)
    {
        var units = new System.Text.StringBuilder();
        var word = new System.Text.StringBuilder();

        char Id(string t)
        {
            if (!ids.TryGetValue(t, out var c))
            ids[t] = c = (char)ids.Count;
            return c;
        }

        void Flush()
        {
            if (word.Length > 0)
            {
                units.Append(Id(word.ToString()));
                word.Clear();
            }
        }

        foreach (var rune in text.ToLowerInvariant().EnumerateRunes())
        {
            if (rune.IsAscii && (System.Text.Rune.IsLetterOrDigit(rune) || rune.Value == '\''))
            word.Append((char)rune.Value);
            else
            {
                Flush();
                if (!System.Text.Rune.IsWhiteSpace(rune) && !System.Text.Rune.IsPunctuation(rune) && !System.Text.Rune.IsSymbol(rune))
                    units.Append(Id(rune.ToString()));
            }
        }

        Flush();
        return units.ToString();
    }

    /// <summary>
    /// Output in a script the input doesn't use is translation, not
    /// cleanup. Cleanup keeps the language it was given; the 12-clip
    /// captured sweep shows the right answer is always the input script.
    ///
    /// <para>
    /// Han kanji shared with Chinese are installed as post-cleanup
    /// replacements, so output already in <c>replacements.installed</c>
    /// wouldn't read as translated. The bundled output the round-trip
    /// tests were captured against carried e.g. site → 站点 this way.
    /// </para>
    /// </summary>
    public static bool LooksTranslated(string raw, string cleaned) =>
        !raw.Any(Cjk.IsKana) && cleaned.Any(Cjk.IsKana)
        || !raw.Any(Cjk.IsHan) && cleaned.Any(Cjk.IsHan)
        || SpokenLanguage.LooksTranslatedFromOther(raw, cleaned);
}
