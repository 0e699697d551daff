/*
 * Sorts recognized text into three kinds for later processing: CJK scripts, English, or anything
 * else.
 */
namespace Weldevo.Core.Text;

/// <summary>
/// What kind of speech recognized text is in, decided by reading the transcript rather than by
/// forwarding the language selection: "Auto" gives the recognizer no language hint.
/// </summary>
public enum SpeechKind
{
    Cjk,
    English,
    Other
}
