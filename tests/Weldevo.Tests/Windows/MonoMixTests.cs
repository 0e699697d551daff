/*
 * Checks that the recorder's private MonoMixer turns interleaved stereo into mono by averaging
 * each frame while keeping the sample rate, fed by a one-shot sample source.
 */
using System.Reflection;
using NAudio.Wave;
using Weldevo.Windows;
using Xunit;

namespace Weldevo.Tests.Windows;

public class MonoMixTests
{
    /// <summary>Hands out fixed interleaved samples, once.</summary>
    sealed class Samples(WaveFormat format, float[] data) : ISampleProvider
    {
        /// <summary>
        /// Read position in data; once it reaches the end, Read returns 0.
        /// </summary>
        int _at;
        public WaveFormat WaveFormat => format;
        public int Read(float[] buffer, int offset, int count)
        {
            int n = Math.Min(count, data.Length - _at);
            Array.Copy(data, _at, buffer, offset, n);
            _at += n;
            return n;
        }
    }

    [Fact]
    public void StereoFramesAverageToOneChannel()
    {
        // The recorder's mixer is private to it; it is reached as the recorder builds it.
        var mixerType = typeof(WasapiRecorder).GetNestedType("MonoMixer", BindingFlags.NonPublic)!;
        var source = new Samples(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2), [0.8f, 0.2f, -1f, 1f, 1f, 1f]);
        var mixer = (ISampleProvider)Activator.CreateInstance(mixerType, source)!;
        var mono = new float[8];

        // Eight slots are asked for, but the six stereo samples make three frames:
        // (0.8+0.2)/2=0.5, (-1+1)/2=0, (1+1)/2=1.
        int frames = mixer.Read(mono, 0, 8);

        Assert.Equal(1, mixer.WaveFormat.Channels);
        Assert.Equal(48000, mixer.WaveFormat.SampleRate);
        Assert.Equal(3, frames);
        Assert.Equal([0.5f, 0f, 1f], mono[..3]);
    }
}
