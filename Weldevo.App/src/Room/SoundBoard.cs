/*
 * The room's sounds. Load decodes a WAV once into mono samples at the board's rate; Play mixes a
 * fresh copy of it into one shared output, placed left or right by pan and scaled by volume, so
 * sounds overlap rather than cut each other off. The output opens at the first Play; where no
 * output device can be opened the room stays silent.
 */
using System.IO;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Weldevo.App.Room;

internal sealed class SoundBoard : IDisposable
{
    private const int Rate = 44100;

    private readonly Dictionary<string, float[]> _clips = [];
    private readonly MixingSampleProvider _mixer =
        new(WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2)) { ReadFully = true };
    private WasapiOut? _output;
    private bool _failed, _disposed;

    /// <summary>Decodes <paramref name="wav"/> and keeps it under <paramref name="name"/>.</summary>
    public void Load(string name, Stream wav)
    {
        using var reader = new WaveFileReader(wav);
        ISampleProvider source = reader.ToSampleProvider();
        if (source.WaveFormat.Channels == 2) source = new StereoToMonoSampleProvider(source);
        if (source.WaveFormat.SampleRate != Rate) source = new WdlResamplingSampleProvider(source, Rate);
        var samples = new List<float>();
        var buffer = new float[Rate];
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            samples.AddRange(buffer.AsSpan(0, read));
        _clips[name] = [.. samples];
    }

    /// <summary>Plays a loaded sound; <paramref name="pan"/> runs from -1 (left) to 1 (right).</summary>
    public void Play(string name, float pan, float volume)
    {
        if (_disposed || !_clips.TryGetValue(name, out var samples) || !Open()) return;
        var panned = new PanningSampleProvider(new Clip(samples)) { Pan = Math.Clamp(pan, -1, 1) };
        _mixer.AddMixerInput(new VolumeSampleProvider(panned) { Volume = volume });
    }

    public void Dispose()
    {
        _disposed = true;
        _output?.Dispose();
        _output = null;
    }

    private bool Open()
    {
        if (_output is not null) return true;
        if (_failed) return false;
        try
        {
            _output = new WasapiOut(AudioClientShareMode.Shared, 60);
            _output.Init(_mixer);
            _output.Play();
            return true;
        }
        catch (COMException)
        {
            _output?.Dispose();
            _output = null;
            _failed = true;
            return false;
        }
    }

    /// <summary>One playing copy of a sound, read once from start to end.</summary>
    private sealed class Clip(float[] samples) : ISampleProvider
    {
        private int _at;

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 1);

        public int Read(float[] buffer, int offset, int count)
        {
            var n = Math.Min(count, samples.Length - _at);
            Array.Copy(samples, _at, buffer, offset, n);
            _at += n;
            return n;
        }
    }
}
