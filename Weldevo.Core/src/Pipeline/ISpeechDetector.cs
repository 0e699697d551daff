/*
 * Contract for finding speech groups in a finished recording. Live following is optional and
 * defaults to none.
 */
using Weldevo.Core.Audio;
using Weldevo.Core.Vad;

namespace Weldevo.Core.Pipeline;

public interface ISpeechDetector
{
    /// <summary>成批走完一份录音，切成语音分组。</summary>
    IReadOnlyList<SpeechGroup> DetectGroups(string wavPath);

    /// <returns><c>null</c> = 这个侦测器不做实时监听。</returns>
    ILiveSpeechDetector? Follow(LiveAudio audio) => null;
}
