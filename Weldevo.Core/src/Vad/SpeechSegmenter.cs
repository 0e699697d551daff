using System.Numerics;
namespace Weldevo.Core.Vad;

/// <summary>Silero temporal defaults as integer samples @16kHz (512 = Silero's fixed window).</summary>
public static class SpeechSegmenter
{
    public const int SampleRate = 16000;
    public const int Window = 512;
    public const int MinSpeechMs = 250;
    public const int MinSilenceMs = 100;
    public const int SpeechPadMs = 30;

    public static List<TimeRange> FromProbabilities(IReadOnlyList<float> probs, long nSamples, double threshold) =>
        FromProbabilities(probs, nSamples, threshold, out _);

    public static List<TimeRange> FromProbabilities(
        IReadOnlyList<float> probs, long nSamples, double threshold, out double? openStart, double? splitAfterSeconds = null)
    {
        var minS = 4000.0;
        var minSi = 1600.0;
        var speechPad = 480.0;
        double neg = Math.Max(threshold - 0.15, 0.01);
        bool triggered = false;
        var speeches = new List<Speech>();
        Speech? cur = null;
        long? silSc = null;

        for (int i = 0; i < probs.Count; i++)
        {
            double p = probs[i];
            long curSc = (long)Window * i;
            if (p >= threshold && silSc is not null)
            {
                if (splitAfterSeconds is double maxW && cur is not null &&
                    (silSc.Value - cur.Start) >= maxW * SampleRate)
                {
                    cur.End = silSc.Value;
                    speeches.Add(cur);
                    cur = new Speech { Start = silSc.Value + 3L * Window };
                }
                silSc = null;
            }
            if (p >= threshold && !triggered)
            {
                triggered = true;
                cur = new Speech { Start = curSc };
            }
            else if (p < neg && triggered)
            {
                silSc ??= curSc;
                var silDur = curSc - silSc.Value;
                if (silDur < minSi) continue;
                cur!.End = silSc.Value;
                if (cur.End - cur.Start > minS)
                    speeches.Add(cur);
                cur = null;
                silSc = null;
                triggered = false;
            }
        }

        openStart = cur is not null ? cur.Start / (double)SampleRate : null;
        if (cur is not null && (nSamples - cur.Start) > minS)
        {
            cur.End = nSamples;
            speeches.Add(cur);
        }

        for (int i = 0; i < speeches.Count; i++)
        {
            var s = speeches[i];
            if (i == 0) s.Start = (long)Math.Max(0, s.Start - speechPad);
            if (i != speeches.Count - 1)
            {
                var gap = speeches[i + 1].Start - s.End;
                if (gap < 2 * speechPad)
                {
                    var half = (long)Math.Floor(gap / 2.0);
                    s.End += half;
                    speeches[i + 1].Start = Math.Max(0, speeches[i + 1].Start - half);
                }
                else
                {
                    s.End = Math.Min(nSamples, s.End + (long)speechPad);
                    speeches[i + 1].Start = Math.Max(0, speeches[i + 1].Start - (long)speechPad);
                }
            }
            else
                s.End = Math.Min(nSamples, s.End + (long)speechPad);
        }

        return [.. speeches.Select(s =>
            new TimeRange(Round2(s.Start / (double)SampleRate), Round2(s.End / (double)SampleRate)))];
    }

    public static double Round2(double x)
    {
        if (x == 0 || double.IsNaN(x) || double.IsInfinity(x)) return x;
        bool neg = x < 0;
        ulong u = BitConverter.DoubleToUInt64Bits(Math.Abs(x));
        var expBits = (int)((u >> 52) & 0x7FF);
        var mant = u & 0xFFFFFFFFFFFFFUL;
        if (expBits == 0) expBits = 1;
        else mant |= 1UL << 52;
        int exp = expBits - 1075;
        var num = new BigInteger(mant) * 100;
        BigInteger den = BigInteger.One;
        if (exp >= 0) num <<= exp;
        else den <<= -exp;

        var q = BigInteger.DivRem(num, den, out var rem);
        int cmp = (rem * 2).CompareTo(den);
        if (cmp > 0 || (cmp == 0 && !q.IsEven)) q += BigInteger.One;
        var r = (double)q / 100.0;
        return neg ? -r : r;
    }

    private sealed class Speech
    {
        public long Start;
        public long End;
    }
}
