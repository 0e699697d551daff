/*
 * Starts loading the speech model without waiting for it.
 */
namespace Weldevo.Core.Pipeline;

/// <summary>Loads the speech model in the background so the first dictation after a cold start opens the microphone without waiting.</summary>
public interface IPrewarmer
{
    void Prewarm();
}
