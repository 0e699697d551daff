/*
 * Recognizer responses look like "language Japanese<asr_text>…": ParseLanguage takes the label and
 * ParseAsr takes the spoken text. The label is what AsrVocabularyPolicy.Send receives as the last
 * detected language. JoinParts glues the readings of several segments together with spaces where
 * they are needed, and TrimCutEnd drops sentence-final marks from a segment.
 */
using System.Text.RegularExpressions;

namespace Weldevo.Core.Text;

/// <summary>
/// Parsing of speech recognizer responses and the joining rule for a segmented reading.
/// </summary>
public static partial class AsrText
{
    /// <summary>
    /// These are the closing marks after which a following Latin word needs no space.
    /// </summary>
    private const string CjkClose = "。，、？！：；」』）】…";
    /// <summary>
    /// Both the fullwidth and the ASCII forms of stop, question and exclamation marks, plus the
    /// fullwidth full stop ．.
    /// </summary>
    private const string CutEnd = "。．.？?！!";

    /// <summary>
    /// Joins the readings of adjacent segments, putting a space between them where the
    /// text would otherwise fuse: after ASCII text, before a Latin letter or digit unless
    /// a CJK closing mark precedes it, and next to Hangul. Empty parts are skipped.
    /// </summary>
    public static string JoinParts(IEnumerable<string> parts)
    {
        var result = new System.Text.StringBuilder();
        foreach (var raw in parts)
        {
            var part = Py.Strip(raw);
            if (part.Length == 0)
                continue;
            // The first non-empty part never gets a leading space.
            if (result.Length > 0)
            {
                var last = result[^1];
                var first = part[0];
                // Because && binds tighter than ||, the Hangul clause reads IsHangul(last) ||
                // (IsHangul(first) && last is not a space). For example, "hello" + "世界" gives
                // "hello 世界", because last is ASCII. "你好" + "OK" gives "你好 OK", but "你好。" + "OK"
                // gives "你好。OK", because 。 is a closing mark. Any ASCII non-space last character,
                // punctuation included, adds a space.
                var fuses = (last < 128 && !Py.IsSpace(last))
                    || (first < 128 && char.IsAsciiLetterOrDigit(first)
                        && !CjkClose.Contains(last))
                    || (HangulPunctuation.IsHangul(last) || HangulPunctuation.IsHangul(first)
                        && !Py.IsSpace(last));
                if (fuses)
                    result.Append(' ');
            }
            result.Append(part);
        }
        return result.ToString();
    }

    /// <summary>The part stripped of surrounding whitespace and of sentence-ending
    /// punctuation at its end.</summary>
    public static string TrimCutEnd(string part)
    {
        var text = Py.Strip(part);
        var end = text.Length;
        // The loop removes a whole trailing run, so "好？！" and "好。。" both become "好". Marks inside
        // the text stay, and a part made only of marks becomes empty.
        while (end > 0 && CutEnd.Contains(text[end - 1]))
            end--;
        return text[..end];
    }

    /// <summary>
    /// With Singleline set, the greedy group takes everything after the first tag, newlines
    /// included.
    /// </summary>
    [GeneratedRegex(@"<asr_text>(.*)", RegexOptions.Singleline)]
    private static partial Regex AsrTextTag();

    /// <summary>
    /// The language line at the start of a response, before the text tag.
    /// </summary>
    [GeneratedRegex(@"^\s*language\s+(.*?)\s*(?:<asr_text>|$)", RegexOptions.Singleline)]
    private static partial Regex LanguageTag();

    /// <summary>
    /// The language label a response carries, or null when it has none, an empty one,
    /// or "None".
    /// </summary>
    public static string? ParseLanguage(string text)
    {
        var match = LanguageTag().Match(text);
        if (!match.Success)
            return null;
        var label = match.Groups[1].Value;
        return label.Length == 0 || label.Equals("None", StringComparison.OrdinalIgnoreCase)
            ? null : label;
    }

    /// <summary>
    /// Parses a response: the spoken text after the text tag, or, when there is no
    /// tag, the whole response stripped; empty for a response that reports no language
    /// and nothing else.
    /// </summary>
    public static string ParseAsr(string text)
    {
        var match = AsrTextTag().Match(text);
        // Without this check, a tagless "language None" would be returned as spoken text by the
        // fallback below. Other tagless responses are returned whole.
        if (!match.Success && Py.Strip(text) == "language None")
            return "";
        return Py.Strip(match.Success ? match.Groups[1].Value : text);
    }
}
