/*
 * Converts Chinese text between scripts. Load builds either a simplifier or an ordered list of
 * dictionary stages. Convert pipes text through the stages so each sees the previous output, for
 * example regional variants applied to text that is already traditional. ConvertChinese splits
 * text with Pieces and converts only the pieces free of kana, leaving Japanese clauses as they
 * are.
 */
namespace Weldevo.Core.Text;

public sealed class ScriptConverter
{
    public static ScriptConverter Load(ChineseScript script, string dictionaryDir)
    {
        // Simplified uses only the simplifier and has no stages, so the two fields are never both
        // set.
        if (script == ChineseScript.Simplified)
        {
            return new ScriptConverter([], Simplifier.Load(dictionaryDir));
        }

        // Each inner array merges into one stage, and stages run in listed order. An unknown
        // script gets no stages, so text passes through unchanged.
        string[][] groups = script switch
        {
            ChineseScript.Traditional =>
            [
                ["STPhrases.txt", "STCharacters.txt"],
            ],
            ChineseScript.Taiwan =>
            [
                ["STPhrases.txt", "STCharacters.txt"],
                ["TWPhrases.txt", "TWVariantsPhrases.txt", "TWVariants.txt"],
            ],
            ChineseScript.HongKong =>
            [
                ["STPhrases.txt", "STCharacters.txt"],
                ["HKVariantsPhrases.txt", "HKVariants.txt"],
            ],
            _ => [],
        };
        return new ScriptConverter(groups
            .Select(files => Stage.Load(files.Select(f => Path.Combine(dictionaryDir, f))))
            .ToList());
    }

    public string Convert(string text)
    {
        if (_simplifier is not null) return _simplifier.ToSimplified(text);
        foreach (var stage in _stages) text = stage.Convert(text);
        return text;
    }

    public string ConvertChinese(string text)
    {
        // The simplifier path converts the whole text without splitting out the kana pieces.
        if (_simplifier is not null) return _simplifier.ToSimplified(text);
        var output = new System.Text.StringBuilder(text.Length);
        foreach (var (start, end, chinese) in Pieces(text))
            output.Append(chinese ? Convert(text[start..end]) : text[start..end]);
        return output.ToString();
    }

    public static IEnumerable<(int start, int end, bool chinese)> Pieces(string text)
    {
        var start = 0;
        // Sentences end at 。！？!? or a newline, with the terminator included. The pass at index ==
        // Length flushes the tail, so the yielded pieces cover the text exactly.
        for (var index = 0; index <= text.Length; index++)
        {
            if (index != text.Length && !SentenceEnd(text[index])) continue;
            var end = Math.Min(index + 1, text.Length);
            if (!HasKana(text[start..end]))
            {
                if (end > start) yield return (start, end, true);
                start = end;
                continue;
            }
            var pieceStart = start;
            // A sentence with kana splits at full-width commas, and each comma becomes its own
            // unconverted piece. For example, これは，测试。 gives これは as false, ， as false and 测试。 as
            // true.
            for (var cut = start; cut <= end; cut++)
            {
                if (cut != end && text[cut] != '，') continue;
                if (cut > pieceStart) yield return (pieceStart, cut, !HasKana(text[pieceStart..cut]));
                if (cut < end) yield return (cut, cut + 1, false);
                pieceStart = cut + 1;
            }
            start = end;
        }
    }

    static bool SentenceEnd(char c) => c is '。' or '！' or '？' or '!' or '?' or '\n';

    static bool HasKana(string s) => s.Any(Cjk.IsKana);

    sealed class Stage(Dictionary<string, string> map, int longest)
    {
        public static Stage Load(IEnumerable<string> files)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            var longest = 1;
            foreach (var file in files)
            {
                foreach (var line in File.ReadLines(file, System.Text.Encoding.UTF8))
                {
                    // Each line is a key, a tab, then space-separated candidates, and only the
                    // first candidate is kept. Blank lines, '#' lines and lines without a key are
                    // skipped.
                    if (line.Length == 0 || line[0] == '#') continue;
                    var tab = line.IndexOf('\t');
                    if (tab <= 0) continue;
                    var key = line[..tab];
                    var value = line[(tab + 1)..];
                    var space = value.IndexOf(' ');
                    if (space > 0) value = value[..space];
                    // On a duplicate key, the entry from the earlier file wins.
                    if (map.TryAdd(key, value)) longest = Math.Max(longest, key.Length);
                }
            }
            return new Stage(map, longest);
        }

        public string Convert(string text)
        {
            var output = new System.Text.StringBuilder(text.Length);
            var index = 0;
            while (index < text.Length)
            {
                var matched = 0;
                // Uses greedy longest match, trying lengths from longest down to 1, so a phrase
                // entry beats the characters inside it. For example, with 头发 mapped to 頭髮 and 发
                // mapped to 發, 头发 becomes 頭髮.
                for (var length = Math.Min(longest, text.Length - index); length > 0; length--)
                {
                    if (map.TryGetValue(text.Substring(index, length), out var replacement))
                    {
                        output.Append(replacement);
                        matched = length;
                        break;
                    }
                }
                if (matched == 0)
                {
                    // Unmatched text passes through, and a surrogate pair is copied whole.
                    matched = char.IsHighSurrogate(text[index]) && index + 1 < text.Length ? 2 : 1;
                    output.Append(text, index, matched);
                }
                index += matched;
            }
            return output.ToString();
        }
    }

    readonly IReadOnlyList<Stage> _stages;
    readonly Simplifier? _simplifier;

    /// <summary>
    /// Instances come only from Load.
    /// </summary>
    private ScriptConverter(IReadOnlyList<Stage> stages, Simplifier? simplifier = null)
    {
        _stages = stages;
        _simplifier = simplifier;
    }
}
