using System.Text;
using System.Text.RegularExpressions;

namespace Weldevo.Core.Text;

/// <summary>ASR transcripts parsed and joined for display.</summary>
public static partial class AsrText
{
    /// <summary>
    /// Join stripped, non-empty parts into one display line. A space goes
    /// after an ASCII character that isn't whitespace, or before an ASCII
    /// letter or digit unless it follows CJK close punctuation; otherwise
    /// the parts join with none.
    /// </summary>
    public static string JoinParts(IEnumerable<string> parts)
    {
        var sb = new StringBuilder();
        foreach (var p in parts)
        {
            string t = Py.Strip(p);
            if (t.Length == 0) continue;
            if (sb.Length > 0)
            {
                char prev = sb[^1], next = t[0];
                bool latin(char c) => c < 128;
                if (latin(prev) && !Py.IsSpace(prev)
                    || latin(next) && char.IsAsciiLetterOrDigit(next)
                        && !CjkClose.Contains(prev))
                    sb.Append(' ');
            }
            sb.Append(t);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Everything after <c>&lt;asr_text&gt;</c>, stripped. Without the tag
    /// the whole text, stripped, except the "language None" line Qwen3-ASR
    /// emits for speech-free audio, which becomes empty.
    /// </summary>
    public static string ParseAsr(string text) =>
        AsrTextTag().Match(text) is { Success: true } m
            ? Py.Strip(m.Groups[1].Value)
            : Py.Strip(text) is "language None" ? "" : Py.Strip(text);

    [GeneratedRegex(@"<asr_text>(.*)", RegexOptions.Singleline)]
    private static partial Regex AsrTextTag();

    /// <summary>CJK punctuation after which no space goes before a Latin letter or digit.</summary>
    private const string CjkClose = "。，、？！：；」』）】…";
}
