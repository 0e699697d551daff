/*
 * Works out whether Windows apps and the taskbar use a light or dark theme by reading the current
 * user's personalization registry values, and whether high contrast and animations apply from WPF
 * system parameters. Current turns these into a palette of frozen brushes. It checks high contrast
 * first, so system colours take the place of both the light and the dark palette. The taskbar flag
 * and the animation flag are exposed on their own.
 */
using System.Windows;
using System.Windows.Media;

namespace Weldevo.App;

public static class Theme
{
    private const string Personalize =
        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>
    /// A missing or non-integer value counts as light, because the "is not int" test is already
    /// true; only a stored 0 gives dark.
    /// </summary>
    public static bool AppsUseLightTheme =>
        Microsoft.Win32.Registry.GetValue(Personalize, "AppsUseLightTheme", 1) is not int value
        || value != 0;

    /// <summary>
    /// The default runs the other way from the apps flag: a missing or non-integer value gives
    /// false, and only a nonzero integer gives a light taskbar.
    /// </summary>
    public static bool TaskbarUsesLightTheme =>
        Microsoft.Win32.Registry.GetValue(Personalize, "SystemUsesLightTheme", 0) is int value
        && value != 0;

    public static bool HighContrast => SystemParameters.HighContrast;

    /// <summary>
    /// High contrast turns animations off even when client-area animation is enabled.
    /// </summary>
    public static bool AnimationsEnabled =>
        SystemParameters.ClientAreaAnimation && !HighContrast;

    /// <summary>The palette the apps use right now, as WPF brushes.</summary>
    public static Palette Current()
    {
        // In high contrast, all four text-like slots share WindowTextBrush, and Recording and
        // Working share HighlightBrush.
        if (HighContrast)
        {
            var text = SystemColors.WindowTextBrush;

            return new Palette(
                SystemColors.WindowBrush, text, text, text, text,
                SystemColors.HighlightBrush, SystemColors.HighlightBrush);
        }

        if (!AppsUseLightTheme)
            return new Palette(
                Brush(242, 32, 32, 32),
                Brush(51, 255, 255, 255),
                Brush(255, 255, 255, 255),
                Brush(255, 200, 200, 200),
                Brush(77, 255, 255, 255),
                Brush(255, 255, 153, 164),
                Brush(255, 96, 205, 255));

        return new Palette(
            Brush(247, 251, 251, 251),
            Brush(31, 0, 0, 0),
            Brush(255, 26, 26, 26),
            Brush(255, 92, 92, 92),
            Brush(64, 0, 0, 0),
            Brush(255, 196, 43, 28),
            Brush(255, 0, 95, 184));
    }

    /// <summary>
    /// Freezing makes the brush immutable, so WPF lets threads other than the creating one use it.
    /// Each call builds a new brush, so every Current call returns fresh instances.
    /// </summary>
    static SolidColorBrush Brush(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();

        return brush;
    }

    public sealed record Palette(
        Brush Surface,
        Brush Border,
        Brush Text,
        Brush Muted,
        Brush KeyBorder,
        Brush Recording,
        Brush Working);
}
