/*
 * Sorts a line into Chinese/Japanese (any kana or Han), English or other, and tells whether
 * cleaning an other-language line changed its dominant script or made it read as English. Kind and
 * IsOther build on HasCjk and LooksEnglish, and nothing is stored between calls.
 */
using System.Text.RegularExpressions;

namespace Weldevo.Core.Text;

/// <summary>
/// Detects how a line is spoken. Decides what cleanup is safe to apply.
/// </summary>
public static partial class SpokenLanguage {
    /// <summary>Words that mark a line as English.</summary>
    /// <remarks>
    /// A single shared word is not enough to call a long line English.
    /// </remarks>
    private static readonly HashSet<string> EnglishOnly = new(StringComparer.Ordinal) {
        "the", "and", "that", "this", "it", "you", "your", "with", "have", "has",
        "not", "what", "can", "would", "should", "could", "there", "they", "be", "does",
        "did", "how", "why", "about", "from", "were", "i'm", "it's", "don't",
        "can't", "let's", "make", "get", "want", "need", "please",
    };

    /// <summary>A letter that is neither Latin, Han nor kana.</summary>
    private static bool IsOtherScript(char c)
        => char.IsLetter(c) && !IsLatin(c) && !Cjk.IsHan(c) && !Cjk.IsKana(c);

    /// <summary>
    /// Latin means any code point below U+0250, digits and punctuation included, or one in
    /// U+1E00–U+1EFF.
    /// </summary>
    private static bool IsLatin(char c) => c < 0x250 || (c >= 0x1E00 && c <= 0x1EFF);

    /// <summary>Whether the line holds any kana or Han characters.</summary>
    public static bool HasCjk(string text) => text.Any(Cjk.IsKana) || text.Any(Cjk.IsHan);

    /// <summary>Whether the line reads as English.</summary>
    /// <remarks>
    /// Merely Latin script would be wrong. Japanese with a handful of Romaji left over looks the same.
    /// </remarks>
    public static bool LooksEnglish(string text) => English(text, true);

    /// <summary>
    /// With shortCounts false, a line with no words, or with up to three unmarked words, is not
    /// English.
    /// </summary>
    private static bool English(string text, bool shortCounts) {
        if (HasCjk(text) || text.Any(IsOtherScript)) return false;

        // Curly apostrophes become straight ones, so don’t matches the listed don't. A word is a
        // run of letters and apostrophes.
        List<string> words = [.. Word().Matches(text.ToLowerInvariant().Replace('’', '\'')).Select(m => m.Value)];
        if (words.Count == 0) return shortCounts;

        int somewhere = words.Count(EnglishOnly.Contains);
        // Marker words must be at least 6% of all words, and at least one. For example, 10 words
        // need 1, while 40 words need 3 because 2 is below 2.4.
        if (somewhere >= Math.Max(1, words.Count * 0.06)) return true;
        // Up to three unmarked words, such as OK go, count only when every character is ASCII, so
        // accented Latin words fall through to false.
        if (shortCounts && words.Count <= 3) return text.All(c => c < 128);
        return false;
    }

    /// <summary>Neither Chinese/Japanese nor English.</summary>
    public static bool IsOther(string text) => !HasCjk(text) && !LooksEnglish(text);

    /// <summary>
    /// How the line is spoken. A non-null <paramref name="forced"/> is returned as it is.
    /// </summary>
    public static SpeechKind Kind(string text, SpeechKind? forced = null)
        => forced ?? (HasCjk(text) ? SpeechKind.Cjk : LooksEnglish(text) ? SpeechKind.English : SpeechKind.Other);

    /// <summary>Which script carries most of the letters.</summary>
    private enum Script { None, Latin, Other }

    private static Script Dominant(string text) {
        int latin = text.Count(c => char.IsLetter(c) && IsLatin(c));
        int other = text.Count(IsOtherScript);
        // Han and kana count on neither side, and a tie goes to Latin.
        return latin == 0 && other == 0 ? Script.None : other > latin ? Script.Other : Script.Latin;
    }

    /// <summary>Whether cleaning a line in another language changed its script or turned it into English.</summary>
    public static bool LooksTranslatedFromOther(string raw, string cleaned) {
        if (!IsOther(raw)) return false;

        Script before = Dominant(raw);
        Script after = Dominant(cleaned);
        if (before != after && after != Script.None) return true;
        // Without a script change, a Latin line counts only when the cleaned text passes the
        // marker-word test, because the stricter form rejects short and wordless lines.
        return before == Script.Latin && English(cleaned, false);
    }

    [GeneratedRegex(@"[\p{L}']+")]
    private static partial Regex Word();
}
