/*
 * Flags shifts that a transcript cleanup introduced. Each check counts markers of a register,
 * dialect or script in the raw and cleaned text, and returns true only when the count moved the
 * unwanted way. The checks keep no state beyond static tables and compiled patterns, so the order
 * of calls doesn't matter.
 */
using System.Text.RegularExpressions;

namespace Weldevo.Core.Text;

public static partial class Register
{
    /// <summary>
    /// A Cantonese form appears once for each Mandarin reading, so 佢 is tested against 他, 她 and 它
    /// separately.
    /// </summary>
    static readonly (string yue, string zh)[] Pairs =
    [
        ("嘅", "的"), ("咗", "了"), ("哋", "们"), ("嚟", "来"), ("喺", "在"),
        ("冇", "没"), ("佢", "他"), ("佢", "她"), ("佢", "它"), ("啲", "些"),
        ("啲", "点"), ("睇", "看"), ("乜嘢", "什么"), ("唔", "不"), ("系", "是"),
        ("咁", "这么"), ("咁", "那么"), ("咁", "这样"), ("噉", "这样"),
        ("边度", "哪里"), ("点解", "为什么"), ("呢个", "这个"), ("呢啲", "这些"),
        ("呢度", "这里"), ("嗰个", "那个"), ("嗰度", "那里"), ("我个", "我的"),
        ("你个", "你的"), ("佢个", "他的"),
    ];

    const string CantoneseOnly = "嘅咗哋嚟喺冇佢啲睇乜嘢噉";
    const string UkrainianOnly = "іїєґІЇЄҐ";
    const string RussianOrBelarusianOnly = "ыэъёўЫЭЪЁЎ";

    static readonly HashSet<string> EnglishFillers = new(StringComparer.OrdinalIgnoreCase)
    {
        "um", "uh", "er", "erm", "ah", "oh", "hmm", "mm", "yeah", "yep", "yes", "no", "ok", "okay",
        "sorry", "like", "so", "well", "actually", "basically", "right", "you", "know", "mean", "i",
    };

    [GeneratedRegex("です|ます|でした|ました|ません|ましょう|でしょう|ください")]
    private static partial Regex JapanesePolite();

    [GeneratedRegex("(.?)(요|니다|니까)(?![가-힣])")]
    private static partial Regex KoreanEnding();

    /// <summary>
    /// Every 요 or 니다 that closes a word counts, but 니까 counts only when IsPoliteQuestion accepts
    /// the syllable before it.
    /// </summary>
    static int KoreanPolite(string text) => KoreanEnding()
        .Matches(text)
        .Count(m => m.Groups[2].Value != "니까" || IsPoliteQuestion(m.Groups[1].Value));

    static bool IsPoliteQuestion(string before)
    {
        // In Unicode's Hangul layout, (code − 가) mod 28 gives the final consonant, and 17 is ㅂ. So
        // 합니까 counts, while 하니까 does not.
        if (before.Length != 1 || before[0] is < '가' or > '힣') return false;
        return before[0] == '습' || (before[0] - '가') % 28 == 17;
    }

    public static bool MorePolite(string raw, string cleaned)
    {
        if (cleaned.Any(Cjk.IsKana) && JapanesePolite().Count(cleaned) > JapanesePolite().Count(raw)) return true;
        return cleaned.Any(HangulPunctuation.IsHangul) && KoreanPolite(cleaned) > KoreanPolite(raw);
    }

    /// <summary>
    /// 系 is not counted inside words like 关系 or 系统, and 唔 is not counted before punctuation or at
    /// the end of the text.
    /// </summary>
    [GeneratedRegex("[嘅咗哋嚟喺冇佢啲睇噉咁噶吓]|乜嘢|(?<![关體体联聯派星直院])系(?![统統列])|唔(?![\\s，。、！？,.!?]|$)|呢个|呢啲|呢度|嗰个|嗰度|边度|点解|(?<=[我你佢他她])个")]
    private static partial Regex CantoneseMark();

    [GeneratedRegex("是|这|那|的|了|们|什么|没有")]
    private static partial Regex MandarinMark();

    public static bool CantoneseMadeStandard(string raw, string cleaned)
    {
        // Returns true when one pair swapped or when Cantonese markers fell while Mandarin ones
        // rose. For example, raw 佢喺度 cleaned to 他在这里 drops 佢 from 1 to 0 and raises 他 from 0 to 1.
        var before = CantoneseMark().Count(raw);
        if (before == 0) return false;
        return Pairs.Any(p => Count(cleaned, p.yue) < Count(raw, p.yue) && Count(cleaned, p.zh) > Count(raw, p.zh))
            || (CantoneseMark().Count(cleaned) < before && MandarinMark().Count(cleaned) > MandarinMark().Count(raw));
    }

    [GeneratedRegex("[A-Za-z][A-Za-z']*")]
    private static partial Regex EnglishWord();

    public static bool EnglishTranslated(string raw, string cleaned)
    {
        if (!raw.Any(Cjk.IsHan)) return false;
        var words = EnglishWord().Matches(raw)
            .Select(m => m.Value.ToLowerInvariant())
            .Where(w => !EnglishFillers.Contains(w))
            .ToList();
        if (words.Count < 2) return false;

        var remaining = EnglishWord().Matches(cleaned)
            .Select(m => m.Value.ToLowerInvariant())
            .GroupBy(w => w)
            .ToDictionary(g => g.Key, g => g.Count());
        var kept = 0;
        // Raw words are matched against a multiset of cleaned words, so a word repeated in raw
        // must also be repeated in cleaned to stay kept.
        foreach (var word in words)
        {
            if (remaining.TryGetValue(word, out var left) && left > 0)
            {
                remaining[word] = left - 1;
                kept++;
            }
        }
        // When under half the words are kept, the Han characters cleaned adds beyond raw's
        // multiset must cover the lost words. Raw 我用 Python 写 script cleaned to 我用蟒蛇写脚本 keeps 0 of
        // 2 words and adds 4 Han characters, so the result is true.
        if (kept * 2 >= words.Count) return false;

        var rawHan = raw.Where(Cjk.IsHan).GroupBy(c => c).ToDictionary(g => g.Key, g => g.Count());
        var added = 0;
        foreach (var c in cleaned.Where(Cjk.IsHan))
        {
            if (rawHan.TryGetValue(c, out var left) && left > 0) rawHan[c] = left - 1;
            else added++;
        }
        return added >= words.Count - kept;
    }

    public static bool UkrainianMadeRussian(string raw, string cleaned)
        => raw.IndexOfAny(UkrainianOnly.ToCharArray()) >= 0
            && raw.IndexOfAny(RussianOrBelarusianOnly.ToCharArray()) < 0
            && cleaned.IndexOfAny(RussianOrBelarusianOnly.ToCharArray()) >= 0;

    static int Count(string text, string word)
    {
        var count = 0;
        // Counts non-overlapping ordinal matches, so 啊啊 occurs once in 啊啊啊.
        for (var index = text.IndexOf(word, StringComparison.Ordinal); index >= 0; index = text.IndexOf(word, index + word.Length, StringComparison.Ordinal)) count++;
        return count;
    }
}
