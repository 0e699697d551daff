/*
 * Diffs two strings character by character. The constructor indexes where each character of b
 * occurs. GetMatchingBlocks repeatedly takes the longest common run in a pair of ranges and splits
 * around it, and GetOpcodes and Ratio both read the cached blocks. The strings are fixed at
 * construction, so the cache cannot go stale.
 */
namespace Weldevo.Core.Text;

public readonly record struct Opcode(string Tag, int I1, int I2, int J1, int J2);

public sealed class SequenceMatcher
{
    private readonly string _a;
    private readonly string _b;
    /// <summary>
    /// Maps each character to its ascending positions in b; a character missing here cannot start a
    /// match.
    /// </summary>
    private readonly Dictionary<char, List<int>> _b2j = new();
    private List<(int, int, int)>? _matchingBlocks;

    public SequenceMatcher(string a, string b, bool autoJunk = true)
    {
        _a = a;
        _b = b;
        for (int j = 0; j < b.Length; j++)
        {
            if (!_b2j.TryGetValue(b[j], out var list)) _b2j[b[j]] = list = new List<int>();
            list.Add(j);
        }
        int n = b.Length;
        // When b has 200 or more characters, characters occurring more than n/100+1 times leave
        // the index. With n = 300, that means characters occurring more than 4 times.
        if (autoJunk && n >= 200)
        {
            int ntest = n / 100 + 1;
            foreach (var kv in _b2j.Where(kv => kv.Value.Count > ntest).Select(kv => kv.Key).ToList())
                _b2j.Remove(kv);
        }
    }

    private (int, int, int) FindLongestMatch(int alo, int ahi, int blo, int bhi)
    {
        int besti = alo, bestj = blo, bestsize = 0;
        // j2len[j] is the length of the run ending at a[i-1] and b[j]. The strict > keeps the
        // earliest best match.
        var j2len = new Dictionary<int, int>();
        for (int i = alo; i < ahi; i++)
        {
            var newj2len = new Dictionary<int, int>();
            if (_b2j.TryGetValue(_a[i], out var js))
                foreach (var j in js)
                {
                    if (j < blo) continue;
                    if (j >= bhi) break;
                    int k = (j2len.GetValueOrDefault(j - 1)) + 1;
                    newj2len[j] = k;
                    if (k > bestsize) { besti = i - k + 1; bestj = j - k + 1; bestsize = k; }
                }
            j2len = newj2len;
        }
        // Direct comparison widens the match, taking in characters that were left out of the
        // index.
        while (besti > alo && bestj > blo && _a[besti - 1] == _b[bestj - 1]) { besti--; bestj--; bestsize++; }
        while (besti + bestsize < ahi && bestj + bestsize < bhi && _a[besti + bestsize] == _b[bestj + bestsize]) bestsize++;
        return (besti, bestj, bestsize);
    }

    public IReadOnlyList<(int A, int B, int Size)> GetMatchingBlocks()
    {
        if (_matchingBlocks is not null) return _matchingBlocks;
        int la = _a.Length, lb = _b.Length;
        var queue = new List<(int, int, int, int)> { (0, la, 0, lb) };
        var found = new List<(int, int, int)>();
        while (queue.Count > 0)
        {
            var (alo, ahi, blo, bhi) = queue[^1]; queue.RemoveAt(queue.Count - 1);
            var (i, j, k) = FindLongestMatch(alo, ahi, blo, bhi);
            if (k > 0)
            {
                found.Add((i, j, k));
                // A side is pushed only if both strings have text there.
                if (alo < i && blo < j) queue.Add((alo, i, blo, j));
                if (i + k < ahi && j + k < bhi) queue.Add((i + k, ahi, j + k, bhi));
            }
        }
        // Blocks that continue each other are merged, and a (la, lb, 0) sentinel closes the list.
        found.Sort();
        int i1 = 0, j1 = 0, k1 = 0;
        var result = new List<(int, int, int)>();
        foreach (var (i2, j2, k2) in found)
        {
            if (i1 + k1 == i2 && j1 + k1 == j2) k1 += k2;
            else
            {
                if (k1 > 0) result.Add((i1, j1, k1));
                i1 = i2; j1 = j2; k1 = k2;
            }
        }
        if (k1 > 0) result.Add((i1, j1, k1));
        result.Add((la, lb, 0));
        _matchingBlocks = result;
        return result;
    }

    public IReadOnlyList<Opcode> GetOpcodes()
    {
        int i = 0, j = 0;
        var answer = new List<Opcode>();
        foreach (var (ai, bj, size) in GetMatchingBlocks())
        {
            // For a = abcd and b = bcxd, blocks (1,0,2) and (3,3,1) give delete a, equal bc,
            // insert x and equal d.
            string tag = i < ai && j < bj ? "replace" : i < ai ? "delete" : j < bj ? "insert" : "";
            if (tag.Length > 0) answer.Add(new Opcode(tag, i, ai, j, bj));
            i = ai + size; j = bj + size;
            if (size > 0) answer.Add(new Opcode("equal", ai, i, bj, j));
        }
        return answer;
    }

    public double Ratio()
    {
        int matches = GetMatchingBlocks().Sum(m => m.Item3);
        int length = _a.Length + _b.Length;
        // The ratio is 2M/T: the example above has 3 matches in 8 characters, giving 0.75. Two
        // empty strings count as identical.
        return length <= 0 ? 1.0 : 2.0 * matches / length;
    }
}
