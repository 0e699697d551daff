/*
 * Detects speech groups during recording, with a final call that closes out the stream.
 */
using Weldevo.Core.Vad;

namespace Weldevo.Core.Pipeline;

/// <summary>
/// Streaming detection of speech groups, over samples as they arrive.
/// </summary>
public interface ILiveSpeechDetector : IDisposable
{
    IReadOnlyList<SpeechGroup> SettledGroups();
    IReadOnlyList<SpeechGroup> Finish();
}
