/*
 * Puts the user's word list into prompt templates at the {vocabulary} placeholder, and screens
 * list entries. FillSystemPrompt leaves a template without the placeholder untouched. When there
 * are words it substitutes them comma-joined; otherwise RemoveLines deletes every line holding the
 * placeholder. FillAsrContext always substitutes and turns an all-blank result into null.
 * Normalize and IsAcceptableEntry clean and check entries before they reach either.
 */
namespace Weldevo.Core.Config;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>The user's word list and how it is written into prompts.</summary>
public static class Vocabulary
{
    public const string Placeholder = "{vocabulary}";

    /// <summary>
    /// Example: ["Zoom", "Wi-Fi"] becomes "Zoom, Wi-Fi"; an empty list becomes an empty string.
    /// </summary>
    public static string Join(IReadOnlyList<string> words) => string.Join(", ", words);

    /// <summary>Puts the words where the template asks for them; with no words, every line that asks for them is dropped.</summary>
    public static string FillSystemPrompt(string template, IReadOnlyList<string> words)
    {
        if (!template.Contains(Placeholder, StringComparison.Ordinal))
        {
            return template;
        }

        if (words.Count > 0)
        {
            return template.Replace(Placeholder, Join(words), StringComparison.Ordinal);
        }

        return RemoveLines(template, Placeholder);
    }

    /// <summary>The template without the lines that contain <paramref name="placeholder"/>.</summary>
    public static string RemoveLines(string template, string placeholder)
    {
        var kept = new StringBuilder(template.Length);
        for (var start = 0; start < template.Length;)
        {
            var newline = template.IndexOf('\n', start);
            // Each line keeps its trailing line break, so kept lines join back with their breaks
            // intact, and a last line without one runs to the end of the template. Example: "A",
            // "{vocabulary} here", "B" on three lines gives "A" and "B" on two. A carriage return
            // belongs to its line and is removed with it.
            var end = newline < 0 ? template.Length : newline + 1;
            var line = template.AsSpan(start, end - start);
            if (!line.Contains(placeholder.AsSpan(), StringComparison.Ordinal))
            {
                kept.Append(line);
            }

            start = end;
        }

        return kept.ToString();
    }

    /// <summary>The recognizer's context with the words filled in, or null when nothing but whitespace is left.</summary>
    public static string? FillAsrContext(string template, IReadOnlyList<string> words)
    {
        // With no words the placeholder becomes empty, so a template holding only the placeholder
        // and spaces yields null rather than a blank context.
        var filled = template.Replace(Placeholder, Join(words), StringComparison.Ordinal);
        if (!string.IsNullOrWhiteSpace(filled))
        {
            return filled;
        }

        return null;
    }

    /// <summary>Trimmed, non-empty and without duplicates, in the order given.</summary>
    public static IReadOnlyList<string> Normalize(IEnumerable<string> entries) =>
        entries.Select(e => e.Trim()).Where(e => e.Length > 0).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>Whether an entry is non-empty and every letter in it is Latin script, fullwidth Latin included.</summary>
    public static bool IsAcceptableEntry(string entry)
    {
        var trimmed = entry.Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }

        // Only letters are checked, so digits, spaces, punctuation and symbols always pass. Runes
        // keep surrogate pairs whole. "Wi-Fi" and "Pokémon" are accepted. "八耳" is rejected because
        // its characters are letters outside the Latin ranges.
        foreach (var rune in trimmed.EnumerateRunes())
        {
            if (Rune.IsLetter(rune) && !IsLatin(rune.Value))
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsLatin(int cp) =>
        cp <= 0x024F
        || cp is >= 0x1E00 and <= 0x1EFF
        || cp is >= 0x2C60 and <= 0x2C7F
        || cp is >= 0xA720 and <= 0xA7FF
        || cp is >= 0xFF21 and <= 0xFF3A
        || cp is >= 0xFF41 and <= 0xFF5A;
}
