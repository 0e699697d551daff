/*
 * The modifiers a hotkey binding holds, and why a binding can be refused. The modifier values are
 * RegisterHotKey's own MOD_ flags, so a binding's modifiers go to it unchanged.
 */
namespace Weldevo.Windows;

/// <summary>MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN, as RegisterHotKey takes them.</summary>
[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Win = 8,
}

/// <summary>What <see cref="HotkeyBinding.Check"/> and <see cref="HotkeyBinding.CheckCancel"/> find.</summary>
public enum HotkeyProblem
{
    None,

    /// <summary>The key can't stand alone: it needs Alt, Ctrl or Win.</summary>
    NeedsModifier,

    /// <summary>The key can't be used at all, or not with these modifiers.</summary>
    NotAllowed,
}
