/*
 * VNorm turns text into a comparable key in four steps: NFKC, lowering, optional numeral
 * conversion through CnNumber, and then a filter that keeps only letters and numbers. For example,
 * "Hello, 世界!" becomes "hello世界".
 */
using System.Globalization;
using System.Text;

namespace Weldevo.Core.Text;

/// <summary>
/// Normalization for comparing recognized speech against dialogue and choice text:
/// NFKC, lowercase, Chinese numerals read as digits, and only letters and numbers kept.
/// </summary>
public static partial class Normalizer
{
    /// <summary>Normalizes with Chinese numerals read as digits.</summary>
    public static string VNorm(string s) => VNorm(s, numerals: true);

    /// <summary>Normalizes a text for comparison.</summary>
    /// <param name="numerals">Whether runs of Chinese numerals are converted to
    /// digits.</param>
    public static string VNorm(string s, bool numerals)
    {
        // NFKC first folds compatibility forms, so "ＡＢ１" becomes "AB1" before the lowering step.
        var normalized = Py.Lower(s.Normalize(NormalizationForm.FormKC));
        if (numerals)
            normalized = CnNumber.Pattern().Replace(normalized, m => CnNumber.Convert(m.Value));
        var result = new StringBuilder(normalized.Length);
        // Enumerating runes classifies a surrogate pair, such as a Han character outside the BMP,
        // as one letter. Enumerating chars would see two surrogates and drop both.
        foreach (var rune in normalized.EnumerateRunes())
        {
            if (IsLetterOrNumber(Rune.GetUnicodeCategory(rune)))
                result.Append(rune);
        }
        return result.ToString();
    }

    /// <summary>Unicode letters (L*) and numbers (N*).</summary>
    private static bool IsLetterOrNumber(UnicodeCategory c) =>
        c is UnicodeCategory.UppercaseLetter or UnicodeCategory.LowercaseLetter
            or UnicodeCategory.TitlecaseLetter or UnicodeCategory.ModifierLetter
            or UnicodeCategory.OtherLetter or UnicodeCategory.LetterNumber
            or UnicodeCategory.DecimalDigitNumber or UnicodeCategory.OtherNumber;
}
