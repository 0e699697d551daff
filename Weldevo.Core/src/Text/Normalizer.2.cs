using System.Globalization;
using System.Text;

namespace Weldevo.Core.Text;

public static partial class Normalizer
{
    /// <summary>
    /// The comparison form. Keeps letters (CJK included) and numbers;
    /// drops marks, separators, punctuation, symbols and control. NFKC
    /// first so width variants of one character agree, then lower case,
    /// then Chinese numerals become Arabic so 三十六区 and ３６区 agree.
    /// </summary>
    public static string VNorm(string s)
    {
        string t = Py.Lower(s.Normalize(NormalizationForm.FormKC));
        t = CnNumber.Pattern().Replace(t, m => CnNumber.Convert(m.Value));
        var sb = new StringBuilder(t.Length);
        foreach (var r in t.EnumerateRunes())
        {
            if (IsLetterOrNumber(Rune.GetUnicodeCategory(r)))
                sb.Append(r.ToString());
        }
        return sb.ToString();
    }

    private static bool IsLetterOrNumber(UnicodeCategory c) =>
        c is <= UnicodeCategory.OtherLetter or >= UnicodeCategory.DecimalDigitNumber and <= UnicodeCategory.OtherNumber;
}
