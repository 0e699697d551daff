/*
 * Collects 16 kHz mono 16-bit samples as they arrive and lets other threads read them at the same
 * time. Every member reads or writes the shared _samples array and _count under _lock. A reader
 * therefore never sees a half-grown array or a count that runs past the copied samples. Readers
 * can take the latest loudness, a float window for streaming, or a PCM byte slice cut by
 * WavFile.SliceFrames.
 */
namespace Weldevo.Core.Audio;

using System;

/// <summary>
/// Audio still coming in while it is read; <see cref="Count"/> covers what has arrived so far.
/// </summary>
public sealed class LiveAudio : IPcmSource
{
    private readonly object _lock = new();
    /// <summary>
    /// Starts with room for 30 seconds at 16 kHz.
    /// </summary>
    private short[] _samples = new short[16000 * 30];
    private long _count;

    public long Count
    {
        get
        {
            lock (_lock)
            {
                return _count;
            }
        }
    }

    public double DurationSeconds => Count / (double)WavFile.PipelineSampleRate;

    /// <summary>
    /// How loud the most recent ~100ms has been, 0..1 on a decibel scale.
    /// </summary>
    public double RecentLevel()
    {
        const int window = WavFile.PipelineSampleRate / 10;   // 100ms
        const double floorDb = -50;                           // anything quieter reads as 0
        const double ceilDb = 0;

        double sum = 0;
        int n;
        lock (_lock)
        {
            n = (int)Math.Min(window, _count);
            for (var i = _count - n; i < _count; i++)
            {
                var v = _samples[i] / 32768.0;
                sum += v * v;
            }
        }

        if (n == 0 || sum <= 0)
        {
            return 0;
        }

        // Computes mean-square power in decibels relative to full scale and maps -50..0 dB
        // linearly onto 0..1. Example: a mean square of 0.001 is -30 dB and reads 0.4; a
        // full-scale signal reads 1.
        var db = 10 * Math.Log10(sum / n);
        return Math.Clamp((db - floorDb) / (ceilDb - floorDb), 0, 1);
    }

    /// <summary>
    /// Adds samples as they come in; the buffer grows as needed.
    /// </summary>
    public void Append(ReadOnlySpan<short> samples)
    {
        lock (_lock)
        {
            if (_count + samples.Length > _samples.Length)
            {
                // Grows to at least double the capacity, or to exactly what is needed if one
                // append exceeds that. Example: 480000 slots holding 479000 samples plus 3200 new
                // ones become 960000.
                Array.Resize(ref _samples, (int)Math.Max(_samples.Length * 2L, _count + samples.Length));
            }

            samples.CopyTo(_samples.AsSpan((int)_count));
            _count += samples.Length;
        }
    }

    /// <summary>Little-endian 16-bit mono PCM at the pipeline rate.</summary>
    public void AppendPcm(ReadOnlySpan<byte> pcm16)
    {
        // An odd trailing byte is ignored.
        var samples = new short[pcm16.Length / 2];
        for (var i = 0; i < samples.Length; i++)
        {
            // Takes the low byte first; the cast to short restores the sign carried by the high
            // byte.
            samples[i] = (short)(pcm16[2 * i] | (pcm16[2 * i + 1] << 8));
        }

        Append(samples);
    }

    /// <summary>Copies what has arrived from <paramref name="start"/> on, normalized to -1..1, and returns how many samples that was.</summary>
    public int CopyFloat(long start, Span<float> destination)
    {
        lock (_lock)
        {
            // Returns 0 once start reaches the end of what has arrived, and never more than the
            // destination holds. Advancing start by the result walks the recording without
            // overlap.
            var staged = (int)Math.Clamp(_count - start, 0, destination.Length);
            for (var i = 0; i < staged; i++)
            {
                destination[i] = _samples[start + i] / 32768f;
            }

            return staged;
        }
    }

    public byte[] Pcm(double start, double end)
    {
        lock (_lock)
        {
            // Converts seconds with the pipeline rate, using the current count as the frame limit.
            // This runs under the lock, so Append cannot resize the array midway.
            var (position, length) = WavFile.SliceFrames(start, end, WavFile.PipelineSampleRate, _count);
            var pcm = new byte[length * 2];
            for (var i = 0L; i < length; i++)
            {
                var sample = _samples[position + i];
                pcm[2 * i] = (byte)sample;
                pcm[2 * i + 1] = (byte)(sample >> 8);
            }

            return pcm;
        }
    }
}
