/*
 * Kept fills a longest-common-subsequence table and walks it to flag which characters of the text
 * survive in the other text. Runs calls Kept and groups consecutive equal flags into segments.
 */
namespace Weldevo.Core.Text;

/// <summary>
/// Character-level diffing by longest common subsequence: which characters of a text
/// are kept in another, and the text split into runs of kept and dropped characters.
/// </summary>
public static class CharDiff
{
    /// <summary>
    /// This caps the (n+1)×(m+1) int table at about 16 million cells, roughly 64 MB, when both
    /// texts are at the limit.
    /// </summary>
    public const int MaxLength = 4000;

    /// <summary>For each character of <paramref name="text"/>, whether it is part of a
    /// longest common subsequence with <paramref name="other"/>. When either text is
    /// longer than <see cref="MaxLength"/>, every character counts as kept.</summary>
    public static bool[] Kept(string text, string other)
    {
        var kept = new bool[text.Length];
        if (text.Length > MaxLength || other.Length > MaxLength)
        {
            Array.Fill(kept, true);
            return kept;
        }
        var n = text.Length;
        var m = other.Length;
        // lcs[i, j] is the LCS length of text[i..] and other[j..]. The extra row and column stay
        // zero as the base case.
        var lcs = new int[n + 1, m + 1];
        for (var i = n - 1; i >= 0; i--)
        {
            for (var j = m - 1; j >= 0; j--)
            {
                lcs[i, j] = text[i] == other[j]
                    ? lcs[i + 1, j + 1] + 1
                    : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
            }
        }
        int x = 0, y = 0;
        while (x < n && y < m)
        {
            if (text[x] == other[y])
            {
                kept[x] = true;
                x++;
                y++;
            }
            else if (lcs[x + 1, y] >= lcs[x, y + 1])
                x++;
            else
                y++;
        }
        return kept;
    }

    /// <summary>The text split into maximal runs that are all kept or all dropped.</summary>
    public static IReadOnlyList<(string, bool)> Runs(string text, string other)
    {
        var kept = Kept(text, other);
        var runs = new List<(string, bool)>();
        var start = 0;
        // A run closes where the flag changes or at the end, so "abc" against "ac" gives
        // ("a",true), ("b",false), ("c",true). An empty text gives no runs, and an over-long text
        // gives one kept run.
        for (var end = 1; end <= text.Length; end++)
        {
            if (end < text.Length && kept[end] == kept[start])
                continue;
            runs.Add((text[start..end], kept[start]));
            start = end;
        }
        return runs;
    }
}
