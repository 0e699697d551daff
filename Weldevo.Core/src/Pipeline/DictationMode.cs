namespace Weldevo.Core.Pipeline;

/// <summary>
/// How much of the spoken words makes it to the paste. All three paste.
/// </summary>
public enum DictationMode
{
    /// <summary>Preserved more strongly than Clean: the speaker's line breaks and paragraphs.</summary>
    Verbatim,

    /// <summary>The cleanup pass: punctuation, fillers, and the fix for a wrong word from the sound being similar.</summary>
    Clean,

    /// <summary>No cleanup. What the recognizer heard.</summary>
    Raw
}
