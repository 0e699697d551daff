using System.Text.RegularExpressions;


namespace Weldevo.Core.Text;


/// <summary>
/// Drops response words stacked at the beginning of a sentence, together with the
/// punctuation or space that follows them. Words elsewhere in a sentence are left alone.
/// </summary>
public static class SentenceStartFillers
{
    public static string Strip(string text, IReadOnlyList<string> words)
    {
        string alternation = string.Join("|", words.Where(w => w.Length > 0).Select(Regex.Escape));
        return alternation.Length == 0
            ? text
            : Regex.Replace(
                text,
                @"(^|(?<=[。！？!?.\n]))(\s*)(?:" + alternation + @")+(?:[，,、。.！!？?…～~]+\s*|\s+|$)",
                "$2");
    }
}
