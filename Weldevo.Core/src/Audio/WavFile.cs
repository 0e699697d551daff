/*
 * Reads a RIFF/WAVE byte array into its format fields plus a memory view over the data chunk,
 * accepting only 16-bit samples. Slice and Pcm turn seconds into a frame-aligned span through
 * SliceFrames, which LiveAudio shares. Slice wraps that span in a new file with the same format,
 * and Pcm returns the bare bytes. Build and WriteHeader produce the 44-byte canonical header that
 * WavWriter also uses. The file then needs no parsing to be read back.
 */
namespace Weldevo.Core.Audio;

using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

/// <summary>
/// A parsed RIFF/WAVE file, kept in its own format so a span can be cut out of it.
/// </summary>
public sealed class WavFile : IPcmSource
{
    public const int PipelineSampleRate = 16000;

    public int Channels { get; }

    public int SampleRate { get; }

    public int BitsPerSample { get; }

    public ReadOnlyMemory<byte> Data { get; }

    /// <summary>
    /// Bytes per frame: 16-bit stereo gives 4.
    /// </summary>
    public int BlockAlign => Channels * (BitsPerSample / 8);

    /// <summary>
    /// Integer division drops a trailing partial frame.
    /// </summary>
    public long FrameCount => Data.Length / BlockAlign;

    public double DurationSeconds => FrameCount / (double)SampleRate;

    private WavFile(int channels, int sampleRate, int bitsPerSample, ReadOnlyMemory<byte> data)
    {
        Channels = channels;
        SampleRate = sampleRate;
        BitsPerSample = bitsPerSample;
        Data = data;
    }

    public static WavFile Read(string path) => Parse(File.ReadAllBytes(path));

    public static WavFile Parse(byte[] bytes)
    {
        if (bytes.Length < 12
            || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF"
            || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
        {
            throw new InvalidDataException("not a RIFF/WAVE file");
        }

        var offset = 12;
        int? channels = null, sampleRate = null, bits = null;
        ReadOnlyMemory<byte>? data = null;

        // Walks the chunks after the 12-byte RIFF header; each has a 4-byte id and a 4-byte
        // little-endian size. Parsing stops at the data chunk, so a fmt chunk placed after it is
        // never seen and the file is rejected.
        while (offset + 8 <= bytes.Length)
        {
            var id = Encoding.ASCII.GetString(bytes, offset, 4);
            var size = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + 4));
            var start = offset + 8;
            var available = bytes.Length - start;

            if (id == "fmt ")
            {
                var f = bytes.AsSpan(start);
                var tag = BinaryPrimitives.ReadUInt16LittleEndian(f);
                // Tag 1 is plain PCM and 0xFFFE is the extensible format. Both keep channels, rate
                // and bit depth at the offsets read below.
                if (tag != 1 && tag != 0xFFFE)
                {
                    throw new InvalidDataException($"unsupported WAV format tag {tag}");
                }

                channels = BinaryPrimitives.ReadUInt16LittleEndian(f[2..]);
                sampleRate = (int)BinaryPrimitives.ReadUInt32LittleEndian(f[4..]);
                bits = BinaryPrimitives.ReadUInt16LittleEndian(f[14..]);
            }
            else if (id == "data")
            {
                // A size of 0, or one past the end of the file, means the rest of the file is the
                // data. A WavWriter file read before it is disposed still has 0 in this field.
                var length = size == 0 || size > available ? available : (int)size;
                data = bytes.AsMemory(start, length);
                break;
            }

            // Chunks are padded to even lengths, so an odd size skips one more byte: a 5-byte
            // chunk advances 6. Clamping to what remains ends the loop when a size overruns the
            // file.
            offset = start + (int)Math.Min((long)size + (size & 1), available);
        }

        if (channels is null || sampleRate is null || bits is null || data is null)
        {
            throw new InvalidDataException("WAV file without fmt or data chunk");
        }

        if (bits != 16)
        {
            throw new InvalidDataException($"only 16-bit PCM is supported, got {bits}-bit");
        }

