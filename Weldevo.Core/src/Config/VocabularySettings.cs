using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Weldevo.Core.Config;

/// <summary>
/// One worked example in a few-shot vocabulary block: what the audio
/// sounds like vs. what was actually intended.
/// </summary>
/// <param name="Said">What the audio literally says.</param>
/// <param name="Cleaned">What was supposed to be transcribed.</param>
/// <param name="CleanedDigits">Same intent expressed in digits
/// ("3 10") for the digit pass. Null = same as <see cref="Cleaned"/>.</param>
public sealed record Shot(
    string Said,
    string Cleaned,
    string? CleanedDigits = null
);

/// <summary>
/// A vocabulary block's prompt content (system text, optional numbers
/// block and shot transcripts).
/// </summary>
/// <param name="System">System prompt text, filled with the word pool.</param>
/// <param name="Shots">Worked examples (few-shot). In digit mode
/// <see cref="Render"/> uses each shot's CleanedDigits where set.</param>
/// <param name="Numbers">Text put in place of
/// <see cref="NumbersPlaceholder"/> in digit mode. Otherwise the lines
/// holding the placeholder are removed.</param>
public sealed record PromptTemplate(
    string System,
    IReadOnlyList<Shot> Shots,
    string? Numbers = null
) {
    /// <summary>Marks where the numbers block goes in the system text.</summary>
    public const string NumbersPlaceholder = "{numbers}";

    /// <summary>
    /// The prompt as the models receive it: the system text filled with
    /// the word pool, then the numbers block (digit mode) or the removal
    /// of its placeholder lines, plus the shots to send with it.
    /// </summary>
    public (string Prompt, IReadOnlyList<Shot> Shots) Render(
        IReadOnlyList<string> words,
        bool digits
    ) {
        string prompt = Vocabulary.FillSystemPrompt(System, words);
        prompt = digits && Numbers is not null
            ? prompt.Replace(NumbersPlaceholder, Numbers, StringComparison.Ordinal)
            : Vocabulary.RemoveLines(prompt, NumbersPlaceholder);
        // Digit mode swaps in the digit form of each shot's cleaned text.
        IReadOnlyList<Shot> shots = digits
            ? [.. Shots.Select(s => s with { Cleaned = s.CleanedDigits ?? s.Cleaned })]
            : Shots;
        return (prompt, shots);
    }
}
