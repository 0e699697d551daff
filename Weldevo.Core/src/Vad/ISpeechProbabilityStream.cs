/*
 * Scores each audio window as it arrives, keeping model state between calls; it is disposable, so
 * dispose it when done.
 */
namespace Weldevo.Core.Vad;

/// <summary>
/// One inference per window, carrying the recurrent state between calls, which is what causal delay
/// means here: a window's probability is known once the window has arrived, nothing after it.
/// </summary>
public interface ISpeechProbabilityStream : IDisposable
{
    float Next(ReadOnlySpan<float> window);
}
