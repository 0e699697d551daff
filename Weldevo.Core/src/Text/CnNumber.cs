/*
 * Pattern finds runs of Chinese numerals, and Convert turns each run into an Arabic digit string.
 * Normalizer.VNorm applies the two together as a regex replacement.
 */
namespace Weldevo.Core.Text;

using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// Converts runs of Chinese numeral characters to Arabic digits: a run without a unit
/// character is read digit by digit, a run with 十, 百 or 千 is read as its value.
/// </summary>
public static partial class CnNumber
{
    private static readonly Dictionary<char, int> Digits = new()
    {
        ['零'] = 0, ['〇'] = 0, ['一'] = 1, ['二'] = 2, ['三'] = 3, ['四'] = 4,
        ['五'] = 5, ['六'] = 6, ['七'] = 7, ['八'] = 8, ['九'] = 9,
    };

    private static readonly Dictionary<char, int> Units = new()
    {
        ['十'] = 10, ['百'] = 100, ['千'] = 1000,
    };

    /// <summary>A run of Chinese numeral characters.</summary>
    [GeneratedRegex("[零〇一二三四五六七八九十百千]+")]
    public static partial Regex Pattern();

    /// <summary>Digits in place when the run has no unit; otherwise each unit is
    /// multiplied by the digit before it (one when there is none) and the results summed.</summary>
    public static string Convert(string t)
    {
        // Only characters from the two tables are expected, which Pattern guarantees; any other
        // character makes Digits[c] throw. For example, "二〇二四" becomes "2024".
        if (!t.Any(Units.ContainsKey))
            return string.Concat(t.Select(c => Digits[c].ToString(CultureInfo.InvariantCulture)));
        long total = 0;
        int? prev = null;
        foreach (var c in t)
        {
            if (Digits.TryGetValue(c, out var digit))
            {
                prev = digit;
                continue;
            }
            // A digit overwrites prev, so a 零 before a digit is absorbed. For example, "三百二十五"
            // gives 300+20+5 = 325, "十五" gives 10+5 = 15, and "一百零五" gives 100+5 = 105. There is
            // no unit above 千, so values stay below 10000 unless units repeat, and "二十二十" sums to
            // 40.
            total += (prev ?? 1) * Units[c];
            prev = null;
        }
        // A final digit with no unit after it is added as ones.
        return (total + (prev ?? 0)).ToString(CultureInfo.InvariantCulture);
    }
}
