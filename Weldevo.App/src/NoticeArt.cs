/*
 * Draws the tray notice icon for a NoticeSign from vector shapes instead of a stored image. Draw
 * builds a head, a coloured speech bubble with a mark, and two paws on a 100-unit canvas. Render
 * scales that canvas to the requested pixel size and renders it into a frozen bitmap. Hicon turns
 * that bitmap into a GDI icon handle for the notify icon.
 */
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Weldevo.App.Room;

using DrawingRect = System.Drawing.Rectangle;

namespace Weldevo.App;

/// <summary>
/// The notice tray's icon, drawn from the room's parts rather than carried as a bitmap.
/// </summary>
internal static class NoticeArt
{
    /// <summary>
    /// Every coordinate in Draw's path strings assumes this size. Render scales by size / Canvas,
    /// so a 32 px icon uses 0.32.
    /// </summary>
    const double Canvas = 100; // the size the shapes are drawn for

    /// <summary>
    /// Bubble colours for the info, question and alert signs.
    /// </summary>
    private static readonly System.Windows.Media.Color Green = Paint.Rgb(0x13803B);
    private static readonly System.Windows.Media.Color Amber = Paint.Rgb(0xF5A524);
    private static readonly System.Windows.Media.Color Red = Paint.Rgb(0xD92D20);

    /// <summary>
    /// Rendered at the size the tray asks for, which on a scaled monitor is larger than 16:
    /// the shapes are drawn on their own 100 px canvas and scaled to that size.
    /// </summary>
    public static BitmapSource Render(NoticeSign sign, int size)
    {
        Canvas shapes = Draw(sign);

        // The shapes are built for a 100 px canvas: measured and arranged at that canvas, then
        // scaled, the size the tray asks for cannot change what fits.
        shapes.Width = shapes.Height = Canvas;

        // Measure and Arrange run on this canvas before rendering, because RenderTargetBitmap
        // draws elements at their laid-out positions.
        Canvas room = new() { Width = size, Height = size };

        shapes.RenderTransform = new ScaleTransform(size / Canvas, size / Canvas);
        room.Children.Add(shapes);

        room.Measure(new System.Windows.Size(size, size));
        room.Arrange(new System.Windows.Rect(0, 0, size, size));

        // At 96 DPI one device-independent unit equals one pixel, so the bitmap is exactly size by
        // size pixels.
        RenderTargetBitmap bitmap = new(size, size, 96, 96, PixelFormats.Pbgra32);

        bitmap.Render(room);
        // Freezing makes the bitmap read-only and usable from any thread.
        bitmap.Freeze();

        return bitmap;
    }

    /// <summary> The same picture as an icon handle, in the format the notify icon takes. </summary>
    public static nint Hicon(NoticeSign sign, int size)
    {
        // The rendered bitmap is premultiplied and the GDI+ bitmap takes straight alpha - the Marshal.Copy between them wants unpremultiplied bytes.
        BitmapSource render = Render(sign, size);

        // Four bytes per pixel in B, G, R, A order, which is also the in-memory byte order of
        // Format32bppArgb, so no channel swap is needed.
        byte[] bytes = new byte[size * size * 4];

        render.CopyPixels(bytes, size * 4, 0);

        using System.Drawing.Bitmap bitmap = new(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // For 32 bpp the locked stride is width × 4, matching the buffer, so one contiguous copy
        // fills the bitmap.
        System.Drawing.Imaging.BitmapData data = bitmap.LockBits(new DrawingRect(0, 0, size, size), System.Drawing.Imaging.ImageLockMode.WriteOnly, bitmap.PixelFormat);

        // 255 is the same either way, so only partial pixels are rescaled - exact rounding would change nothing a viewer can see.
        for (int i = 0; i < bytes.Length; i += 4)
        {
            int alpha = bytes[i + 3];

            if (alpha > 0 && alpha < 255)
            {
                // Divides each colour byte by alpha. A premultiplied 64 at alpha 128 becomes 64 ×
                // 255 / 128 = 127. Math.Min caps any result above 255.
                bytes[i] = (byte)Math.Min(255, bytes[i] * 255 / alpha);
                bytes[i + 1] = (byte)Math.Min(255, bytes[i + 1] * 255 / alpha);
                bytes[i + 2] = (byte)Math.Min(255, bytes[i + 2] * 255 / alpha);
            }
        }

        Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);

        bitmap.UnlockBits(data);

        // GetHicon creates a new icon handle that the caller owns, and it stays valid after the
        // bitmap is disposed.
        return bitmap.GetHicon();
    }

