/*
 * The last step on every pasted text. Recognizer and cleanup output in a language written with
 * Western punctuation sometimes carries fullwidth marks (，。？！：；、) picked up from Chinese
 * examples; Fix swaps each for its ASCII mark, followed by one space or the original gap. Chinese,
 * Cantonese and Japanese keep their fullwidth marks, a mark right after a Han or kana character
 * stays as it is, and an unknown language changes nothing. HangulPunctuation.Fix is the Korean
 * relative, gated by the text rather than the language.
 */
using System.Text.RegularExpressions;

namespace Weldevo.Core.Text;

public static partial class WesternPunctuation
{
    /// <summary>Recognizer language names whose writing keeps fullwidth punctuation.</summary>
    private static readonly HashSet<string> Fullwidth = new(StringComparer.OrdinalIgnoreCase)
    {
        "Chinese", "Cantonese", "Japanese",
    };

    /// <summary>A fullwidth mark not after Han or kana, the whitespace after it, and a lookahead
    /// at the next character.</summary>
    [GeneratedRegex(@"(?<![\u3040-\u30FF\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFAFF])([，。？！：；、])(\s*)(?=(.?))", RegexOptions.Singleline)]
    private static partial Regex Mark();

    /// <returns>The text unchanged for a fullwidth-punctuation language or no language;
    /// otherwise the repaired text.</returns>
    public static string Fix(string text, string? language)
    {
        if (language is null || Fullwidth.Contains(language))
            return text;
        return Mark().Replace(text, m =>
        {
            var mark = m.Groups[1].Value[0] switch
            {
                '，' or '、' => ',',
                '。' => '.',
                '？' => '?',
                '！' => '!',
                '：' => ':',
                _ => ';',
            };
            var gap = m.Groups[2].Value;
            var following = m.Groups[3].Value;
            // "Hi，there" and "Hi，  there" both become "Hi, there"; a newline after the mark is
            // kept, and a mark at the end of the text or before another mark gets no space.
            return (gap.Length > 0 || following.Length > 0 && char.IsLetterOrDigit(following[0])) && !gap.Contains('\n')
                ? $"{mark} "
                : $"{mark}{gap}";
        });
    }
}
