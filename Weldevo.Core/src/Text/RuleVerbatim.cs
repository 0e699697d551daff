using System.Text.RegularExpressions;


namespace Weldevo.Core.Text;


/// <summary>
/// The rule tier of disfluency removal: remove the fillers that can only be fillers, and
/// rewrite spoken function keys into their canonical F-key spelling.
/// </summary>
public static partial class RuleVerbatim
{
    // Negative lookahead after the number so that a longer spoken number is not cut short.
    [GeneratedRegex(@"(?<![A-Za-z])F\s*(十[一二]|[一二三四五六七八九十])(?![零〇一二三四五六七八九十])")]
    private static partial Regex FKey();

    [GeneratedRegex(@"^[，,、。\s]+")]
    private static partial Regex LeadingPunct();

    [GeneratedRegex(@"[，,、]\s*([，,、。？！?!])")]
    private static partial Regex DoublePunct();

    public static string Apply(
        string raw,
        IReadOnlyList<string> ruleFillers,
        IReadOnlyList<string>? sentenceStartFillers = null,
        IReadOnlyList<string>? standaloneFillers = null)
    {
        string text = SentenceStartFillers.Strip(raw, sentenceStartFillers ?? Array.Empty<string>());
        text = StripStandalone(text, standaloneFillers ?? Array.Empty<string>());
        foreach (string filler in ruleFillers)
        {
            text = Py.IsAscii(filler)
                ? Regex.Replace(text, @"\b" + Regex.Escape(filler) + @"\b[,.]?\s*", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                : Regex.Replace(text, "(?:" + Regex.Escape(filler) + ")+[，,、…。\\s]*", "");
        }
        text = FKey().Replace(text, m => "F" + CnNumber.Convert(m.Groups[1].Value));
        text = LeadingPunct().Replace(text, "");
        text = DoublePunct().Replace(text, "$1");
        return Py.Strip(text);
    }

    /// <summary>
    /// Drops the fillers that are a whole clause on their own: at the start of the text or after
    /// a mark, and followed by a mark or the end. "对，我们走" loses 对 and its comma; "对吗" keeps
    /// it. A sentence-final mark after the filler stays for the clause before it.
    /// </summary>
    internal static string StripStandalone(string text, IReadOnlyList<string> words)
    {
        string alternation = string.Join("|", words.Where(w => w.Length > 0).Select(Regex.Escape));
        if (alternation.Length == 0)
        {
            return text;
        }
        text = Regex.Replace(
            text,
            @"(?<=^|[，,、。.！!？?…；;：:\n]\s*)(?:" + alternation + @")+(?:[，,、…～~]+\s*|(?=\s*(?:[。.！!？?]|$)))",
            "",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return DoublePunct().Replace(text, "$1");
    }
}
