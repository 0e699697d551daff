/*
 * Four fixed cat coat colourways are defined as records, each pairing seven base colours and an
 * optional stripe colour with flags that turn optional markings on. Every colour is built from a
 * packed hex value through Paint.Rgb, and the outline colour is worked out from Key rather than
 * stored. All gathers the four presets.
 */
using System.Windows.Media;

namespace Weldevo.App.Room;

/// <summary>
/// A cat coat colourway: the base colours a sprite is recoloured with,
/// plus the flags that select optional markings.
/// </summary>
internal sealed record Coat(
    string Key,
    Color Fur,
    Color Shade,
    Color Light,
    Color EarInner,
    Color Nose,
    Color Eye,
    Color Ink,
    Color? Stripe = null,
    bool Bell = false,
    bool Socks = false,
    bool Muzzle = false,
    bool GoldEyes = false)
{
    /// <summary>The outline colour: a dark blue-black for midnight, a warm brown otherwise.</summary>
    public Color Outline
        => Key == "midnight" ? Paint.Rgb(0x0E0C16) : Paint.Rgb(0x3A2C33);

    /// <summary>
    /// Cream is the only preset with Bell set; it shares Muzzle with Orange and Blue and has no
    /// stripe colour.
    /// </summary>
    public static readonly Coat Cream = new(
        "cream",
        Fur: Paint.Rgb(0xF4E6D2), Shade: Paint.Rgb(0xDCC6AA), Light: Paint.Rgb(0xFFFBF4),
        EarInner: Paint.Rgb(0xF6B2C0), Nose: Paint.Rgb(0xF094AA),
        Eye: Paint.Rgb(0x2E2630), Ink: Paint.Rgb(0x2E2630),
        Bell: true, Muzzle: true);

    /// <summary>
    /// Orange is the only preset that sets Stripe; the others leave it null.
    /// </summary>
    public static readonly Coat Orange = new(
        "orange",
        Fur: Paint.Rgb(0xF5A85E), Shade: Paint.Rgb(0xDC8443), Light: Paint.Rgb(0xFFF4E4),
        EarInner: Paint.Rgb(0xF6B3A6), Nose: Paint.Rgb(0xE97A6A),
        Eye: Paint.Rgb(0x2E2228), Ink: Paint.Rgb(0x2E2228),
        Stripe: Paint.Rgb(0xD5732C), Muzzle: true);

    /// <summary>
    /// Midnight is the only preset with Socks, and its Ink matches the dark colour Outline returns
    /// for the "midnight" key.
    /// </summary>
    public static readonly Coat Midnight = new(
        "midnight",
        Fur: Paint.Rgb(0x2E2C4A), Shade: Paint.Rgb(0x201E36), Light: Paint.Rgb(0xF4F2FB),
        EarInner: Paint.Rgb(0xC98AA6), Nose: Paint.Rgb(0xE88AA4),
        Eye: Paint.Rgb(0xFFC83D), Ink: Paint.Rgb(0x0E0C16),
        Socks: true, GoldEyes: true);

    /// <summary>
    /// Blue shares GoldEyes with Midnight but keeps a Muzzle and the warm brown outline.
    /// </summary>
    public static readonly Coat Blue = new(
        "blue",
        Fur: Paint.Rgb(0xB9BCC6), Shade: Paint.Rgb(0x9A9DAA), Light: Paint.Rgb(0xFFF5E4),
        EarInner: Paint.Rgb(0xF6B8A8), Nose: Paint.Rgb(0xF08A5A),
        Eye: Paint.Rgb(0xE59A3A), Ink: Paint.Rgb(0x2E2630),
        Muzzle: true, GoldEyes: true);

    /// <summary>
    /// Presets are listed in the order Cream, Orange, Midnight, Blue.
    /// </summary>
    public static readonly Coat[] All = [Cream, Orange, Midnight, Blue];
}
