using Weldevo.Core.Text;
using Weldevo.Core.Vad;

namespace Weldevo.Core.Pipeline;

/// <summary>
/// Detecting that the model stopped part way through speech, and what to do about it.
/// </summary>
public static class MissedSpeech
{
    /// <summary>A unit shorter than this cannot plausibly wander.</summary>
    public const double MinGroupSeconds = 4.0;

    /// <summary>
    /// A pause longer than this is a gap between phrases.
    /// </summary>
    public const double MinPauseSeconds = 0.35;

    /// <summary>
    /// Recognition context given to each side of a restart pause.
    /// </summary>
    public const double PiecePadSeconds = 0.35;

    /// <summary>Under this many characters a second, a long group is almost certainly understated.</summary>
    public const double FloorCjk = 2.4;
    public const double FloorLatin = 6.0;

    /// <summary>The tail of the first attempt compared against a retry.</summary>
    public const int TailChars = 12;
    public const double TailMatch = 0.6;

    /// <summary>
    /// Characters per second that language manages.
    /// </summary>
    public static double Floor(string text)
    {
        var len = 0;
        var cjk = 0;
        foreach (var ch in text)
        {
            if (!char.IsLetterOrDigit(ch)) continue;
            len++;
            if (Cjk.IsHan(ch) || Cjk.IsKana(ch) || ch is >= '\uAC00' and <= '\uD7A3') cjk++;
        }
        return cjk * 2 < len ? FloorLatin : FloorCjk;
    }

    /// <summary>Characters per second of speech the VAD found in the group.</summary>
    public static double Density(string text, double speechSeconds) =>
        speechSeconds <= 0 ? double.PositiveInfinity : text.Count(char.IsLetterOrDigit) / speechSeconds;

    public static bool LooksTruncated(string text, SpeechGroup group) =>
        group.Duration > MinGroupSeconds && Py.Strip(text).Length > 0 && Density(text, group.SpeechSeconds) < Floor(text);

    /// <summary>
    /// The stretches of speech on either side of a restart pause: the gap between consecutive
    /// segments inside a group, where the silence is long enough that no reading spans it.
    /// </summary>
    public static IReadOnlyList<TimeRange> Pieces(SpeechGroup group)
    {
        var pieces = new List<TimeRange>();
        foreach (var seg in group.Speech)
        {
            if (pieces.Count > 0 && seg.Start - pieces[^1].End < MinPauseSeconds)
                pieces[^1] = pieces[^1] with { End = Math.Max(pieces[^1].End, seg.End) };
            else
                pieces.Add(seg);
        }
        return pieces.Select(p => new TimeRange(
            Math.Max(group.Start, p.Start - PiecePadSeconds),
            Math.Min(group.End, p.End + PiecePadSeconds))).ToList();
    }

    /// <summary>
    /// True when a re-transcription means the first attempt stopped where the model wandered
    /// rather than where the talker stopped. Density alone is not that evidence: it cannot tell
    /// an understatement from a sentence genuinely finished, and a second attempt that also
    /// wanders produces two truncated transcripts. What separates them is whether the second
    /// attempt reads the audio the first read last.
    /// </summary>
    public static bool RetryIsBetter(string whole, string retry, SpeechGroup group)
    {
        whole = Py.Strip(whole);
        retry = Py.Strip(retry);
        if (retry.Length <= whole.Length || Density(retry, group.SpeechSeconds) < Floor(retry)) return false;

        var tail = whole.Length <= TailChars ? whole : whole[^TailChars..];
        if (tail.Length == 0) return false;

        var blocks = new SequenceMatcher(tail, retry).GetMatchingBlocks();
        var best = blocks.Count == 0 ? 0 : blocks.Max(b => b.Size);
        return best >= TailMatch * tail.Length;
    }
}
