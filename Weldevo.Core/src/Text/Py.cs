/*
 * Reproduces Python 3 string behaviour on .NET strings. Length and prefix count Unicode code
 * points rather than UTF-16 units, while the whitespace test, lowercasing, stripping and the ASCII
 * check follow Python's rules for the cases they handle.
 */
using System.Text;

namespace Weldevo.Core.Text;

/// <summary>Python 3 string primitives the model correction relies on, for Unicode input.</summary>
public static class Py
{
    public static int Len(string s)
    {
        int n = 0;
        // A surrogate pair counts as one, so a single emoji has length 1, as in Python.
        foreach (var _ in s.EnumerateRunes())
            n++;
        return n;
    }

    public static string Prefix(string s, int n)
    {
        var sb = new StringBuilder();
        int k = 0;
        foreach (var rune in s.EnumerateRunes())
        {
            // k counts the runes taken so far; an n of zero or below yields an empty string.
            if (k++ >= n)
                break;
            sb.Append(rune.ToString());
        }
        return sb.ToString();
    }

    /// <summary>Python str.isspace for one char, including the separators U+001C to U+001F.</summary>
    public static bool IsSpace(char c) => c is
        >= '\x09' and <= '\x0d' or >= '\x1c' and <= ' ' or
        '\x85' or '\xa0' or '\x1680' or
        >= '\u2000' and <= '\u200a' or
        '\u2028' or '\u2029' or '\u202f' or '\u205f' or '\u3000';

    /// <summary>Python lower(): İ becomes i with a combining dot, and Σ ending a word becomes ς.</summary>
    public static string Lower(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\u0130')
            {
                sb.Append('i').Append('\u0307');
                continue;
            }
            if (c == '\u03a3')
            {
                // A final sigma needs a letter before it and none after: ΟΔΟΣ ends in ς, while a
                // lone Σ becomes σ.
                bool inWord = i > 0 && char.IsLetter(s[i - 1]);
                bool followed = i + 1 < s.Length && char.IsLetter(s[i + 1]);
                sb.Append(inWord && !followed ? 'ς' : 'σ');
                continue;
            }
            // A surrogate pair is lowered as one rune, because char.ToLowerInvariant cannot map
            // supplementary characters.
            if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                sb.Append(Rune.ToLowerInvariant(new Rune(c, s[i + 1])).ToString());
                i++;
                continue;
            }
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    public static string Strip(string s)
    {
        int start = 0, end = s.Length;
        while (start < end && IsSpace(s[start])) start++;
        while (end > start && IsSpace(s[end - 1])) end--;
        // A string of only spaces yields an empty string.
        return s[start..end];
    }

    public static bool IsAscii(string s)
    {
        // Checks UTF-16 units, so an empty string counts as ASCII, as in Python.
        foreach (char c in s)
            if (c >= 128) return false;
        return true;
    }
}
