/*
 * Rewrites spoken numbers as digits and decides where the spoken form survives. ToDigits chains
 * regex passes in a fixed order and sends matched runs to Cjk for Chinese numerals and to English
 * for English number words; KeepWords and ForCheck both build on it. LatinNumerals converts
 * Chinese numerals that sit beside model-like Latin words. KeepSpoken first runs LatinNumerals on
 * the raw text, then matches each Chinese numeral run left in it against the digit runs in the
 * output. ForCheck evaluates digit-and-unit mixes, then applies ToDigits, fractions and
 * trailing-zero counts, so equal numbers compare equal however they are written.
 */
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

namespace Weldevo.Core.Text;

/// <summary>
/// Chinese and English number words turned into digits ("百分之二十五" -> "25%",
/// "fifty percent" -> "50%"), the raw recognition's numerals kept where later stages
/// rewrote them, and a normalised form of numbers for comparison.
/// </summary>
public static partial class Numerals
{
    const string Digits = "零〇一二两兩三四五六七八九";
    /// <summary>
    /// Any of these makes Cjk evaluate a run by place value; a run with none of them is read digit
    /// by digit.
    /// </summary>
    const string Units = "十拾百佰千仟万萬亿億";
    /// <summary>
    /// In LatinNumerals, a numeral run directly followed by one of these counters stays in Chinese.
    /// </summary>
    const string Counters = "年次成个個月日号號天位条條件分点點秒周週岁歲块塊元角时時回枚本台人张張只隻份倍层層楼樓页頁行章节節届屆代期集季班度遍趟场場";
    const string NumeralChars = "零〇一二两兩三四五六七八九十百千幺";
    /// <summary>
    /// When the Latin word after a numeral run is followed by one of these, that word does not make
    /// the run convert.
    /// </summary>
    const string LetterCounters = "分个個次";
    /// <summary>
    /// Marker that ForCheck writes between a number's significant digits and the count of its
    /// trailing zeros.
    /// </summary>
    internal const string ZeroCount = "ꙮ";

    [GeneratedRegex("[零〇一二两兩三四五六七八九十拾百佰千仟万萬亿億]+")]
    private static partial Regex CjkRun();

    [GeneratedRegex("百分之([零〇一二两兩三四五六七八九十拾百佰千仟万萬亿億]+)")]
    private static partial Regex CjkPercent();

    /// <summary>
    /// Each word must be followed by a separator (optionally with and) or a word boundary, so a
    /// shorter alternative such as four cannot match the start of fourteen; a match keeps its
    /// trailing separators, which ToDigits puts back.
    /// </summary>
    [GeneratedRegex(@"\b(?:(?:zero|one|two|three|four|five|six|seven|eight|nine|ten|eleven|twelve|thirteen|fourteen|fifteen|sixteen|seventeen|eighteen|nineteen|twenty|thirty|forty|fifty|sixty|seventy|eighty|ninety|hundred|thousand|million|first|third|fifth|eighth|ninth|twelfth|(?:four|six|seven|ten|eleven|thir|fif|eigh|nine)teenth|(?:twen|thir|for|fif|six|seven|eigh|nine)tieth|fourth|sixth|seventh|tenth|eleventh)(?:[\s-]+(?:and[\s-]+)?|\b))+", RegexOptions.IgnoreCase)]
    private static partial Regex EnglishRun();

    [GeneratedRegex(@"[\s-]+")]
    private static partial Regex Separators();

    /// <summary>What EnglishRun keeps after its last number word: separators, with any and.</summary>
    [GeneratedRegex(@"[\s-]+(?:and[\s-]+)?\z", RegexOptions.IgnoreCase)]
    private static partial Regex RunTail();

    /// <summary>
    /// Puts back vocabulary words that the output spelled in digits, when the raw text
    /// has the word and the output does not.
    /// </summary>
    public static string KeepWords(string raw, string output, IReadOnlyList<string> vocabulary)
    {
        // Changed yields the longest words first, so twenty one (21) is restored before one (1);
        // digits are replaced only where they form a whole number, so 21 never becomes 2one.
        foreach (var word in Changed(vocabulary))
        {
            var digits = ToDigits(word);
            if (raw.Contains(word, StringComparison.OrdinalIgnoreCase) &&
                !output.Contains(word, StringComparison.OrdinalIgnoreCase))
                output = Regex.Replace(output, $"(?<![0-9]){Regex.Escape(digits)}(?![0-9])", _ => word, RegexOptions.IgnoreCase);
        }
        return output;
    }

    [GeneratedRegex("[零〇一二两兩三四五六七八九十百千幺]+")]
    private static partial Regex NumeralRun();

