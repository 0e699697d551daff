using System.Drawing;

namespace Weldevo.App;

/// <summary>Tray icon colours for one kind of taskbar background.</summary>
internal sealed record TrayInk(Color Ink, Color Active, Color Star, Color Work, Color Warn)
{
    public static readonly TrayInk DarkTaskbar = new(
        Color.White, IconArt.Rgb(0xA5B4FC), IconArt.Rgb(0xFFD45C),
        IconArt.Rgb(0x60CDFF), IconArt.Rgb(0xF7B500));

    public static readonly TrayInk LightTaskbar = new(
        IconArt.Rgb(0x1A1A1A), IconArt.Rgb(0x4F46E5), IconArt.Rgb(0xB86E00),
        IconArt.Rgb(0x005FB8), IconArt.Rgb(0xE8A600));

    /// <summary>
    /// Colours taken from the system's high-contrast text and highlight colours.
    /// </summary>
    public static TrayInk HighContrast(Color text, Color highlight) =>
        new(text, highlight, text, highlight, IconArt.Rgb(0xF7B500));
}
