/*
 * A fixed set of languages the recognizer can be told to expect, with Auto giving it no hint.
 */
namespace Weldevo.Core.Text;

/// <summary>
/// The language the recognizer is told to expect, picked from a fixed list rather than guessed
/// from the audio.
/// </summary>
public enum RecognitionLanguage
{
    /// <summary>Left to the model. The default.</summary>
    Auto,
    ChineseSimplified,
    /// <summary>
    /// Cantonese has its own entry besides the two written forms of Chinese.
    /// </summary>
    ChineseTraditional,
    Cantonese,
    English,
    Japanese,
    Korean,
    German,
    French,
    Spanish,
    Portuguese,
    Russian,
    Ukrainian
}
