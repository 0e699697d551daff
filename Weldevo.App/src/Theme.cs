/*
 * Chooses the overlay's brushes from three sources in order: Windows high-contrast mode wins
 * outright, then the Preference property, then the per-user registry theme value when no explicit
 * choice is set. Current builds a new Palette on every call, and CancelCap makes the same choice
 * for the cancel capsule, so callers must call again after a theme change to pick up new colours.
 * Every brush made here goes through Freeze, so returned palettes cannot be changed.
 */
using System;
using System.Collections.Generic;
using Weldevo.Core.Pipeline;
using Microsoft.Win32;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfSolidBrush = System.Windows.Media.SolidColorBrush;

namespace Weldevo.App;

public static class Theme
{
    /// <summary>
    /// Both registry properties read this per-user key on every access; nothing is cached.
    /// </summary>
    private const string Personalize = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>
    /// GetValue returns the default 1 when the value is missing and null when the key is missing;
    /// that null, or any non-integer value, also counts as light, so only an integer 0 means dark.
    /// </summary>
    public static bool AppsUseLightTheme =>
        Registry.GetValue(Personalize, "AppsUseLightTheme", 1) is int sys ? sys != 0 : true;

    /// <summary>The colour scheme the taskbar and its flyouts use.</summary>
    public static bool TaskbarUsesLightTheme =>
        Registry.GetValue(Personalize, "SystemUsesLightTheme", 0) is int sys ? sys != 0 : false;

    public static bool HighContrast => System.Windows.SystemParameters.HighContrast;

    public static Appearance Preference { get; set; }

    /// <summary>
    /// An explicit Light or Dark overrides Windows; any other Preference value falls back to the
    /// registry on each read.
    /// </summary>
    public static bool Light => Preference switch
    {
        Appearance.Light => true,
        Appearance.Dark => false,
        _ => AppsUseLightTheme,
    };

    /// <summary>
    /// Off when client-area animations are disabled in Windows or high contrast mode is on.
    /// </summary>
    public static bool AnimationsEnabled => System.Windows.SystemParameters.ClientAreaAnimation && !HighContrast;

    public static Palette Current()
    {
        // Checked first, so high contrast overrides Preference entirely; all colours come from the
        // system brushes, and zero opacity hides the shadow.
        if (HighContrast)
        {
            var ink = System.Windows.SystemColors.WindowTextBrush;
            // One KeyColors instance is shared by all three modes, so in high contrast the mode
            // keys look the same.
            var key = new KeyColors(System.Windows.SystemColors.HighlightBrush,
                System.Windows.SystemColors.HighlightTextBrush, System.Windows.SystemColors.WindowBrush);
            return new Palette(
                Surface: System.Windows.SystemColors.WindowBrush,
                Border: ink,
                Text: ink,
                Muted: ink,
                Recording: System.Windows.SystemColors.HighlightBrush,
                Done: System.Windows.SystemColors.HighlightBrush,
                Shadow: WpfColor.FromRgb(0, 0, 0),
                ShadowOpacity: 0,
                Keys: new Dictionary<DictationMode, KeyColors>
                {
                    [DictationMode.Verbatim] = key,
                    [DictationMode.Clean] = key,
                    [DictationMode.Raw] = key,
                });
        }

        if (!Light)
        {
            // Alpha 240 of 255 leaves the pill slightly see-through; the light fill below does the
            // same.
            var pillFill = Brush(240, 30, 31, 39);
            // The Raw key passes an explicit tint from its light ink at alpha 48, because its
            // fill is dark.
            return new Palette(
                Surface: pillFill,
                Border: Brush(31, 255, 255, 255),
                Text: Brush(255, 236, 236, 242),
                Muted: Brush(255, 166, 168, 184),
                Recording: Brush(255, 229, 72, 77),
                Done: Brush(255, 76, 195, 138),
                Shadow: WpfColor.FromRgb(0, 0, 0),
                ShadowOpacity: 0.45,
                Keys: new Dictionary<DictationMode, KeyColors>
                {
                    [DictationMode.Verbatim] = Key(139, 140, 248, 16, 17, 34, tint: null),
                    [DictationMode.Clean] = Key(243, 196, 79, 29, 22, 0, tint: null),
                    [DictationMode.Raw] = Key(58, 60, 74, 228, 229, 238, tint: WpfColor.FromArgb(48, 228, 229, 238)),
                });
        }

        var lightFill = Brush(240, 255, 255, 255);
        return new Palette(
            Surface: lightFill,
            Border: Brush(23, 0, 0, 0),
            Text: Brush(255, 27, 28, 34),
            Muted: Brush(255, 91, 94, 110),
            Recording: Brush(255, 229, 72, 77),
            Done: Brush(255, 31, 157, 99),
            Shadow: WpfColor.FromRgb(15, 20, 40),
            ShadowOpacity: 0.18,
            Keys: new Dictionary<DictationMode, KeyColors>
            {
                [DictationMode.Verbatim] = Key(79, 70, 229, 255, 255, 255, tint: null),
                [DictationMode.Clean] = Key(224, 165, 18, 29, 22, 0, tint: null),
                [DictationMode.Raw] = Key(228, 229, 238, 61, 64, 82, tint: WpfColor.FromArgb(36, 61, 64, 82)),
            });
    }

