/*
 * Counts a pasted text per unit. Hangul syllables count Korean characters. Han characters count
 * Japanese when the text has kana, else Chinese; kana count Japanese. Every other run of letters
 * or digits counts one word.
 */
using Weldevo.Core.Text;

namespace Weldevo.Core.Stats;

public static class TextTally
{
    public static Tally Count(string text)
    {
        var japanese = text.Any(Cjk.IsKana);
        double zh = 0, ja = 0, ko = 0, word = 0;
        var inWord = false;
        foreach (var c in text)
        {
            var cjk = true;
            if (HangulPunctuation.IsHangul(c)) ko++;
            else if (Cjk.IsKana(c)) ja++;
            else if (Cjk.IsHan(c)) { if (japanese) ja++; else zh++; }
            else cjk = false;
            // A word is a run of letters or digits (with inner apostrophes and hyphens, as in
            // "don't" and "well-known"); a CJK character or anything else ends it.
            var wordChar = !cjk && (char.IsLetterOrDigit(c) || inWord && c is '\'' or '’' or '-');
            if (wordChar && !inWord) word++;
            inWord = wordChar;
        }
        return new Tally { Zh = zh, Ja = ja, Ko = ko, Word = word };
    }
}
