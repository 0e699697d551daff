/*
 * Converts traditional Chinese to simplified by greedy longest-phrase matching over OpenCC
 * dictionaries, which are loaded once into an instance that never changes afterward. ToSimplified
 * rewrites a line. Restore maps both the original and the translation, aligns the two mapped
 * strings with SequenceMatcher, copies the original's own spelling over matching stretches and
 * converts the rest character by character. Both only touch the pieces that ScriptConverter.Pieces
 * flags for conversion.
 */
using System.Text;

namespace Weldevo.Core.Text;

/// <summary>
/// Traditional Chinese text to simplified, by phrase rather than character by character.
/// </summary>
/// <remarks>
/// A character may need a different answer in another context - the answer differs depending on the surrounding
/// characters.
/// </remarks>
public sealed class Simplifier {
    /// <summary>
    /// Maps source text to its first listed simplified candidate. Every insert is a TryAdd, so for
    /// a repeated key the earliest file wins: phrases first, then regional variant phrases, then
    /// single characters.
    /// </summary>
    private readonly Dictionary<string, string> _map;
    /// <summary>
    /// The longest key in UTF-16 units, which is the widest window Map tries at any position.
    /// </summary>
    private readonly int _longest;
    /// <summary>
    /// Holds the first code points of TSCharacters keys whose candidates do not include the key
    /// itself, so finding one marks the text as traditional.
    /// </summary>
    private readonly HashSet<int> _traditionalOnly;
    /// <summary>
    /// Maps a code point to its first traditional candidate, for STCharacters entries that exclude
    /// themselves. Fallback uses the value to turn a simplified character back into its traditional
    /// form.
    /// </summary>
    private readonly Dictionary<int, string> _simplifiedOnly;

    private Simplifier(
        Dictionary<string, string> map,
        int longest,
        HashSet<int> traditionalOnly,
        Dictionary<int, string> simplifiedOnly
    ) {
        _map = map;
        _longest = longest;
        _traditionalOnly = traditionalOnly;
        _simplifiedOnly = simplifiedOnly;
    }

    /// <summary>Reads the OpenCC dictionary files from <paramref name="dictionaryDir"/>.</summary>
    public static Simplifier Load(string dictionaryDir) {
        Dictionary<string, string[]> ts = Read(Path.Combine(dictionaryDir, "TSCharacters.txt"));
        Dictionary<string, string[]> simplified = Read(Path.Combine(dictionaryDir, "STCharacters.txt"));

        Dictionary<string, string> map = new(StringComparer.Ordinal);
        string CharsToSimplified(string text) {
            StringBuilder sb = new(text.Length);
            foreach (Rune r in text.EnumerateRunes()) {
                sb.Append(ts.TryGetValue(r.ToString(), out string[]? v) ? v[0] : r.ToString());
            }

            return sb.ToString();
        }

        void Add(string key, string value) {
            map.TryAdd(key, value);
        }

        // Phrases first, so they win over the variant and character entries.
        foreach (KeyValuePair<string, string[]> entry in Read(Path.Combine(dictionaryDir, "TSPhrases.txt"))) {
            Add(entry.Key, entry.Value[0]);
        }

        // Regional variant phrases, their characters simplified.
        foreach (string file in new[] { "TWVariantsRevPhrases.txt", "HKVariantsRevPhrases.txt" }) {
            foreach (KeyValuePair<string, string[]> entry in Read(Path.Combine(dictionaryDir, file))) {
                Add(entry.Key, CharsToSimplified(entry.Value[0]));
            }
        }

        foreach (KeyValuePair<string, string[]> entry in ts) {
            Add(entry.Key, entry.Value[0]);
        }

        int longest = map.Keys.Max(k => k.Length);

        // Characters that never stand for themselves when simplified.
        HashSet<int> traditionalOnly = ts
            .Where(e => !e.Value.Contains(e.Key) && Rune.TryGetRuneAt(e.Key, 0, out _))
            .Select(e => Rune.GetRuneAt(e.Key, 0).Value)
            .ToHashSet();

        // The same counts from the simplified side, for telling which script a line is written in.
        Dictionary<int, string> simplifiedOnly = simplified
            .Where(e => !e.Value.Contains(e.Key))
            .ToDictionary(e => Rune.GetRuneAt(e.Key, 0).Value, e => e.Value[0]);

        return new Simplifier(map, longest, traditionalOnly, simplifiedOnly);
    }