        return new WavFile(channels.Value, sampleRate.Value, bits.Value, data.Value);
    }

    /// <summary>Segment delimited by frame alignment so it can be played without clipping mid-sample.</summary>
    public byte[] Slice(double start, double end) => Build(Channels, SampleRate, BitsPerSample, PcmSpan(start, end));

    /// <summary>
    /// Returns raw bytes without a header, copied out of the data.
    /// </summary>
    public byte[] Pcm(double start, double end) => PcmSpan(start, end).ToArray();

    private ReadOnlySpan<byte> PcmSpan(double start, double end)
    {
        var (position, length) = SliceFrames(start, end, SampleRate, FrameCount);
        // Frame counts are scaled by BlockAlign so a cut never splits a sample or a channel group.
        return Data.Span.Slice((int)(position * BlockAlign), (int)(length * BlockAlign));
    }

    /// <summary>
    /// Frame position and length of a span: a start outside the audio throws, the length is clamped to what there is.
    /// </summary>
    internal static (long Position, long Length) SliceFrames(double start, double end, int sampleRate, long frameCount)
    {
        // Truncates toward zero, so a start slightly below 0 still maps to frame 0. A start equal
        // to the length is allowed and yields an empty span. Example: at 16000 Hz with 32000
        // frames, start 1.5 and end 3.0 give position 24000 and length min(24000, 8000) = 8000. An
        // end before start gives length 0.
        long position = (long)(start * sampleRate);
        if (position < 0 || position > frameCount)
        {
            throw new ArgumentOutOfRangeException(nameof(start), "position not in range");
        }

        return (position, Math.Min(Math.Max(0L, (long)((end - start) * sampleRate)), frameCount - position));
    }

    public static byte[] BuildPipeline(ReadOnlySpan<byte> pcm) => Build(1, PipelineSampleRate, 16, pcm);

    /// <summary>
    /// The samples as floats in -1..1; mono audio only.
    /// </summary>
    public float[] ToMonoFloat()
    {
        if (Channels != 1)
        {
            throw new InvalidDataException($"expected mono audio, got {Channels} channels");
        }

        var span = Data.Span;
        var samples = new float[span.Length / 2];
        for (var i = 0; i < samples.Length; i++)
        {
            // Dividing by 32768 maps -32768 to exactly -1 and 32767 to just under 1; Parse has
            // already ensured 16-bit samples.
            samples[i] = BinaryPrimitives.ReadInt16LittleEndian(span[(2 * i)..]) / 32768f;
        }

        return samples;
    }

    /// <summary>A WAV file around the given PCM, padded to an even data length.</summary>
    public static byte[] Build(int channels, int sampleRate, int bitsPerSample, ReadOnlySpan<byte> pcm)
    {
        // A 3-byte payload gives a 48-byte array: 44 header bytes, 3 data bytes and 1 zero pad.
        // The header records the unpadded length.
        var bytes = new byte[44 + pcm.Length + (pcm.Length & 1)];
        WriteHeader(bytes, channels, sampleRate, bitsPerSample, pcm.Length);
        pcm.CopyTo(bytes.AsSpan(44));
        return bytes;
    }

    /// <summary>
    /// Writes the canonical header into the first 44 bytes of h, which must be at least that long.
    /// The RIFF size is 36 plus the data length and excludes any pad byte.
    /// </summary>
    internal static void WriteHeader(Span<byte> h, int channels, int sampleRate, int bitsPerSample, long dataLength)
    {
        int blockAlign = channels * (bitsPerSample / 8);

        Encoding.ASCII.GetBytes("RIFF".AsSpan(), h);
        BinaryPrimitives.WriteUInt32LittleEndian(h[4..], (uint)(36 + dataLength));
        Encoding.ASCII.GetBytes("WAVEfmt ".AsSpan(), h[8..]);
        BinaryPrimitives.WriteUInt32LittleEndian(h[16..], 16);
        BinaryPrimitives.WriteUInt16LittleEndian(h[20..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(h[22..], (ushort)channels);
        BinaryPrimitives.WriteUInt32LittleEndian(h[24..], (uint)sampleRate);
        // Byte rate: 16000 Hz mono 16-bit gives 32000.
        BinaryPrimitives.WriteUInt32LittleEndian(h[28..], (uint)(sampleRate * blockAlign));
        BinaryPrimitives.WriteUInt16LittleEndian(h[32..], (ushort)blockAlign);
        BinaryPrimitives.WriteUInt16LittleEndian(h[34..], (ushort)bitsPerSample);
        Encoding.ASCII.GetBytes("data".AsSpan(), h[36..]);
        BinaryPrimitives.WriteUInt32LittleEndian(h[40..], (uint)dataLength);
    }
}
