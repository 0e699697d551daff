using System.Text;
using System.Text.Json;

namespace Weldevo.Core.Config;

/// <summary>
/// The user's words, spliced in literally where a prompt or the ASR context
/// names the placeholder.
/// </summary>
public static class Vocabulary
{
    public const string Placeholder = "{vocabulary}";

    public static string Join(IReadOnlyList<string> words) => String.Join(", ", words);

    /// <summary>The cleanup prompt: with the words, or with their line removed. A
    /// prompt without the placeholder passes through.</summary>
    public static string FillSystemPrompt(string template, IReadOnlyList<string> words) =>
        !template.Contains(Placeholder, StringComparison.Ordinal) ? template
        : words.Count > 0 ? template.Replace(Placeholder, Join(words), StringComparison.Ordinal)
        : RemoveLines(template, Placeholder);

    /// <summary>Every line that mentions the placeholder, with its terminator, removed.</summary>
    public static string RemoveLines(string template, string placeholder)
    {
        var b = new System.Text.StringBuilder(template.Length);
        for (var start = 0; start < template.Length;)
        {
            var newline = template.IndexOf('\n', start);
            var end = newline < 0 ? template.Length : newline + 1;
            var line = template.AsSpan(start, end - start);
            if (!line.Contains(placeholder, StringComparison.Ordinal)) b.Append(line);
            start = end;
        }
        return b.ToString();
    }

    /// <summary>The ASR context with the words, or null when nothing but
    /// whitespace is left.</summary>
    public static string? FillAsrContext(string template, IReadOnlyList<string> words)
    {
        var s = template.Replace(Placeholder, Join(words), StringComparison.Ordinal);
        return String.IsNullOrWhiteSpace(s) ? null : s;
    }

    /// <summary>Words as entered, trimmed, with empty entries and duplicates
    /// left out.</summary>
    public static IReadOnlyList<string> Normalize(IEnumerable<string> entries) =>
        entries.Select(e => e.Trim())
            .Where(e => e.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>An entry is acceptable when, trimmed, it is not empty and every
    /// letter in it is Latin.</summary>
    public static bool IsAcceptableEntry(string entry) =>
        // every letter in the entry is Latin
        entry.Trim() is { Length: > 0 } word
        && word.EnumerateRunes().All(r => !Rune.IsLetter(r) || IsLatin(r.Value));

    /// <summary>Basic Latin through Latin Extended-B, Latin Extended Additional,
    /// Latin Extended-C and -D, and the full-width Latin letters.</summary>
    private static bool IsLatin(int cp) =>
        cp <= 0x24F || cp is >= 0x1E00 and <= 0x1EFF or >= 0x2C60 and <= 0x2C7F
        or >= 0xA720 and <= 0xA7FF or >= 0xFF21 and <= 0xFF3A or >= 0xFF41 and <= 0xFF5A;
}