    private static bool IsLatin(char c) =>
        c is >= 'a' and <= 'z' or >= 'A' and <= 'Z';

    /// <summary>Uppercase, digits or a single letter: how a product or model reads.</summary>
    private static bool LooksLikeModel(string word) =>
        word.Length > 0 && (word.Length == 1 || word.Any(char.IsAsciiDigit) || word.Any(char.IsAsciiLetterUpper));

    /// <summary>True when kana separate the run from another numeral on either side.</summary>
    private static bool KanaBetweenNumerals(string t, int start, int end)
    {
        int after = end;
        // The name is namespace-qualified because inside this class Cjk refers to the method
        // below.
        while (after < t.Length && Weldevo.Core.Text.Cjk.IsKana(t[after]))
            after++;
        // At least one kana must be skipped, since a numeral directly beside the greedy run would
        // already belong to it.
        if (after > end && after < t.Length && NumeralChars.Contains(t[after])) return true;

        int before = start;
        while (before > 0 && Weldevo.Core.Text.Cjk.IsKana(t[before - 1]))
            before--;
        return before < start && before > 0 && NumeralChars.Contains(t[before - 1]);
    }

    private static string WordBefore(string t, int end)
    {
        // Walks back over letters and digits, then forward past leading digits, so the word always
        // starts with a Latin letter: for A7十 it returns A7, and for 12十 an empty string.
        int from = end;
        while (from > 0 && (IsLatin(t[from - 1]) || char.IsAsciiDigit(t[from - 1])))
            from--;
        while (from < end && !IsLatin(t[from]))
            from++;
        return t[from..end];
    }

    private static string WordAfter(string t, int start)
    {
        int to = start;
        while (to < t.Length && (IsLatin(t[to]) || char.IsAsciiDigit(t[to])))
            to++;
        // Empty unless the run is followed by a Latin letter, so digits after the run never count
        // as a word.
        return start < t.Length && IsLatin(t[start]) ? t[start..to] : "";
    }

    /// <summary>
    /// Chinese numerals next to a Latin word that reads like a model name become digits,
    /// as do single numerals after F. Runs after 第, before a counter or beside kana
    /// numerals stay as written.
    /// </summary>
    public static string LatinNumerals(string text) => NumeralRun().Replace(text, m =>
    {
        int start = m.Index, end = m.Index + m.Length;
        char? before = start > 0 ? text[start - 1] : null;
        char? after = end < text.Length ? text[end] : null;
        // An ordinal after 第, a number before a counter, or kana numerals stay words.
        if (before == '第' || after.HasValue && Counters.Contains(after.Value) ||
            KanaBetweenNumerals(text, start, end))
            return m.Value;
        // A model name one space before the run still counts, so iPhone 十五 can become iPhone 15.
        bool afterSpace = before == ' ' && start > 1 && IsLatin(text[start - 2]);
        string prev = before.HasValue && IsLatin(before.Value)
            ? WordBefore(text, start)
            : afterSpace ? WordBefore(text, start - 1) : "";
        // After F only a single numeral or 十 to 十二 reads as a number.
        if (prev is "F" or "f")
            return m.Value is "十" or "十一" or "十二" ||
                   (m.Value.Length == 1 && m.Value[0] is not '〇' and not '两' and not '兩' and not '千' and not '百' and not '零')
                ? Cjk(m.Value.Replace('幺', '一'))
                : m.Value;
        string next = after.HasValue && IsLatin(after.Value) ? WordAfter(text, end) : "";
        // The following word decides first: 三D becomes 3D, unless 分, 个, 個 or 次 comes right after
        // that word.
        bool enGood = LooksLikeModel(next) && (end + next.Length >= text.Length || !LetterCounters.Contains(text[end + next.Length]));
        // Otherwise the preceding word decides, except that 一 or 两 directly before a non-Latin
        // letter, as in X一样, stays a word.
        bool byPrev = !enGood && prev.Length > 0 && LooksLikeModel(prev) &&
                      !(m.Value is "一" or "两" or "兩" && after.HasValue && char.IsLetter(after.Value) && !IsLatin(after.Value));
        // After a spaced model name, a non-Latin letter right after the run keeps it Chinese, as
        // in iPhone 三星.
        if (byPrev) enGood = !(afterSpace && after.HasValue && char.IsLetter(after.Value) && !IsLatin(after.Value));
        // 幺 is read as one, so A幺 becomes A1.
        return enGood ? Cjk(m.Value.Replace('幺', '一')) : m.Value;
    });