    /// <summary>
    /// The parts in their own 100-unit canvas, none positioned at all: the caller scales and
    /// places the whole canvas, so the shapes hold between sizes instead of being re-run
    /// through every coordinate.
    /// </summary>
    private static Canvas Draw(NoticeSign sign)
    {
        Coat coat = Coat.Cream;
        SolidColorBrush outline = Paint.Solid(coat.Outline);
        Canvas room = new();

        // Info shuts the eyes, a question opens them, an alert widens them, opens the mouth and moves the ears.
        HeadArt head = new(coat);

        // Info maps to closed eyes, question to open eyes, and every other sign to wide eyes.
        head.SetEyes(sign == NoticeSign.Info ? Eyes.Closed : sign == NoticeSign.Question ? Eyes.Open : Eyes.Wide);

        head.SetMouth(sign == NoticeSign.Alert);
        head.SetEars(1, 0, sign == NoticeSign.Alert ? 0.25 : 0);

        // Placed smaller than its canvas, so the turn can still reach the corners it swings into.
        TransformGroup turn = new();
        
        // Transforms apply in order: scale, then the question tilt, then the move. Without the
        // tilt, a head point at (10, 0) lands at (58, 34).
        turn.Children.Add(new ScaleTransform(0.8, 0.8));

        // A question tilts the head.
        if (sign == NoticeSign.Question)
        {
            turn.Children.Add(new RotateTransform(-9));
        }

        turn.Children.Add(new TranslateTransform(50, 34));
        head.RenderTransform = turn;
        room.Children.Add(head);

        // The bubble carries the sign's colour, the mark a colour that reads on it
        (System.Windows.Media.Color color, System.Windows.Media.Color mark) = sign switch
        {
            NoticeSign.Info => (Green, System.Windows.Media.Colors.White),
            NoticeSign.Question => (Amber, coat.Ink),
            _ => (Red, System.Windows.Media.Colors.White)
        };

        // The bubble spans x 5 to 95 and y 43 to 97, with corners of radius 11. It is added after
        // the head, so it paints over the head's lower part.
        room.Children.Add(Paint.Shape("M 16,43 H 84 Q 95,43 95,54 V 86 Q 95,97 84,97 H 16 Q 5,97 5,86 V 54 Q 5,43 16,43 Z", Paint.Solid(color), outline, 3.2));

        // The mark: a check, a question mark, an exclamation mark

        SolidColorBrush solid = Paint.Solid(mark);

        // Children paint in the order they are added, so each mark sits on top of the bubble.
        switch (sign)
        {
            case NoticeSign.Info:
                room.Children.Add(Paint.Line("M 33,71 L 45,83 L 67,58", solid, 9.5));
                break;

            case NoticeSign.Question:
                room.Children.Add(Paint.Line("M 39,63 Q 39,52 50,52 Q 61,52 61,62 Q 61,69 54,72 Q 50,74 50,79", solid, 8));
                room.Children.Add(Paint.Oval(50, 89, 5, 5, solid, null));
                break;

            default:
                room.Children.Add(Paint.Line("M 50,53 L 50,76", solid, 9.5));
                room.Children.Add(Paint.Oval(50, 88.5, 5.2, 5.2, solid, null));
                break;
        }

        // Two paws with toe lines over the bubble's top edge
        SolidColorBrush light = Paint.Solid(coat.Light);

        foreach (double x in new double[] { 26, 74 })
        {
            room.Children.Add(Paint.Oval(x, 45, 8.5, 7, light, outline, 2.6));
            room.Children.Add(Paint.Line(FormattableString.Invariant($"M {x - 2.4},45 L {x - 2.4},49 M {x + 2.4},45 L {x + 2.4},49"), outline, 1.4));
        }

        return room;
    }
}
