/*
 * Classes a refused Verbatim answer by how it differs from the speech: nothing left, text added,
 * words reordered, or content dropped.
 */
namespace Weldevo.Core.Text;

/// <summary>
/// Why the preserving reading of Verbatim's answer was not pasted. Which one it is matters for the
/// wording: an answer cut down to the meaning is a different thing said, and presenting it as the
/// speaker's words would put a lie behind the paste.
/// </summary>
public enum VerbatimRejectionKind
{
    /// <summary>
    /// Empty needs no comparison with the speech; the other three each measure the answer against
    /// it.
    /// </summary>
    Empty,

    /// <summary>A number or a capital the speech does not contain, and no long enough run of the speaker's own words: what this gate exists for.</summary>
    AddedText,

    /// <summary>The speaker's words, in another order.</summary>
    Reordered,

    /// <summary>Shrunk to what it was about. Not a superset, so it never said everything the speech did.</summary>
    DeletedContent
}
