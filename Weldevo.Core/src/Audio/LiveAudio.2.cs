namespace Weldevo.Core.Audio;

/// <summary>
/// What is in the mic so far: one growable Int16 buffer, one lock guards
/// everything.
/// </summary>
public sealed class LiveAudio : IPcmSource
{
    private readonly object _lock = new();
    private short[] _samples = new short[16000 * 30];
    private long _count;

    // samples appended so far.
    public long Count { get { lock (_lock) return _count; } }
    public double DurationSeconds => Count / 16000d;

    /// <summary>
    /// Signed Int16 at 16 kHz mono.
    /// </summary>
    public void Append(ReadOnlySpan<short> samples)
    {
        lock (_lock)
        {
            if (_count + samples.Length > _samples.Length)
                Array.Resize(ref _samples, (int)Math.Max(_samples.Length * 2L, _count + samples.Length));
            samples.CopyTo(_samples.AsSpan((int)_count));
            _count += samples.Length;
        }
    }

    /// <summary>
    /// Little-endian 16-bit PCM bytes, converted with two byte shifts.
    /// </summary>
    public void AppendPcm(ReadOnlySpan<byte> pcm16)
    {
        var converted = new short[pcm16.Length / 2];
        for (var i = 0; i < converted.Length; i++)
            converted[i] = (short)(pcm16[2 * i] | pcm16[2 * i + 1] << 8);
        Append(converted);
    }

    /// <summary>
    /// Samples from start on as floats, into a caller-owned buffer; returns
    /// how many were copied.
    /// </summary>
    public int CopyFloat(long start, Span<float> destination)
    {
        lock (_lock)
        {
            var n = (int)Math.Clamp(_count - start, 0, destination.Length);
            for (var i = 0; i < n; i++) destination[i] = _samples[start + i] / 32768f;
            return n;
        }
    }

    /// <summary>
    /// The range in seconds as raw 16-bit little-endian PCM (indices clamped).
    /// </summary>
    public byte[] Pcm(double start, double end)
    {
        lock (_lock)
        {
            var (first, count) = WavFile.SliceFrames(start, end, 16000, _count);
            var pcm = new byte[count * 2];
            for (long i = 0; i < count; i++) { var s = _samples[first + i]; pcm[2 * i] = (byte)s; pcm[2 * i + 1] = (byte)(s >> 8); }
            return pcm;
        }
    }
}