    /// <summary>
    /// Each line is a key, a tab, then space-separated candidates. Blank lines, lines starting with
    /// # and lines without a tab after the first character are skipped, and a repeated key keeps
    /// its first line.
    /// </summary>
    private static Dictionary<string, string[]> Read(string file) {
        Dictionary<string, string[]> map = new(StringComparer.Ordinal);
        foreach (string line in File.ReadLines(file, Encoding.UTF8)) {
            if (line.Length == 0 || line[0] == '#') continue;
            int tab = line.IndexOf('\t');
            if (tab > 0) {
                map.TryAdd(line[..tab], line[(tab + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries));
            }
        }

        return map;
    }

    /// <summary>Whether the line holds any form the <em>traditional</em> dictionary knows to be traditional only.</summary>
    public bool HasTraditional(string text) => CountForms(text).Traditional > 0;

    /// <summary>Whether the line leans traditional - more of its doubtful characters are traditional forms than simplified forms.</summary>
    public bool MostlyTraditional(string text) {
        var (traditional, simplified) = CountForms(text);
        return traditional > simplified;
    }

    /// <summary>Forms either dictionary knows to be one script and never the other.</summary>
    private (int Traditional, int Simplified) CountForms(string text) {
        int traditional = 0, simplified = 0;
        foreach ((int start, int end, bool chinese) in ScriptConverter.Pieces(text)) {
            if (!chinese) continue;
            foreach (Rune r in text[start..end].EnumerateRunes()) {
                if (_traditionalOnly.Contains(r.Value)) traditional++;

                if (_simplifiedOnly.ContainsKey(r.Value)) simplified++;
            }
        }

        return (traditional, simplified);
    }

    /**
     * Converts to simplified when the line holds any traditional form.
     */
    public string ToSimplified(string text, IReadOnlyList<string>? keep = null)
        => HasTraditional(text) ? Map(text, keep).Text : text;

    /**
     * Restores the script the original line was written in.
     */
    public string Restore(string original, string text, IReadOnlyList<string>? keep = null) {
        // An original with simplified-only forms, no traditional-only ones and no kana makes the
        // text simplified. One that does not lean traditional, such as 0 and 0 or 2 and 2, leaves
        // the text alone. Only a traditional-leaning original reaches the alignment below.
        var (traditional, simplified) = CountForms(original);
        if (traditional == 0 && simplified > 0 && !original.Any(Cjk.IsKana)) return ToSimplified(text, keep);
        if (traditional <= simplified) return text;

        var (mappedOriginal, originalBack, learned) = Map(original, keep);
        var (mappedText, textBack, _) = Map(text, keep);
        StringBuilder sb = new(text.Length);
        int done = 0;
        // Each block is size matching characters at original i and text j, and text positions from
        // done up to j had no match, so they take Fallback. Example: mapped original ABC, mapped
        // text XBC and block (1,1,2) give Fallback of the text's first piece, then the original's
        // pieces for B and C.
        foreach ((int i, int j, int size) in new SequenceMatcher(mappedOriginal, mappedText, false).GetMatchingBlocks()) {
            for (int k = done; k < j; k++) {
                sb.Append(Fallback(textBack[k], learned));
            }

            for (int k = 0; k < size; k++) {
                // An empty back entry means the block starts inside a phrase whose source sits at
                // the phrase's first position, so the text's own piece stands in there. Later
                // empty entries append nothing.
                sb.Append(k == 0 && originalBack[i].Length == 0 ? textBack[j] : originalBack[i + k]);
            }

            done = j + size;
        }

        return sb.ToString();
    }

    /**
     * A character we know the other form of, when the line never wrote it the other way. Held in
     * the script the line was written in, so the character count does not change.
     */
    private string Fallback(string piece, Dictionary<string, string> learned) {
        // Empty pieces are the padding behind a multi-character phrase. learned holds
        // single-character pairs from the original: if its 髮 became 发, a 发 in the text returns 髮
        // before any dictionary candidate is tried.
        if (piece.Length == 0) return piece;

        // What this scan converted a phrase to elsewhere. The phrase is stronger than the character.
        if (learned.TryGetValue(piece, out string? phrase) && phrase != null) return phrase;

        return Rune.TryGetRuneAt(piece, 0, out Rune r)
            && piece.Length == r.Utf16SequenceLength
            && _simplifiedOnly.TryGetValue(r.Value, out string? simplified)
                ? simplified
                : piece;
    }

    /// <summary>
    /// Besides the converted text, returns back, which has one entry per UTF-16 unit of the output
    /// naming the source it came from, plus the character pairs learned during the scan.
    /// </summary>
    private (string Text, string[] Back, Dictionary<string, string> learned) Map(string text, IReadOnlyList<string>? keep) {
        StringBuilder sb = new(text.Length);
        List<string> back = new(text.Length);
        Dictionary<string, string> learned = new(StringComparer.Ordinal);
        void Emit(string from, string to) {
            sb.Append(to);
            // When lengths are equal, units pair up position by position. Otherwise the whole
            // source sits at the first output position and empty strings fill the rest, so a
            // 3-unit phrase turned into 2 units gives the phrase followed by one empty string.
            if (from.Length == to.Length) {
                for (int k = 0; k < to.Length; k++) {
                    back.Add(from[k].ToString());
                }
            } else {
                back.Add(from);
                for (int k = 1; k < to.Length; k++) {
                    back.Add("");
                }
            }

            // Only a whole code point turning into a different one is learned. Once an entry has
            // become null through a conflict, it stays null for the rest of the scan.
            if (from == to
                || !Rune.TryGetRuneAt(from, 0, out Rune f) || f.Utf16SequenceLength != from.Length
                || !Rune.TryGetRuneAt(to, 0, out Rune t) || t.Utf16SequenceLength != to.Length
            ) {
                return;
            }

            // Records that converting this phrase produced this character. Dropped if the same character came from
            // two different phrases.
            learned[to] = learned.TryGetValue(to, out string? prior) && prior != from ? null! : from;
        }

        // Words to keep unchanged, longest first.
        List<string> protect = (keep ?? []).Where(w => w.Length > 0).OrderByDescending(w => w.Length).ToList();

        foreach ((int start, int end, bool chinese) in ScriptConverter.Pieces(text)) {
            int i = start;
            while (i < end) {
                int step = 1;
                string? mapped = null;

                // Keep words are tried before the dictionary, longest first, so the longer of two
                // overlapping words wins.
                string? protected_ = chinese
                    ? protect.FirstOrDefault(w => w.Length <= end - i && string.CompareOrdinal(text, i, w, 0, w.Length) == 0)
                    : null;
                if (protected_ != null) {
                    step = protected_.Length;
                    mapped = protected_; // unchanged
                } else if (chinese) {
                    // Windows from _longest down to 1 are tried, so a phrase entry beats the entry
                    // for its first character.
                    for (int n = Math.Min(_longest, end - i); n > 0; n--) {
                        if (_map.TryGetValue(text.Substring(i, n), out string? hit)) {
                            step = n;
                            mapped = hit;
                            break;
                        }
                    }
                }

                if (mapped == null) {
                    // Kept in one piece - splitting a surrogate pair mangles a rare character.
                    step = char.IsHighSurrogate(text[i]) && i + 1 < end ? 2 : 1;
                    mapped = text.Substring(i, step);
                }

                // Unflagged pieces go through Emit too, so back stays aligned with the output
                // across the whole line.
                Emit(text.Substring(i, step), mapped);
                i += step;
            }
        }

        return (sb.ToString(), [.. back], learned);
    }
}
