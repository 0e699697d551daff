/*
 * Sends the Ctrl+V that pastes the dictated text, after waiting for any held modifier keys to come
 * up; the result says whether the keystroke went out.
 */
namespace Weldevo.Core.Pipeline;

/// <summary>
/// Releasing the hotkey does not mean the user has let go of the chord: keyboard mappers and macro
/// tools send their replacement chord while the physical keys are still down, which stacks held
/// modifiers under the Ctrl+V. <see cref="WaitForModifiersReleasedAsync"/> holds the paste
/// until they are all up.
/// </summary>
public interface IPasteKeys
{
    Task WaitForModifiersReleasedAsync(CancellationToken ct);
    PasteKeyResult SendPaste();
}

/// <summary>
/// TargetElevated is kept apart from Failed so the user can be told that the block comes from the
/// other program's privilege.
/// </summary>
public enum PasteKeyResult
{
    /// <summary>The keydown/keyup pair went out.</summary>
    Sent,

    /// <summary>
    /// The frontmost program's process has higher privilege than this one, and Windows blocks input
    /// crossing that boundary.
    /// </summary>
    TargetElevated,

    /// <summary>Sending failed, with the reason already logged.</summary>
    Failed
}