    /// <summary>
    /// Fill, border and ink of the bands' Cancel capsule. In high contrast it takes the
    /// themed system colours instead, like the keys and the pill.
    /// </summary>
    public static (WpfBrush Fill, WpfBrush Border, WpfBrush Ink) CancelCap()
    {
        // High contrast wins over Light here too; the tuple is Fill, Border, Ink in that order.
        if (HighContrast)
            return (System.Windows.SystemColors.WindowBrush,
                System.Windows.SystemColors.WindowTextBrush,
                System.Windows.SystemColors.WindowTextBrush);
        return Light
            ? (Brush(255, 223, 225, 234), Brush(255, 198, 201, 214), Brush(255, 61, 64, 82))
            : (Brush(255, 74, 77, 94), Brush(255, 94, 98, 117), Brush(255, 214, 216, 228));
    }

    /// <summary>
    /// Fill and ink are opaque; with no tint given, the resting tint is the fill's own RGB at alpha
    /// 36, so the light Verbatim key's fill 79,70,229 gives a tint of ARGB 36,79,70,229.
    /// </summary>
    private static KeyColors Key(byte r, byte g, byte b, byte ir, byte ig, byte ib, WpfColor? tint = null)
        => new(
            Fill: Brush(255, r, g, b),
            Ink: Brush(255, ir, ig, ib),
            Tint: Freeze(new WpfSolidBrush(tint ?? WpfColor.FromArgb(36, r, g, b))));

    /// <summary>
    /// Takes alpha first, then red, green and blue, all as bytes from 0 to 255.
    /// </summary>
    private static WpfSolidBrush Brush(byte a, byte r, byte g, byte b) => Freeze(new(WpfColor.FromArgb(a, r, g, b)));

    private static WpfSolidBrush Freeze(WpfSolidBrush brush)
    {
        // A frozen brush can no longer be modified and can be used from any thread; a freshly made
        // solid-colour brush can always be frozen.
        brush.Freeze();
        return brush;
    }

    /// <summary>Fill, ink and resting tint for one dictation-mode key.</summary>
    public sealed record KeyColors(WpfBrush Fill, WpfBrush Ink, WpfBrush Tint);

    /// <summary>One theme's colours.</summary>
    public sealed record Palette(
        WpfBrush Surface,
        WpfBrush Border,
        WpfBrush Text,
        WpfBrush Muted,
        WpfBrush Recording,
        WpfBrush Done,
        WpfColor Shadow,
        double ShadowOpacity,
        IReadOnlyDictionary<DictationMode, KeyColors> Keys);
}
