/*
 * Decides whether a transcript is too thin for the speech it covers and how to re-recognize it.
 * Floor and Density compare letters per speech second against a floor that depends on the script.
 * LooksTruncated combines them for groups longer than four seconds, and Pieces splits the group at
 * pauses. RetryIsBetter accepts the joined retry only if it is longer, dense enough and still
 * contains the original's tail.
 */
using Weldevo.Core.Text;
using Weldevo.Core.Vad;

namespace Weldevo.Core.Pipeline;

/// <summary>漏句检测：识别结果比说出来的话更瘦时，把录音拆开重认一次。</summary>
public static class MissedSpeech
{
    public const double MinGroupSeconds = 4d;
    public const double MinPauseSeconds = 0.35;
    public const double PiecePadSeconds = 0.35;   // 每段前后各 0.35 秒。
    public const double FloorCjk = 2.4;
    public const double FloorLatin = 6d;
    public const int TailChars = 12;      // 原本转写末尾取这么多字，到重认结果里去找。
    public const double TailMatch = 0.6;  // 找到的最长相同片段至少占尾巴的这一比例。
    public static double Floor(string text)
    {
        int letters = 0, asian = 0;
        foreach (var c in text)
        {
            if (!char.IsLetterOrDigit(c)) continue;
            letters++;
            if (Cjk.IsHan(c) || Cjk.IsKana(c) || c is >= '\uAC00' and <= '\uD7A3') asian++;
        }
        // The Latin floor applies unless at least half the letters are Han, kana or Hangul; for
        // example, 7 letters with 2 of them CJK gives 4 < 7, so the floor is 6 per second.
        return asian * 2 < letters ? FloorLatin : FloorCjk;
    }

    /// <summary>说出来的每秒几个字母。</summary>
    public static double Density(string text, double speechSeconds) =>
        speechSeconds <= 0 ? double.PositiveInfinity : text.Count(char.IsLetterOrDigit) / speechSeconds;

    /// <summary>这个识别结果是否短到可疑。</summary>
    public static bool LooksTruncated(string text, SpeechGroup group) =>
        group.Duration > MinGroupSeconds && Py.Strip(text).Length > 0 && Density(text, group.SpeechSeconds) < Floor(text);

    /// <summary>按说话间的间隔把候选拆开。空隙短于 0.35 秒就并回去。</summary>
    public static IReadOnlyList<TimeRange> Pieces(SpeechGroup group)
    {
        var kept = new List<TimeRange>();
        foreach (var p in group.Speech)
        {
            // Example: speech at 1.0–2.0, 2.2–3.0 and 4.0–5.0 merges the first two ranges (gap
            // 0.2), then pads them to 0.65–3.35 and 3.65–5.35, clamped to the group.
            if (kept.Count > 0 && p.Start - kept[^1].End < MinPauseSeconds)
                kept[^1] = kept[^1] with { End = Math.Max(kept[^1].End, p.End) };
            else kept.Add(p);
        }
        return kept.Select(p => new TimeRange(Math.Max(group.Start, p.Start - PiecePadSeconds), Math.Min(group.End, p.End + PiecePadSeconds))).ToList();
    }

    /// <summary>重认结果能不能拿来替换：要更长、每秒字数够，而且原本转写的尾巴还在重认里。</summary>
    public static bool RetryIsBetter(string whole, string retry, SpeechGroup group)
    {
        whole = Py.Strip(whole);
        retry = Py.Strip(retry);
        if (retry.Length <= whole.Length || Density(retry, group.SpeechSeconds) < Floor(retry)) return false;
        var tail = whole.Length <= TailChars ? whole : whole[^TailChars..];
        if (tail.Length == 0) return false;
        var matched = new SequenceMatcher(tail, retry, false).GetMatchingBlocks().Select(b => b.Item3).DefaultIfEmpty(0).Max();
        // A 12-character tail needs a common block of at least 8 characters, since 0.6 × 12 = 7.2.
        return matched >= TailMatch * tail.Length;
    }
}
