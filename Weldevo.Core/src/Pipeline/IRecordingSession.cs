/*
 * One in-progress recording. Live audio and the device name are optional and default to null, and
 * StopAsync ends it.
 */
using Weldevo.Core.Audio;

namespace Weldevo.Core.Pipeline;

/// <summary>正在录制的这一回合。<see cref="Audio"/> 是实时监听的来路，<c>null</c> = 不支持。</summary>
public interface IRecordingSession
{
    LiveAudio? Audio => null;

    /// <summary>正在录的设备名，<c>null</c> = 不声明。</summary>
    string? Device => null;

    Task StopAsync();
}
