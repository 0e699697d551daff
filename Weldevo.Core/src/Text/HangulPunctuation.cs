/*
 * MostlyKorean gates Fix, so Chinese or Japanese text keeps its fullwidth punctuation. Fix swaps
 * each fullwidth 。，？！ after Hangul for its ASCII mark, followed by one space or the original gap.
 * IsHangul is also used by AsrText.JoinParts.
 */
using System.Text.RegularExpressions;

namespace Weldevo.Core.Text;

/// <summary>
/// Replaces fullwidth punctuation that directly follows Hangul in mostly Korean text
/// with its ASCII form.
/// </summary>
public static partial class HangulPunctuation
{
    public static bool IsHangul(char c) =>
        c is >= '\uAC00' and <= '\uD7A3' or >= '\u1100' and <= '\u11FF'
            or >= '\u3131' and <= '\u318E' or >= '\u3130' and <= '\u318F';

    /// <summary>Fullwidth 。，？！ directly after a Hangul letter, with the whitespace
    /// after it and a lookahead at the next character.</summary>
    [GeneratedRegex(@"(?<=[가-힣ᄀ-ᇿ\u3130-\u318F])([。，？！])(\s*)(?=(.?))", RegexOptions.Singleline)]
    private static partial Regex AfterHangul();

    /// <summary>Whether the text has more Hangul letters than Han and kana characters.</summary>
    public static bool MostlyKorean(string text)
    {
        int hangul = 0, cjk = 0;
        foreach (var c in text)
        {
            if (IsHangul(c)) hangul++;
            else if (c is >= '\u4E00' and <= '\u9FFF' or >= '\u3040' and <= '\u30FF') cjk++;
        }
        return hangul > cjk;
    }

    /// <returns>The text unchanged when it is not mostly Korean; otherwise
    /// the repaired text.</returns>
    public static string Fix(string text)
    {
        if (!MostlyKorean(text))
            return text;
        return AfterHangul().Replace(text, m =>
        {
            // ！ is the only mark left for the default arm.
            var mark = m.Groups[1].Value[0] switch
            {
                '。' => '.',
                '，' => ',',
                '？' => '?',
                _ => '!',
            };
            var gap = m.Groups[2].Value;
            var following = m.Groups[3].Value;
            // For example, "안녕。잘" and "안녕。   잘" both become "안녕. 잘", while "안녕。\n잘" keeps its
            // newline as "안녕.\n잘". At the end of the text, "안녕。" becomes "안녕.".
            return (gap.Length > 0 || (following.Length > 0 && following is not "\n" and not "\r"))
                && !gap.Contains('\n')
                    ? $"{mark} "
                    : $"{mark}{gap}";
        });
    }
}
