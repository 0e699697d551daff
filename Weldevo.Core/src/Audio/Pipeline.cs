/*
 * Reads and writes 16-bit PCM RIFF/WAVE data, parses a changelog text into releases, and models a
 * sleeping cat whose curiosity rises with sounds and drains over time. WavFile parses bytes into
 * format fields plus a memory view of the data chunk, cuts time ranges out as whole frames, and
 * rebuilds files with a fixed 44-byte header. WavWriter streams PCM behind a placeholder header
 * and patches in the real length on dispose. Changelog collects bullets under each heading line.
 * Napper keeps curiosity, grumpiness, wake state and per-toy dullness, and Hear and BackToSleep
 * call Advance first so fading is applied before the state changes.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Weldevo.Core.Audio
{
    /// <summary>
    /// Supplies raw PCM bytes for a time range in seconds; WavFile implements it by copying frames
    /// out of its data chunk.
    /// </summary>
    public interface IPcmSource
    {
        byte[] Pcm(double start, double end);
    }

    public sealed class WavFile : IPcmSource
    {
        /// <summary>
        /// Rate of the mono 16-bit output built by BuildPipeline and WavWriter; Parse neither
        /// resamples nor checks input against it.
        /// </summary>
        public const int PipelineSampleRate = 16000;
        public int Channels { get; }
        public int SampleRate { get; }
        public int BitsPerSample { get; }
        /// <summary>
        /// Bytes per frame, meaning all channels of one sample instant; e.g. stereo 16-bit gives 2
        /// * 2 = 4.
        /// </summary>
        public int BlockAlign => Channels * (BitsPerSample / 8);
        /// <summary>
        /// A memory view over the byte array given to Parse, not a copy, so later changes to that
        /// array show through here.
        /// </summary>
        public ReadOnlyMemory<byte> Data { get; }
        /// <summary>
        /// Integer division drops a trailing partial frame.
        /// </summary>
        public long FrameCount => Data.Length / BlockAlign;
        public double DurationSeconds => (double)FrameCount / SampleRate;

        private WavFile(int channels, int sampleRate, int bitsPerSample, ReadOnlyMemory<byte> data)
        {
            Channels = channels;
            SampleRate = sampleRate;
            BitsPerSample = bitsPerSample;
            Data = data;
        }

        public static WavFile Read(string path) => Parse(File.ReadAllBytes(path));

        /// <summary>
        /// Requires the RIFF and WAVE tags, then walks chunks from offset 12 until it finds data.
        /// The fmt chunk must come before data, because the walk stops at data and throws if any
        /// fmt field is still unset.
        /// </summary>
        public static WavFile Parse(byte[] bytes)
        {
            if (bytes.Length < 12 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
                throw new InvalidDataException("not a RIFF/WAVE file");

            int pos = 12;
            int? channels = null, sampleRate = null, bitsPerSample = null;
            ReadOnlyMemory<byte>? data = null;
            // Needs a full 8-byte chunk header (4-byte id, 4-byte little-endian size); fewer
            // trailing bytes end the walk.
            while (pos + 8 <= bytes.Length)
            {
                string id = Encoding.ASCII.GetString(bytes, pos, 4);
                long size = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(pos + 4));
                int body = pos + 8;
                // Bytes remaining after the chunk header, used to clamp sizes that run past the
                // end of the buffer.
                long left = bytes.Length - body;
                if (id == "fmt ")
                {
                    // Fields are read at fixed offsets from the chunk body: tag at 0, channels at
                    // 2, sample rate at 4, bits per sample at 14.
                    Span<byte> fmt = bytes.AsSpan(body);
                    ushort tag = BinaryPrimitives.ReadUInt16LittleEndian(fmt);
                    // Accepts plain PCM (1) and the extensible tag 0xFFFE; for the extensible form
                    // the subformat is not checked.
                    if (tag != 1 && tag != 0xFFFE)
                        throw new InvalidDataException($"unsupported WAV format tag {tag}");
                    channels = BinaryPrimitives.ReadUInt16LittleEndian(fmt[2..]);
                    sampleRate = (int)BinaryPrimitives.ReadUInt32LittleEndian(fmt[4..]);
                    bitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(fmt[14..]);
                }
                else if (id == "data")
                {
                    // A size of 0, or one past the end of the buffer, is replaced by all remaining
                    // bytes; e.g. size 0xFFFFFFFF with 1000 bytes left gives length 1000.
                    long length = size == 0 || size > left ? left : size;
                    data = bytes.AsMemory(body, (int)length);
                    // Chunks after data are never read.
                    break;
                }
                // Chunk bodies are padded to even length, so an odd size skips one more byte, e.g.
                // size 17 advances 18; clamping the step to what remains keeps pos inside the
                // buffer so the loop ends.
                pos = body + (int)Math.Min(size + (size & 1), left);
            }

            if (channels is null || sampleRate is null || bitsPerSample is null || data is null)
                throw new InvalidDataException("WAV file without fmt or data chunk");
            // Checked after the walk, so a file that is not 16-bit still needs both chunks to
            // reach this message.
            if (bitsPerSample != 16)
                throw new InvalidDataException($"only 16-bit PCM is supported, got {bitsPerSample}-bit");
            return new WavFile(channels.Value, sampleRate.Value, bitsPerSample.Value, data.Value);
        }

        /// <summary>
        /// Returns a complete WAV file holding just the frames in the range, in this file's format.
        /// </summary>
        public byte[] Slice(double start, double end) => Build(Channels, SampleRate, BitsPerSample, PcmSpan(start, end));

        /// <summary>
        /// Copies the same frames as raw PCM with no header.
        /// </summary>
        public byte[] Pcm(double start, double end) => PcmSpan(start, end).ToArray();

        private ReadOnlySpan<byte> PcmSpan(double start, double end)
        {
            var (first, count) = SliceFrames(start, end, SampleRate, FrameCount);
            // Frame indices become byte offsets through BlockAlign, so a cut never splits a frame.
            return Data.Span.Slice((int)(first * BlockAlign), (int)(count * BlockAlign));
        }

        /// <summary>
        /// Start is truncated to a frame index and must lie in [0, frameCount]; the length is
        /// truncated, floored at 0 when end is before start, and clipped to the frames left. E.g.
        /// at 16000 Hz with 32000 frames, start 1.5 and end 3.0 give first 24000 and count
        /// min(24000, 8000) = 8000.
        /// </summary>
        internal static (long start, long length) SliceFrames(double start, double end, int sampleRate, long frameCount)
        {
            long first = (long)(start * sampleRate);
            if (first < 0 || first > frameCount)
                throw new ArgumentOutOfRangeException(nameof(start), "position not in range");
            long count = Math.Max(0, (long)((end - start) * sampleRate));
            return (first, Math.Min(count, frameCount - first));
        }

        /// <summary>
        /// Wraps PCM in a mono 16-bit header at PipelineSampleRate; the bytes are not checked
        /// against that format.
        /// </summary>
        public static byte[] BuildPipeline(ReadOnlySpan<byte> pcm) => Build(1, PipelineSampleRate, 16, pcm);

        /// <summary>
        /// Divides each little-endian 16-bit sample by 32768, so -32768 maps to -1 and 32767 to
        /// just under 1; an odd trailing byte is dropped.
        /// </summary>
        public float[] ToMonoFloat()
        {
            if (Channels != 1)
                throw new InvalidDataException($"expected mono audio, got {Channels} channels");
            ReadOnlySpan<byte> pcm = Data.Span;
            var samples = new float[pcm.Length / 2];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = BinaryPrimitives.ReadInt16LittleEndian(pcm[(2 * i)..]) / 32768f;
            return samples;
        }

        public static byte[] Build(int channels, int sampleRate, int bitsPerSample, ReadOnlySpan<byte> pcm)
        {
            // 44 header bytes, then the data, then one zero pad byte when the data length is odd;
            // the header sizes still count the unpadded length.
            var wav = new byte[44 + pcm.Length + (pcm.Length & 1)];
            WriteHeader(wav, channels, sampleRate, bitsPerSample, pcm.Length);
            pcm.CopyTo(wav.AsSpan(44));
            return wav;
        }

        /// <summary>
        /// Writes the 44-byte PCM header. The RIFF size is 36 + data length (4-byte WAVE tag,
        /// 24-byte fmt chunk, 8-byte data header), and the byte rate is sampleRate * blockAlign,
        /// e.g. 16000 * 2 = 32000 for pipeline audio. The span must hold at least 44 bytes.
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
            BinaryPrimitives.WriteUInt32LittleEndian(h[28..], (uint)(sampleRate * blockAlign));
            BinaryPrimitives.WriteUInt16LittleEndian(h[32..], (ushort)blockAlign);
            BinaryPrimitives.WriteUInt16LittleEndian(h[34..], (ushort)bitsPerSample);
            Encoding.ASCII.GetBytes("data".AsSpan(), h[36..]);
            BinaryPrimitives.WriteUInt32LittleEndian(h[40..], (uint)dataLength);
        }
    }

    /// <summary>
    /// The constructor writes a header with zero lengths, Write appends PCM and counts its bytes,
    /// and Dispose adds the pad byte and rewrites the header with the real length. Until Dispose
    /// runs, the header on disk reports empty data.
    /// </summary>
    public sealed class WavWriter : IDisposable
    {
        private readonly FileStream _stream;
        private long _dataLength;
        private bool _disposed;
        public WavWriter(string path)
        {
            // FileShare.Read lets others read the file while it is written; FileMode.Create
            // truncates an existing file.
            _stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            Span<byte> h = stackalloc byte[44];
            WavFile.WriteHeader(h, 1, WavFile.PipelineSampleRate, 16, 0);
            _stream.Write(h);
        }
        public long DataLength => _dataLength;
        /// <summary>
        /// Written as given; the header assumes mono 16-bit at PipelineSampleRate.
        /// </summary>
        public void Write(ReadOnlySpan<byte> pcm16Mono) { _stream.Write(pcm16Mono); _dataLength += pcm16Mono.Length; }
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Pads odd data to an even chunk length; the pad byte is not counted in the header
            // sizes.
            if ((_dataLength & 1) != 0) _stream.WriteByte(0);
            Span<byte> h = stackalloc byte[44];
            WavFile.WriteHeader(h, 1, WavFile.PipelineSampleRate, 16, _dataLength);
            // Seeking back to 0 overwrites the placeholder header in place before the stream is
            // closed.
            _stream.Position = 0;
            _stream.Write(h);
            _stream.Dispose();
        }
    }
}

namespace Weldevo.Core.Llm
{
    /// <summary>Which http server to start: the recogniser or the language model.</summary>
    public enum ServerRole { Asr, Llm }
}

namespace Weldevo.Core.Text
{
    public enum VerbatimRejectionKind { Empty, AddedText, Reordered, DeletedContent }

    public enum ChineseScript { AsRecognized, Traditional, Taiwan, HongKong }
}

namespace Weldevo.Core.Vad
{
    /// <summary>
    /// SpeechProbabilities scores a whole 16 kHz buffer at once; OpenStream returns a disposable
    /// stream that scores one window per Next call.
    /// </summary>
    public interface ISpeechProbabilityModel
    {
        float[] SpeechProbabilities(ReadOnlySpan<float> samples16k);
        ISpeechProbabilityStream OpenStream();
    }

    public interface ISpeechProbabilityStream : IDisposable
    {
        float Next(ReadOnlySpan<float> window);
    }
}

namespace Weldevo.Core.About
{
    /// <summary>One entry in the changelog: what changed.</summary>
    public sealed record Change(ChangeKind Kind, string Text);

    /// <summary>One release's entry.</summary>
    public sealed record Release(
        string Version,
        string Date,
        string Title,
        IReadOnlyList<Change> Changes);

    /// <summary>The marks that start each bullet, and what they mean.</summary>
    public enum ChangeKind { New, Improved, Fixed }

    /// <summary>Reads the changelog, releases in the order written.</summary>
    public static class Changelog
    {
        /// <summary>
        /// Splits on newlines and trims each line. A line starting with '##' opens a release as
        /// 'version | date | title', with missing fields empty; later lines starting with '+', '*'
        /// or '!' become New, Improved or Fixed changes. Lines before the first heading, other
        /// lines and lines shorter than two characters are ignored. E.g. '## 1.2 | x | Faster' then
        /// '* Quicker start' gives one release with one Improved change.
        /// </summary>
        public static IReadOnlyList<Release> Parse(string text)
        {
            var releases = new List<Release>();
            string? version = null;
            string? date = null;
            string? title = null;
            var changes = new List<Change>();

            // Adds the pending release if a heading was seen, then clears the list; each release
            // gets its own array copy, so clearing leaves added releases intact.
            void Flush()
            {
                if (version is not null)
                    releases.Add(new Release(version, date ?? "", title ?? "", changes.ToArray()));
                changes.Clear();
            }

            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("##", StringComparison.Ordinal))
                {
                    Flush();
                    // A limit of 3 keeps any further '|' inside the title.
                    var parts = line[2..].Split('|', 3);
                    version = parts[0].Trim();
                    date = parts.Length > 1 ? parts[1].Trim() : "";
                    title = parts.Length > 2 ? parts[2].Trim() : "";
                }
                else if (line.Length >= 2 && version is not null)
                {
                    ChangeKind? kind = line[0] switch
                    {
                        '*' => ChangeKind.Improved,
                        '!' => ChangeKind.Fixed,
                        '+' => ChangeKind.New,
                        _ => null,
                    };
                    if (kind is { } k)
                        changes.Add(new Change(k, line[1..].Trim()));
                }
            }
            // The last release has no later heading to close it, so it is added here.
            Flush();
            return releases;
        }
    }

    /// <summary>What the napper does when it hears something.</summary>
    public readonly record struct Reaction(Heard Kind, double Gain);

    /// <summary>
    /// Ears means curiosity rose without waking; Muffled means covered ears blocked the sound;
    /// Ignored means the cat was already awake.
    /// </summary>
    public enum Heard { Ignored, Ears, Wakes, Muffled }

    /// <summary>
    /// Each heard toy adds its appeal scaled by loudness and reduced by how dull the toy has
    /// become, and curiosity at or above WakeAt wakes the cat. Once awake it ignores sounds until
    /// BackToSleep raises grumpiness, which lifts the threshold to GrumpyWake and, from
    /// CoversEarsAt on, muffles every sound until enough quiet passes. Times are caller-supplied
    /// seconds; Advance ignores times that go backwards.
    /// </summary>
    public sealed class Napper
    {
        /// <summary>The curiosity it takes to wake a cat that has not been woken before.</summary>
        public const double FirstWake = 1;
        /// <summary>The curiosity it takes to wake a cat that has been sent back to sleep.</summary>
        public const double GrumpyWake = 1.6;
        /// <summary>From this much grumpiness on, a sleeping cat covers its ears.</summary>
        public const int CoversEarsAt = 2;
        /// <summary>Curiosity holds for <c>FadeAfter</c> seconds after a sound, then drains at <c>FadePerSecond</c>.</summary>
        public const double FadeAfter = 2, FadePerSecond = 0.08;
        /// <summary>A toy's dullness starts to fade <c>DullRestAfter</c> seconds after its last use, halving every <c>DullHalfLife</c> seconds.</summary>
        public const double DullRestAfter = 4, DullHalfLife = 15;
        /// <summary>Each stretch this long without a sound takes one grumpiness away.</summary>
        public const double CalmAfter = 60;

        /// <summary>
        /// Per toy, the dullness stored at its last use and the time of that use; decay is computed
        /// when read, in Dullness.
        /// </summary>
        private readonly Dictionary<Toy, (double Dullness, double At)> _used = [];
        /// <summary>
        /// _now is the time of the latest Advance, _lastSound starts the curiosity fade, and
        /// _calmFrom starts the current calm stretch; all begin at 0.
        /// </summary>
        private double _now, _lastSound, _calmFrom;

        public double Curiosity { get; private set; }
        public int Grumpiness { get; private set; }
        public bool Awake { get; private set; }
        /// <summary>
        /// Only while asleep; an awake cat ignores sounds instead.
        /// </summary>
        public bool CoveringEars => !Awake && Grumpiness >= CoversEarsAt;
        public double WakeAt => Grumpiness == 0 ? FirstWake : GrumpyWake;

        /// <summary>How much curiosity a toy adds at full loudness, before dullness.</summary>
        public static double Appeal(Toy toy) => toy switch
        {
            Toy.Can or Toy.Bird => 0.55,
            Toy.Mouse or Toy.Bag or Toy.Bell => 0.34,
            Toy.Wand or Toy.Glass or Toy.Door => 0.2,
            _ => 0.12,
        };

        /// <summary>How far each use dulls a toy; voice barely dulls.</summary>
        private static double DullStep(Toy toy) => toy == Toy.Voice ? 0.04 : 0.5;

        /// <summary>A sound. <paramref name="loudness"/> is from 0 to 1.</summary>
        public Reaction Hear(Toy toy, double now, double loudness = 1)
        {
            Advance(now);
            _lastSound = now;
            _calmFrom = now;
            // Sounds while awake or with ears covered have already reset the fade and calm clocks
            // above, so noise keeps grumpiness from calming, but they add nothing and do not dull
            // toys.
            if (Awake) return new Reaction(Heard.Ignored, 0);
            if (CoveringEars) return new Reaction(Heard.Muffled, 0);

            double dull = Dullness(toy, now);
            // E.g. a fresh Can at loudness 1 gains 0.55 * 1 * 1 = 0.55; heard again at once its
            // dullness is 0.5, so the second gain is 0.275 and curiosity reaches 0.825, still
            // short of FirstWake.
            double gain = Appeal(toy) * (1 - dull) * Math.Clamp(loudness, 0, 1);
            // Dullness grows from its decayed value, capped at 1, and the use time resets, so a
            // toy at full dullness adds nothing.
            _used[toy] = (Math.Min(1, dull + DullStep(toy)), now);

            Curiosity += gain;
            // The 1e-9 tolerance lets a sum that rounding leaves just below the threshold still
            // wake.
            if (Curiosity >= WakeAt - 1e-9)
            {
                Awake = true;
                // Curiosity resets on waking, so the next wake starts from zero.
                Curiosity = 0;
                return new Reaction(Heard.Wakes, gain);
            }
            return new Reaction(Heard.Ears, gain);
        }

        /// <summary>How used to a toy it is: the more often it was heard lately, the less it is worth.</summary>
        public double Dullness(Toy toy, double now)
        {
            if (!_used.TryGetValue(toy, out var u)) return 0;
            // Decay starts only DullRestAfter seconds after the last use; e.g. dullness 0.5
            // checked 19 s later has rested 15 s, one half-life, giving 0.25.
            double rest = Math.Max(0, now - u.At - DullRestAfter);
            return u.Dullness * Math.Pow(0.5, rest / DullHalfLife);
        }

        /// <summary>Back to sleep, a little grumpier.</summary>
        public void BackToSleep(double now)
        {
            Advance(now);
            Awake = false;
            // Grumpiness has no upper bound; each level needs its own CalmAfter stretch of quiet
            // to undo.
            Grumpiness++;
            _lastSound = now;
            _calmFrom = now;
        }

        /// <summary>Time passing. Curiosity drains while nothing new is heard, and grumpiness calms.</summary>
        public void Advance(double now)
        {
            // Times at or before the last one are ignored, so curiosity never grows back and
            // calming is never undone.
            if (now - _now <= 0) return;
            // Fading counts only time beyond FadeAfter seconds since the last sound: drained is
            // what was already charged up to _now, wanted is the total up to now. E.g. last sound
            // at 10, _now 11, now 15: drained 0, wanted 3, so curiosity drops by 0.24.
            double drained = Math.Max(0, _now - _lastSound - FadeAfter);
            double wanted = Math.Max(0, now - _lastSound - FadeAfter);
            Curiosity = Math.Max(0, Curiosity - FadePerSecond * (wanted - drained));
            _now = now;
            // One grumpiness per full CalmAfter stretch since _calmFrom, only while asleep; moving
            // _calmFrom forward by whole stretches keeps the leftover, e.g. 150 s of quiet at
            // grumpiness 3 drops two levels and leaves 30 s toward the next.
            while (!Awake && Grumpiness > 0 && now - _calmFrom >= CalmAfter)
            {
                Grumpiness--;
                _calmFrom += CalmAfter;
            }
        }
    }

    /// <summary>The toys the cat can hear.</summary>
    public enum Toy { Can, Bird, Mouse, Bag, Bell, Wand, Glass, Door, Voice }
}
