/*
 * Listens to one microphone for the level bars of the settings, welcome and version windows. It
 * opens the device the way WasapiRecorder does (the configured id, else the default), turns each
 * captured buffer into float samples and reports the buffer's peak through Level, on the capture
 * thread. ToBar maps a peak onto a 0 to 1 bar in decibels. Nothing is written anywhere.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Weldevo.Core.Pipeline;

namespace Weldevo.Windows;

public sealed class MicrophoneLevelMeter : IDisposable
{
    /// <summary>The bar's floor: a peak at or below -60 dBFS reads as an empty bar.</summary>
    const double FloorDb = -60;

    readonly MMDevice _device;
    readonly WasapiCapture _capture;
    readonly BufferedWaveProvider _buffer;
    readonly ISampleProvider _samples;
    readonly float[] _floats = new float[4096];

    MicrophoneLevelMeter(MMDevice device)
    {
        _device = device;
        _capture = new WasapiCapture(device, useEventSync: true, audioBufferMillisecondsLength: 50);
        _buffer = new BufferedWaveProvider(_capture.WaveFormat) { ReadFully = false, DiscardOnBufferOverflow = true };
        _samples = _buffer.ToSampleProvider();
        _capture.DataAvailable += OnData;
    }

    /// <summary>The peak of each captured buffer, 0 to 1, raised on the capture thread.</summary>
    public event Action<float>? Level;

    /// <summary>Opens <paramref name="deviceId"/> (null for the system default) and starts
    /// listening. Throws <see cref="RecorderException"/> when it can't.</summary>
    public static MicrophoneLevelMeter Start(string? deviceId)
    {
        MMDevice? device = null;
        MicrophoneLevelMeter? meter = null;
        try
        {
            device = WasapiRecorder.OpenDevice(deviceId);
            meter = new MicrophoneLevelMeter(device);
            meter._capture.StartRecording();
            return meter;
        }
        catch (Exception e)
        {
            if (meter is not null) meter.Dispose(); else device?.Dispose();
            throw e switch
            {
                RecorderException r => r,
                COMException c => WasapiRecorder.Translate(c),
                _ => new RecorderException(RecorderFailure.Failed, e.Message),
            };
        }
    }

    /// <summary>A peak on the bar's 0 to 1 scale: -60 dBFS and below is 0, full scale is 1, so
    /// -30 dBFS is half a bar.</summary>
    public static double ToBar(float peak) =>
        peak <= 0 ? 0 : Math.Clamp((20 * Math.Log10(peak) - FloorDb) / -FloorDb, 0, 1);

    void OnData(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded == 0) return;
        _buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
        float peak = 0;
        int n;
        while ((n = _samples.Read(_floats, 0, _floats.Length)) > 0)
            for (int i = 0; i < n; i++) peak = Math.Max(peak, Math.Abs(_floats[i]));
        Level?.Invoke(Math.Min(peak, 1f));
    }

    /// <summary>Stops listening and waits for the capture thread, then closes the device.</summary>
    public void Dispose()
    {
        _capture.Dispose();
        _device.Dispose();
    }
}
