using System.Text.RegularExpressions;

namespace Weldevo.Core.Text;

/// <summary>Chinese numerals in a string converted to digits.</summary>
public static partial class CnNumber
{
    /// <summary>Longest run of Chinese numeral characters.</summary>
    [GeneratedRegex("[零〇一二三四五六七八九十百千]+")]
    public static partial Regex Pattern();

    /// <summary>
    /// 三十→30, 一百二十三→123. A run without 十, 百 or 千 is read digit
    /// by digit (二〇二四→2024).
    /// </summary>
    public static string Convert(string t)
    {
        if (!t.Any(Units.ContainsKey)) return string.Concat(t.Select(c => Digits[c].ToString(System.Globalization.CultureInfo.InvariantCulture)));
        long value = 0;
        int? digit = null;
        foreach (char c in t)
            if (Digits.TryGetValue(c, out int d)) digit = d;
            else { value += (digit ?? 1) * Units[c]; digit = null; }
        return (value + (digit ?? 0)).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static readonly Dictionary<char, int> Digits = new()
    {
        ['零'] = 0, ['〇'] = 0, ['一'] = 1, ['二'] = 2, ['三'] = 3, ['四'] = 4,
        ['五'] = 5, ['六'] = 6, ['七'] = 7, ['八'] = 8, ['九'] = 9,
    };
    private static readonly Dictionary<char, int> Units = new() { ['十'] = 10, ['百'] = 100, ['千'] = 1000 };
}
