/*
 * Pins down the rules HotkeyBinding keeps: default keys per DictationMode, which combinations
 * Check and CheckCancel accept, how Redo adds Shift and how a binding prints. Each case builds a
 * binding from modifier flags and a virtual-key code.
 */
using Weldevo.Core.Pipeline;
using Weldevo.Windows;
using Xunit;

namespace Weldevo.Tests.Windows;

public class HotkeyBindingTests
{
    static HotkeyBinding Key(HotkeyModifiers modifiers, uint vk) => new(modifiers, vk);

    [Fact]
    public void DefaultsAreF7VerbatimF8CleanF9Raw()
    {
        var defaults = HotkeyBinding.Defaults;

        Assert.Equal(3, defaults.Count);
        Assert.Equal("F7", defaults[DictationMode.Verbatim].ToString());
        Assert.Equal("F8", defaults[DictationMode.Clean].ToString());
        Assert.Equal("F9", defaults[DictationMode.Raw].ToString());
        Assert.All(defaults.Values, b => Assert.Equal(HotkeyProblem.None, b.Check()));
    }

    /// <summary>
    /// Shift alone is refused because Shift plus a key is the redo form; Esc needs a modifier, and
    /// modifier keys or CapsLock are refused.
    /// </summary>
    [Theory]
    [InlineData(HotkeyModifiers.None, 0x76u, HotkeyProblem.None)]               // F7 may stand alone
    [InlineData(HotkeyModifiers.Control, 0x41u, HotkeyProblem.None)]            // Ctrl+A
    [InlineData(HotkeyModifiers.Shift, 0x41u, HotkeyProblem.NeedsModifier)]     // Shift is left for redo
    [InlineData(HotkeyModifiers.None, 0x1Bu, HotkeyProblem.NotAllowed)]         // bare Esc
    [InlineData(HotkeyModifiers.Control, 0x1Bu, HotkeyProblem.None)]            // Ctrl+Esc
    [InlineData(HotkeyModifiers.Control, 0x10u, HotkeyProblem.NotAllowed)]      // a modifier key
    [InlineData(HotkeyModifiers.Alt, 0x14u, HotkeyProblem.NotAllowed)]          // CapsLock
    public void CheckDecidesWhatMayTrigger(HotkeyModifiers modifiers, uint vk, HotkeyProblem expected) =>
        Assert.Equal(expected, Key(modifiers, vk).Check());

    /// <summary>
    /// For the cancel key only bare Esc passes; Win, Ctrl+Esc and the Alt shortcuts the system acts
    /// on are refused.
    /// </summary>
    [Theory]
    [InlineData(HotkeyModifiers.None, 0x1Bu, HotkeyProblem.None)]               // bare Esc cancels
    [InlineData(HotkeyModifiers.Win, 0x41u, HotkeyProblem.NotAllowed)]
    [InlineData(HotkeyModifiers.Control, 0x1Bu, HotkeyProblem.NotAllowed)]
    [InlineData(HotkeyModifiers.Alt, 0x09u, HotkeyProblem.NotAllowed)]          // Alt+Tab
    [InlineData(HotkeyModifiers.Alt, 0x73u, HotkeyProblem.NotAllowed)]          // Alt+F4
    public void CheckCancelRefusesWhatTheSystemActsOn(HotkeyModifiers modifiers, uint vk, HotkeyProblem expected) =>
        Assert.Equal(expected, Key(modifiers, vk).CheckCancel());

    [Fact]
    public void RedoAddsShiftOnceAndShowsInOrder()
    {
        Assert.Equal(Key(HotkeyModifiers.Shift, 0x76), HotkeyBinding.F7.Redo);
        // A binding already holding Shift has no redo form, so Shift is never added twice.
        Assert.Null(Key(HotkeyModifiers.Control | HotkeyModifiers.Shift, 0x78).Redo);
        // Flags come Shift first yet print as Ctrl+Shift, so display order does not follow the
        // flags.
        Assert.Equal("Ctrl+Shift+F9", Key(HotkeyModifiers.Shift | HotkeyModifiers.Control, 0x78).ToString());
    }
}