    /// <summary>
    /// Where the output shows digits that the raw recognition spoke as a Chinese numeral run,
    /// the spoken run is put back. Digits the raw text already had stay digits.
    /// </summary>
    public static string KeepSpoken(string raw, string output)
    {
        // Numerals that LatinNumerals turns into digits count as digits the raw text already had,
        // so they stay digits in the output.
        raw = LatinNumerals(raw);
        var spoken = CjkRun().Matches(raw).Select(m => (m.Value, Cjk(m.Value))).ToList();
        if (spoken.Count == 0) return output;
        // Counts each standalone integer in the raw text; parts of 3.5, 10:30 or 1/2 are not
        // counted because the lookarounds reject digits beside . , : or / with a digit.
        var had = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (Match m in AsciiDigits().Matches(raw))
            had[m.Value] = had.GetValueOrDefault(m.Value) + 1;

        // Each spoken run is consumed once: two equal numbers are both there, not one twice.
        bool[] used = new bool[spoken.Count];
        return SpacedDigits().Replace(output, m =>
        {
            string d = m.Groups["d"].Value;
            // Matching raw digits are used up first, one occurrence per output match.
            if (had.GetValueOrDefault(d) > 0) { had[d]--; return m.Value; }
            // Takes the first unused spoken run with the same value, in raw text order.
            int index = Enumerable.Range(0, spoken.Count).FirstOrDefault(i => !used[i] && spoken[i].Item2 == d, -1);
            if (index < 0) return m.Value;
            used[index] = true;
            // m.Index is where the optional leading space starts, so start is the character before
            // that space and end the character after the trailing space.
            int start = m.Index - 1, end = m.Index + m.Length;
            string pre = m.Groups["pre"].Value, post = m.Groups["post"].Value;
            // A space is dropped when the character beyond it is CJK or the text ends there: raw
            // 有三个 with output 有 3 个 gives 有三个.
            if (pre.Length > 0 && (start < 0 || IsCjk(output[start]))) pre = "";
            if (post.Length > 0 && (end >= output.Length || IsCjk(output[end]))) post = "";
            return pre + spoken[index].Item1 + post;
        });
    }

    /// <summary>
    /// Everything from U+2E80 up counts, surrogates included, except the ideographic space U+3000.
    /// </summary>
    static bool IsCjk(char c) => c >= 0x2E80 && c != 0x3000;

    [GeneratedRegex(@"(?<![0-9.,:/])[0-9]+(?![0-9]|[.,:/][0-9])")]
    private static partial Regex AsciiDigits();

    // Spaces around the number are captured so they can be dropped next to CJK text.
    [GeneratedRegex(@"(?<pre> ?)(?<d>(?<![0-9.,:/])[0-9]+(?![0-9%％]|[.,:/][0-9]))(?<post> ?)")]
    private static partial Regex SpacedDigits();

    /// <summary>
    /// Keeps only words that ToDigits alters, one per case-insensitive spelling, longest first,
    /// with ordinal order breaking ties.
    /// </summary>
    static List<string> Changed(IReadOnlyList<string> words) =>
        words.Where(w => w.Length > 0 && ToDigits(w) != w)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(w => w.Length).ThenBy(w => w, StringComparer.Ordinal).ToList();

    /// <summary>Rewrites Chinese and English number words, percents, dollars, clock times and ordinals as digits.</summary>
    public static string ToDigits(string text)
    {
        // Order matters: commas go first so 1,000 reaches later passes as 1000, and CjkPercent
        // must run before CjkRun, which would otherwise turn the 百 of 百分之 into 100.
        text = ThousandsComma().Replace(text, "$1");
        // $5 becomes 5 dollars and 10:30 becomes 10 30.
        text = Dollars().Replace(text, "$1 dollars");
        text = Clock().Replace(text, "$1 $2");
        text = Ordinal().Replace(text, "$1");
        text = CjkPercent().Replace(text, m => Cjk(m.Groups[1].Value) + "%");
        text = CjkRun().Replace(text, m => Cjk(m.Value));
        // English returns only digits, so the separators and any and after the last number word
        // are appended to keep the next word apart.
        text = EnglishRun().Replace(text,
            m => English(m.Value) + RunTail().Match(m.Value).Value);
        // Runs last so number words already turned into digits also take %: fifty percent becomes
        // 50 percent, then 50%.
        return Percent().Replace(text, "$1%");
    }

