/*
 * Scores 16 kHz audio for speech, either all at once or window by window through a stream.
 */
namespace Weldevo.Core.Vad;

/// <summary>
/// A speech probability model: per-window probabilities over a whole recording, or a stream that
/// takes windows as they arrive.
/// </summary>
public interface ISpeechProbabilityModel
{
    float[] SpeechProbabilities(ReadOnlySpan<float> samples16k);
    ISpeechProbabilityStream OpenStream();
}
