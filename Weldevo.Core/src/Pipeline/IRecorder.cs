/*
 * Starts a microphone recording to a WAV file, and names the ways starting it can fail, from a
 * denied permission and no device to no audio.
 */
using Weldevo.Core.Audio;

namespace Weldevo.Core.Pipeline;

/// <summary>
/// The pipeline's view of the microphone, split out so the ordering around it can be tested
/// without one.
/// </summary>
public interface IRecorder
{
    Task<IRecordingSession> StartAsync(string wavPath, TimeSpan dataTimeout, CancellationToken ct);
}

public enum RecorderFailure
{
    PermissionDenied,

    /// <summary>No capture device at all: deviceCount 0, or no default input.</summary>
    NoDevice,

    NoAudio,
    Failed
}
