namespace Weldevo.Core.Text;

/// <summary>
/// Character-level longest-common-subsequence diff, for marking the
/// matched part of a transcript green and the rest yellow in the UI.
/// </summary>
public static class CharDiff
{
    /// <summary>
    /// Cap against quadratic blowup: the LCS table is only built when
    /// both strings are at most this long; an oversized pair keeps every
    /// character.
    /// </summary>
    public const int MaxLength = 4000;

    /// <summary>
    /// For each character of <paramref name="text"/>, whether it can be
    /// kept in a maximum common subsequence of both strings. Greedy
    /// left-most matching on the full LCS table: among optimal matches
    /// this keeps the earliest characters, which reads best when the two
    /// strings start alike.
    /// </summary>
    public static bool[] Kept(string text, string other)
    {
        var keep = new bool[text.Length];
        if (text.Length > MaxLength || other.Length > MaxLength)
        {
            Array.Fill(keep, true);   // cap above: every character stands as matched
            return keep;
        }
        int n = text.Length, m = other.Length;
        var table = new int[n + 1, m + 1];
        for (int i = n - 1; i >= 0; i--)
            for (int j = m - 1; j >= 0; j--)
                table[i, j] = text[i] == other[j]
                    ? table[i + 1, j + 1] + 1
                    : Math.Max(table[i + 1, j], table[i, j + 1]);
        int x = 0, y = 0;
        while (x < n && y < m)
        {
            if (text[x] == other[y]) { keep[x++] = true; y++; }
            else if (table[x + 1, y] >= table[x, y + 1]) x++;
            else y++;
        }
        return keep;
    }

    /// <summary>
    /// Runs of text in order: <c>true</c> runs for matched characters,
    /// <c>false</c> runs for the rest.
    /// </summary>
    public static IReadOnlyList<(string Text, bool Common)> Runs(string text, string other)
    {
        var keep = Kept(text, other);
        var runs = new List<(string Text, bool Common)>();
        int start = 0;
        for (int i = 1; i <= text.Length; i++)
            if (i == text.Length || keep[i] != keep[start])
            {
                runs.Add((text[start..i], keep[start]));
                start = i;
            }
        return runs;
    }
}
