using System.Numerics;

namespace Weldevo.Core.Vad;

/// <summary>
/// Speech-segment derivation. Turns per-window speech probabilities into
/// final timestamps with only pad/merge refinement afterwards.
/// </summary>
public static class SpeechSegmenter
{
    public const int SampleRate = 16000;
    public const int Window = 512;
    public const int MinSpeechMs = 250;
    public const int MinSilenceMs = 100;
    public const int SpeechPadMs = 30;

    public static List<TimeRange> FromProbabilities(
        IReadOnlyList<float> probs, long nSamples, double threshold)
        => FromProbabilities(probs, nSamples, threshold, out _);

    public static List<TimeRange> FromProbabilities(
        IReadOnlyList<float> probs, long nSamples, double threshold, out double? openStart)
    {
        double minSpeechSamples = SampleRate * MinSpeechMs / 1000.0;
        double minSilenceSamples = SampleRate * MinSilenceMs / 1000.0;
        double padSamples = SampleRate * SpeechPadMs / 1000.0;
        double negThreshold = Math.Max(threshold - 0.15, 0.01);

        bool triggered = false;
        var rawSpeeches = new List<Speech>();
        Speech? current = null;
        long tempEnd = 0;

        for (int i = 0; i < probs.Count; i++)
        {
            double p = probs[i];
            long cursor = Window * (long)i;

            if (p >= threshold && tempEnd != 0)
                tempEnd = 0;

            if (p >= threshold && !triggered)
            {
                triggered = true;
                current = new Speech { Start = cursor };
                continue;
            }

            if (p < negThreshold && triggered)
            {
                if (tempEnd == 0)
                    tempEnd = cursor;

                if (cursor - tempEnd < minSilenceSamples)
                    continue;

                current!.End = tempEnd;
                if (current.End - current.Start > minSpeechSamples)
                    rawSpeeches.Add(current);

                current = null;
                tempEnd = 0;
                triggered = false;
            }
        }

        openStart = current is null ? null : current.Start / (double)SampleRate;

        if (current is not null && nSamples - current.Start > minSpeechSamples)
        {
            current.End = nSamples;
            rawSpeeches.Add(current);
        }

        for (int i = 0; i < rawSpeeches.Count; i++)
        {
            var s = rawSpeeches[i];
            if (i == 0)
                s.Start = (long)Math.Max(0, s.Start - padSamples);

            if (i != rawSpeeches.Count - 1)
            {
                long gap = rawSpeeches[i + 1].Start - s.End;
                if (gap < 2 * padSamples)
                {
                    long half = (long)Math.Floor(gap / 2.0);
                    s.End += half;
                    rawSpeeches[i + 1].Start = Math.Max(0, rawSpeeches[i + 1].Start - half);
                }
                else
                {
                    s.End = (long)Math.Min(nSamples, s.End + padSamples);
                    rawSpeeches[i + 1].Start = (long)Math.Max(0, rawSpeeches[i + 1].Start - padSamples);
                }
            }
            else
            {
                s.End = (long)Math.Min(nSamples, s.End + padSamples);
            }
        }

        return rawSpeeches
            .Select(s => new TimeRange(Round2(s.Start / (double)SampleRate), Round2(s.End / (double)SampleRate)))
            .ToList();
    }

    private sealed class Speech
    {
        public long Start;
        public long End;
    }

    // Rounds to two decimals at full precision using the value's binary significand:
    // an exact integer half-test decides ties, which round away from zero, without
    // any decimal string round-trip.
    private const long Round2Factor = 100;

    public static double Round2(double x)
    {
        if (x == 0 || double.IsNaN(x) || double.IsInfinity(x))
            return x;

        bool neg = x < 0;
        long bits = BitConverter.DoubleToInt64Bits(Math.Abs(x));
        int rawExp = (int)((bits >> 52) & 0x7FF);
        long frac = bits & 0x000FFFFFFFFFFFFFL;
        int exp;
        if (rawExp == 0)
        {
            exp = 1 - 1023;
        }
        else
        {
            frac |= 1L << 52;
            exp = rawExp - 1023;
        }
        int shift = exp - 52;

        BigInteger num = new BigInteger(frac) * Round2Factor;
        BigInteger den = BigInteger.One;
        if (shift >= 0)
            num <<= shift;
        else
            den <<= -shift;

        BigInteger q = BigInteger.DivRem(num, den, out var rem);
        int cmp = (rem * 2).CompareTo(den);
        if (cmp >= 0)
            q += 1;

        double result = (double)q / Round2Factor;
        return neg ? -result : result;
    }
}
