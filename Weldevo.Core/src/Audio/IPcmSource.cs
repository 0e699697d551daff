/*
 * Supplies recorded audio as PCM bytes for a time span, repeatably.
 */
namespace Weldevo.Core.Audio;

/// <summary>
/// PCM you can take as many times as you want.
/// </summary>
/// <remarks>
/// Later <see cref="Pcm"/> calls return the same bytes as every earlier one.
/// </remarks>
public interface IPcmSource
{
    byte[] Pcm(double start, double end);
}