    /// <summary>
    /// Normalised form for comparing numbers: digits mixed with units are evaluated,
    /// fractions are written as a/b, and trailing runs of three or more zeros are replaced
    /// by a marker and their count.
    /// </summary>
    public static string ForCheck(string text)
    {
        // Digits mixed with units ("3千5百", "1000万30") are evaluated to a plain number.
        text = ToDigits(UnitNumber().Replace(text, UnitNumberValue));
        // "3分之1" reads as 1/3.
        text = Fraction().Replace(text, "$2/$1");
        // For example 3千万 evaluates to 30000000, which becomes 3, the marker and 7; the count is
        // formatted invariantly, so it is always ASCII digits.
        return TrailingZeros().Replace(text, m =>
            m.Groups[1].Value + ZeroCount + m.Groups[2].Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Needs a nonzero digit before the zeros, so 1000 qualifies and 000 does not; numbers inside
    /// decimals, times and fractions are excluded as in AsciiDigits.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9.,:/])([0-9]*[1-9])(0{3,})(?![0-9]|[.,:/][0-9])")]
    private static partial Regex TrailingZeros();

    /// <summary>
    /// Starts with digits and a unit, may chain further units with optional digits and may end in
    /// bare digits, as in 1000万30.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9.,:/])[0-9]+[十百千万萬亿億](?:[0-9]*[十百千万萬亿億])*(?:[0-9]+(?![0-9.,:/]))?")]
    private static partial Regex UnitNumber();

    [GeneratedRegex("([0-9]+)分[之の]([0-9]+)")]
    private static partial Regex Fraction();

    /// <summary>
    /// A unit with its optional leading digits, or digits at the very end; UnitNumber ensures every
    /// other digit run is followed by a unit.
    /// </summary>
    [GeneratedRegex("([0-9]*)([十百千万萬亿億])|([0-9]+)$")]
    private static partial Regex UnitToken();

    private static string UnitNumberValue(Match number)
    {
        // BigInteger: the written digits before 万 or 亿 can exceed a long.
        BigInteger total = 0, part = 0;
        // For 1000万30, 1000万 adds (0+1000)×10000 to total, then 30 goes into part, giving
        // 10000030.
        foreach (Match unit in UnitToken().Matches(number.Value))
        {
            if (unit.Groups[3].Success)
            {
                part += BigInteger.Parse(unit.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
                continue;
            }
            BigInteger q = UnitValue(unit.Groups[2].Value[0]);
            bool explicitDigit = unit.Groups[1].Length > 0;
            BigInteger digit = explicitDigit ? BigInteger.Parse(unit.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 1;
            // 十, 百 and 千 add to part, while 万 and 亿 multiply what part holds and move it to total:
            // in 3千万 part is 3000, and the bare 万 makes total 30000000.
            if (q < 10000)
            {
                part += digit * q;
            }
            else
            {
                total += (explicitDigit ? part + digit : part) * q;
                part = 0;
            }
        }
        return (total + part).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    [GeneratedRegex(@"(\d)\s*percent\b", RegexOptions.IgnoreCase)]
    private static partial Regex Percent();

    [GeneratedRegex(@"(\d),(?=\d{3}\b)")]
    private static partial Regex ThousandsComma();

    [GeneratedRegex(@"\$\s?(\d+(?:\.\d+)?)")]
    private static partial Regex Dollars();

    [GeneratedRegex(@"\b(\d{1,2}):(\d{2})\b")]
    private static partial Regex Clock();

    [GeneratedRegex(@"\b(\d+)(?:st|nd|rd|th)\b", RegexOptions.IgnoreCase)]
    private static partial Regex Ordinal();

    /// <summary>
    /// -1 marks a non-digit, which Cjk then handles as a unit.
    /// </summary>
    static int DigitValue(char c) => c switch
    {
        '〇' or '零' => 0,
        '一' => 1,
        '两' or '二' or '兩' => 2,
        '三' => 3,
        '四' => 4,
        '五' => 5,
        '六' => 6,
        '七' => 7,
        '八' => 8,
        '九' => 9,
        _ => -1
    };

    static long UnitValue(char c) => c switch
    {
        '十' or '拾' => 10,
        '百' or '佰' => 100,
        '千' or '仟' => 1000,
        '万' or '萬' => 10000,
        '亿' or '億' => 100000000,
        _ => 0
    };

    /// <summary>Runs without units concatenate digit by digit; with units they are evaluated (两百五 -> 250).</summary>
    static string Cjk(string run)
    {
        // Without units, 二〇二四 becomes 2024. Callers pass only characters DigitValue or UnitValue
        // knows; 幺 is replaced before the call.
        if (!run.Any(c => Units.Contains(c)))
        {
            var sb = new StringBuilder(run.Length);
            foreach (char c in run)
                sb.Append((char)('0' + DigitValue(c)));
            return sb.ToString();
        }
        // pending is the last digit not yet multiplied (-1 for none), part the value below 万,
        // total the value already scaled by 万 or 亿, last the latest unit, and zeroLed whether a
        // zero came after it.
        long total = 0, part = 0, pending = -1, last = 0;
        bool zeroLed = false;
        foreach (char c in run)
        {
            int digit = DigitValue(c);
            if (digit >= 0)
            {
                zeroLed |= digit == 0;
                pending = digit;
                continue;
            }
            long unit = UnitValue(c);
            if (unit >= 10000)
            {
                part += pending > 0 ? pending : 0;
                // A bare 万 or 亿 counts as one of itself, so 万 alone is 10000.
                total += (part == 0 ? 1 : part) * unit;
                part = 0;
            }
            else
            {
                // A unit with no digit before it counts once: 十五 is 15.
                part += (pending < 0 ? 1 : pending) * unit;
            }
            last = unit;
            pending = -1;
            zeroLed = false;
        }
        // 一百五 is 150; the zero in 五百零三 keeps 503.
        if (pending > 0)
            part += !zeroLed && last >= 100 ? pending * (last / 10) : pending;
        return (total + part).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    static readonly Dictionary<string, long> Small = new(StringComparer.OrdinalIgnoreCase)
    {
        ["zero"] = 0, ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4, ["five"] = 5,
        ["six"] = 6, ["seven"] = 7, ["eight"] = 8, ["nine"] = 9, ["ten"] = 10,
        ["eleven"] = 11, ["twelve"] = 12, ["thirteen"] = 13, ["fourteen"] = 14, ["fifteen"] = 15,
        ["sixteen"] = 16, ["seventeen"] = 17, ["eighteen"] = 18, ["nineteen"] = 19, ["twenty"] = 20,
        ["thirty"] = 30, ["forty"] = 40, ["fifty"] = 50, ["sixty"] = 60, ["seventy"] = 70,
        ["eighty"] = 80, ["ninety"] = 90
    };

    static readonly Dictionary<string, long> Ordinals = new(StringComparer.OrdinalIgnoreCase)
    {
        ["first"] = 1, ["third"] = 3, ["fourth"] = 4, ["fifth"] = 5, ["sixth"] = 6,
        ["seventh"] = 7, ["eighth"] = 8, ["ninth"] = 9, ["tenth"] = 10, ["eleventh"] = 11,
        ["twelfth"] = 12, ["thirteenth"] = 13, ["fourteenth"] = 14, ["fifteenth"] = 15, ["sixteenth"] = 16,
        ["seventeenth"] = 17, ["eighteenth"] = 18, ["nineteenth"] = 19, ["twentieth"] = 20,
        ["thirtieth"] = 30, ["fortieth"] = 40, ["fiftieth"] = 50, ["sixtieth"] = 60, ["seventieth"] = 70,
        ["eightieth"] = 80, ["ninetieth"] = 90
    };

    /// <summary>
    /// A run may yield several numbers: five six gives 5 6, while twenty five gives 25.
    /// </summary>
    static string English(string run)
    {
        var numbers = new List<long>();
        long total = 0, current = 0;
        bool zero = false;
        foreach (var word in Separators().Split(run).Where(w => w.Length > 0))
        {
            if (word.Equals("and", StringComparison.OrdinalIgnoreCase))
                continue;
            if (Small.TryGetValue(word, out long small) || Ordinals.TryGetValue(word, out small))
            {
                long tens = current % 100;
                // tens is zero after hundred, so one hundred five stays 105; twenty takes a
                // following word below ten, but after eleven or twenty-one any word starts a new
                // number.
                if (zero || current > 0 && tens != 0 && (tens < 20 || tens % 10 != 0 || small >= 10))
                {
                    numbers.Add(total + current);
                    total = 0;
                    current = 0;
                }
                current += small;
                zero = small == 0;
            }
            else if (word.Equals("hundred", StringComparison.OrdinalIgnoreCase))
            {
                current = (current == 0 ? 1 : current) * 100;
                zero = false;
            }
            else
            {
                // Of the words EnglishRun admits, only thousand and million reach this branch.
                long scale = word.Equals("thousand", StringComparison.OrdinalIgnoreCase) ? 1000 : 1_000_000;
                total += (current == 0 ? 1 : current) * scale;
                current = 0;
                zero = false;
            }
        }
        // two thousand and twenty four: thousand moves 2000 to total, and is skipped, and twenty
        // four builds 24, giving 2024.
        numbers.Add(total + current);
        return string.Join(" ", numbers.Select(n => n.ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }
}
