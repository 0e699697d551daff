/*
 * Installs the low-level keyboard and mouse hooks for GlobalHotkeys. Runs on the message thread,
 * whose message loop is what lets Windows call the hooks.
 */
using Weldevo.Windows.Interop;

namespace Weldevo.Windows;

public sealed partial class GlobalHotkeys
{
    /// <summary>Installs both hooks into <see cref="_keyboardHook"/> and <see cref="_mouseHook"/>;
    /// <see cref="Unhook"/> removes them. A hook that can't be installed is left at zero.</summary>
    unsafe void Hook()
    {
        _hooked = this;
        nint module = Native.GetModuleHandleW(null);
        _keyboardHook = Native.SetWindowsHookExW(Native.WH_KEYBOARD_LL, &KeyboardProc, module, 0);
        _mouseHook = Native.SetWindowsHookExW(Native.WH_MOUSE_LL, &MouseProc, module, 0);
    }
}
