using System.Text.RegularExpressions;


namespace Weldevo.Core.Text;


/// <summary>
/// Which language was actually spoken, as opposed to which language the model hands back.
/// </summary>
public static partial class SpokenLanguage
{
    /// <summary>
    /// English function words.
    /// </summary>
    private static readonly HashSet<string> EnglishOnly = new(StringComparer.Ordinal)
    {
        "the", "and", "that", "this", "it", "you", "your", "with", "have", "has", "not",
        "what", "can", "would", "should", "could", "there", "they", "be", "does", "did",
        "how", "why", "about", "from", "were",
        "i'm", "it's", "don't", "can't", "let's",
        "make", "get", "want", "need", "please",
    };

    [GeneratedRegex(@"[\p{L}']+")]
    private static partial Regex Word();

    /// <summary>
    /// Letters outside the scripts English uses and outside CJK.
    /// </summary>
    private static bool IsOtherScript(char c)
        => char.IsLetter(c) && !IsLatin(c) && !Cjk.IsHan(c) && !Cjk.IsKana(c);

    /// <summary>Basic Latin, extended Latin, and Latin Extended Additional.</summary>
    private static bool IsLatin(char c)
        => c is (>= '\u0000' and < '\u0250') or >= '\u1E00' and <= '\u1EFF';

    public static bool HasCjk(string text)
        => text.Any(Cjk.IsKana) || text.Any(Cjk.IsHan);

    /// <summary>
    /// True when <paramref name="text"/> is English. Short texts without any function word
    /// count as English when they are plain ASCII.
    /// </summary>
    public static bool LooksEnglish(string text) => English(text, shortCounts: true);

    /// <summary>
    /// English test; <paramref name="shortCounts"/> decides whether very short text without a
    /// function word may still count as English.
    /// </summary>
    private static bool English(string text, bool shortCounts)
    {
        // Cyrillic, Greek and so on — but not the Latin letters English is made of.
        if (HasCjk(text) || text.Any(IsOtherScript))
        {
            return false;
        }

        List<string> words = Word().Matches(text.ToLowerInvariant().Replace('’', '\''))
            .Select(m => m.Value).ToList();
        if (words.Count == 0)
        {
            return shortCounts;
        }

        int functionWords = words.Count(EnglishOnly.Contains);
        if (functionWords == 0)
        {
            // Three or fewer words with no function word is not evidence either way. A longer
            // Latin sentence with no function word in it is a noun list or a borrowed term.
            if (shortCounts && words.Count <= 3)
            {
                return text.All(c => c < 128);
            }
            return false;
        }

        // At least one function word, and at least 6% of the words.
        return functionWords >= Math.Max(1, words.Count * 0.06);
    }

    /// <summary>
    /// True when the text is in neither Chinese nor English.
    /// </summary>
    public static bool IsOther(string text) => !HasCjk(text) && !LooksEnglish(text);

    /// <summary>
    /// The dominant script of the text. Punctuation, digits and spaces decide nothing.
    /// </summary>
    private enum Script { None, Latin, Other }

    private static Script Dominant(string text)
    {
        int latin = text.Count(c => char.IsLetter(c) && IsLatin(c));
        int other = text.Count(IsOtherScript);
        if (latin == 0 && other == 0)
        {
            return Script.None;
        }
        return other > latin ? Script.Other : Script.Latin;
    }

    /// <summary>
    /// True when text spoken in neither Chinese nor English was cleaned into a different
    /// script, or, when it was Latin, into English.
    /// </summary>
    public static bool LooksTranslatedFromOther(string raw, string cleaned)
    {
        if (!IsOther(raw))
        {
            return false;
        }

        Script from = Dominant(raw);
        Script to = Dominant(cleaned);
        if (from != to && to != Script.None)
        {
            return true;
        }

        if (from == Script.Latin)
        {
            return English(cleaned, shortCounts: false);
        }
        return false;
    }
}
