using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Weldevo.App;

/// <summary>
/// The tray icon in each state and the program icon, drawn on a 32-unit canvas scaled to the
/// size asked for, and the program icon written out as a multi-size .ico. GDI+ has no SVG
/// filters, so glows are drawn as translucent primitives.
/// </summary>
internal static class IconArt
{
    // The clock: 48 listening frames, 18 processing frames, and an ear twitch over the first
    // 6 frames.
    public const int Fps = 15;
    public const int ListeningFrames = 48;
    private const int TwitchFrames = 6;
    private const float MicDrop = 1f;
    public const int ProcessingFrames = 18;

    // The head, in 32-unit canvas coordinates (centre (12, 9), radius 4½). Each ear is based at
    // 190° and 245° on the head's circle and mirrored about the head's axis; the left ear's tip
    // turns with the twitch about the midpoint of its base.
    private const float HeadX = 12f;
    private const float HeadY = 9f;
    private const float HeadR = 4.5f;
    private const float EarOuter = 190f;
    private const float EarInner = 245f;
    private static readonly PointF EarTip = new(7.1f, 0.9f);

    /// <summary>One frame of the star: its size, its turn, its halo, and the smaller star's size and opacity.</summary>
    private readonly record struct Twinkle(float Big, float Rotation, float Glow, float Small, float SmallAlpha)
    {
        /// <summary>The still star: full size, no rotation, no halo.</summary>
        public static readonly Twinkle Still = new(1f, 0f, 0f, 1f, 0.9f);

        /// <summary>The listening star when no frame drives it: a little larger, with its halo.</summary>
        public static readonly Twinkle ListeningStill = new(1.05f, 0f, 0.8f, 1f, 0.9f);

        /// <summary>The program icon's star, with a soft halo.</summary>
        public static readonly Twinkle Program = new(1f, 0f, 0.7f, 1f, 0.9f);

        /// <summary>The star at a phase of its cycle — 0 is rest, 0.5 the full swell; it turns up to 12° either way.</summary>
        public static Twinkle At(double phase)
        {
            double p = 0.5 - 0.5 * Math.Cos(2 * Math.PI * phase);
            return new Twinkle(
                (float)(0.8 + 0.32 * p),
                (float)(12.0 * Math.Sin(2 * Math.PI * phase)),
                (float)p,
                (float)(0.5 + 0.62 * (1 - p)),
                (float)(0.4 + 0.6 * (1 - p)));
        }
    }

    /// <summary>The ear's twitch in degrees at a frame: a 35° swing over the first six frames, none after.</summary>
    private static float Twitch(int frame) => frame >= TwitchFrames ? 0
        : 35f * MathF.Sin(MathF.PI * frame / TwitchFrames);

    /// <summary>A 0xRRGGBB value as an opaque Color.</summary>
    public static Color Rgb(int rgb) =>
        Color.FromArgb(255, (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);

    /// <summary>How many frames the tray cycles (1 = static).</summary>
    public static int FrameCount(TrayState state, bool animate) => !animate
        ? 1
        : state switch { TrayState.Listening => ListeningFrames, TrayState.Processing => ProcessingFrames, _ => 1 };

    // ---- The tray icon ---------------------------------------------------

    public static Bitmap Tray(TrayState state, int size, TrayInk ink, int? frame)
    {
        var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using var g = Canvas(bmp, size);
        // The fraction through the cycle.
        double? progress = frame.HasValue ? (double)frame.Value / FrameCount(state, animate: true) : null;
        bool listening = state == TrayState.Listening;

        using (var brush = new SolidBrush(listening ? ink.Active : ink.Ink))
        using (var pen = Stroke(brush))
        {
            var saved = g.Save();
            g.TranslateTransform(0, MicDrop);
            Microphone(g, listening ? brush : null, pen, listening && frame.HasValue ? Twitch(frame.Value) : 0);
            g.Restore(saved);
        }

        // The star: listening runs it through two cycles per loop; otherwise it stays still.
        if (state != TrayState.Error)
        {
            var twinkle = listening
                ? (progress is double p ? Twinkle.At(2 * p % 1) : Twinkle.ListeningStill)
                : Twinkle.Still;
            Sparkles(g, twinkle, (_, a) => new SolidBrush(Fade(ink.Star, a)),
                glow: ink.Star, edge: null);
        }

        if (state == TrayState.Processing) Dots(g, ink.Work, progress);
        if (state == TrayState.Error) Warning(g, ink.Warn);
        return bmp;
    }

    // ---- The program icon ------------------------------------------------

    /// <summary>The program icon drawn at this size.</summary>
    public static Bitmap Program(int size)
    {
        var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using var g = Canvas(bmp, size);
        var state = g.Save();
        g.TranslateTransform(0, MicDrop);

        using (var body = new LinearGradientBrush(
                   new PointF(0, 0f - 0.5f), new PointF(0, 30f + 0.5f),
                   Rgb(0x8F8CFF), Rgb(0x4338CA)))
        using (var pen = Stroke(body))
        {
            Microphone(g, body, pen);   // the mic
        }

        // Inner ears from 48 px up, the lens gleam from 40 px up.
        if (size >= 48) using (var innerEar = new SolidBrush(Color.FromArgb(90, Color.White)))
            InnerEars(g, innerEar);
        if (size >= 40) using (var lensGleam = new SolidBrush(Color.FromArgb(97, Color.White)))
        using (var gleamShape = Capsule(9.4f, 6.8f, 1.7f, 8.6f))
            g.FillPath(lensGleam, gleamShape);

        g.Restore(state);
        // The star's thin outline.
        using var aura = new Pen(Rgb(0xE39A00), 0.35f) { LineJoin = LineJoin.Round };
        Sparkles(g, Twinkle.Program, (r, alpha) => new LinearGradientBrush(
                new PointF(0, r.Top - 0.5f), new PointF(0, r.Bottom + 0.5f),
                Fade(Rgb(0xFFF2A8), alpha), Fade(Rgb(0xFFB61A), alpha)),
            glow: Rgb(0xFFC83D), edge: aura);
        return bmp;
    }

    // ---- The .ico --------------------------------------------------------

    /// <summary>The sizes the program icon's .ico is written at.</summary>
    public static readonly int[] ProgramIconSizes = { 16, 20, 24, 32, 40, 48, 64, 256 };

    public static void WriteIco(Stream output, IReadOnlyList<int> sizes)
    {
        var images = sizes.Select(s =>
        {
            using var bmp = Program(s);
            return (size: s, data: s >= 256 ? Png(bmp) : Dib(bmp));
        }).ToList();

        using var w = new BinaryWriter(output, System.Text.Encoding.ASCII, leaveOpen: true);
        w.Write((ushort)0); w.Write((ushort)1); w.Write((ushort)images.Count);
        int offset = 6 + 16 * images.Count;
        foreach (var (size, data) in images)
        {
            w.Write((byte)(size >= 256 ? 0 : size));     // 0 reads as 256 in the directory
            w.Write((byte)(size >= 256 ? 0 : size));
            w.Write((byte)0); w.Write((byte)0);          // no palette
            w.Write((ushort)1); w.Write((ushort)32);     // 32 bpp
            w.Write(data.Length); w.Write(offset);
            offset += data.Length;
        }
        foreach (var (_, data) in images) w.Write(data);
    }

    /// <summary>The image as PNG bytes, the form the .ico takes at 256 px.</summary>
    private static byte[] Png(Bitmap bmp)
    {
        using var stream = new MemoryStream();
        bmp.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    /// <summary>The image as an .ico DIB: a 32 bpp bottom-up bitmap followed by its 1 bpp AND mask, set where the pixel is fully transparent.</summary>
    private static byte[] Dib(Bitmap bmp)
    {
        int size = bmp.Width;
        int maskStride = (size + 31) / 32 * 4;
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write(40);                    // header size
        w.Write(size);
        w.Write(size * 2);              // colour rows plus mask rows
        w.Write((ushort)1);             // planes
        w.Write((ushort)32);            // 32 bpp
        w.Write(0);                     // uncompressed
        w.Write(size * size * 4 + maskStride * size);
        w.Write(0); w.Write(0); w.Write(0); w.Write(0);
        var data = bmp.LockBits(new Rectangle(0, 0, size, size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var row = new byte[size * 4];
            var mask = new byte[maskStride * size];
            for (int y = size - 1; y >= 0; y--)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                w.Write(row);
                int maskRow = size - 1 - y;
                for (int x = 0; x < size; x++)
                {
                    if (row[x * 4 + 3] == 0) mask[maskRow * maskStride + x / 8] |= (byte)(0x80 >> x % 8);
                }
            }
            w.Write(mask);
        }
        finally
        {
            bmp.UnlockBits(data);
        }
        return stream.ToArray();
    }

    // ---- The art ---------------------------------------------------------

    private static Graphics Canvas(Bitmap bmp, int size)
    {
        var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.CompositingQuality = CompositingQuality.HighQuality;
        g.Clear(Color.Transparent);
        g.ScaleTransform(size / 32f, size / 32f);
        return g;
    }

    private static Pen Stroke(Brush brush) => new(brush, 2.4f)
    {
        StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round,
    };

    private static Color Fade(Color c, float alpha) =>
        Color.FromArgb((int)Math.Round(c.A * Math.Clamp(alpha, 0f, 1f)), c);

    /// <summary>A point on the head's circle, degrees clockwise from east with y going down.</summary>
    private static PointF OnHead(float degrees) => new(
        HeadX + HeadR * MathF.Cos(degrees * MathF.PI / 180),
        HeadY + HeadR * MathF.Sin(degrees * MathF.PI / 180));

    private static PointF Mirror(PointF p) => new(2 * HeadX - p.X, p.Y);

    /// <summary>Rotate a point about another, in the downward-y frame the angles above live in.</summary>
    private static PointF Rotate(PointF p, PointF about, float degrees)
    {
        float a = degrees * MathF.PI / 180, dx = p.X - about.X, dy = p.Y - about.Y;
        return new PointF(
            about.X + dx * MathF.Cos(a) - dy * MathF.Sin(a),
            about.Y + dx * MathF.Sin(a) + dy * MathF.Cos(a));
    }

    /// <summary>A curved edge from one point to another that passes through the tip halfway along.</summary>
    private static void EarEdge(GraphicsPath path, PointF from, PointF tip, PointF to)
    {
        var bow = new PointF(2 * tip.X - (from.X + to.X) / 2, 2 * tip.Y - (from.Y + to.Y) / 2);
        path.AddBezier(from, Lerp(from, bow, 2f / 3), Lerp(to, bow, 2f / 3), to);
    }

    /// <summary>The head's outline — a capsule with an ear on either side, the left ear's tip turned by the twitch.</summary>
    private static GraphicsPath Head(float twitch)
    {
        var A = OnHead(EarOuter);                               // base, outer edge
        var B = OnHead(EarInner);                               // base, inner edge
        var tip = Rotate(EarTip, Lerp(A, B, 0.5f), -twitch);    // the tip turns about the base's midpoint

        var dome = new RectangleF(HeadX - HeadR, HeadY - HeadR, 2 * HeadR, 2 * HeadR);
        var path = new GraphicsPath();
        path.AddLine(HeadX - HeadR, HeadY + 6f, HeadX - HeadR, HeadY);
        path.AddArc(dome, 180, 10);                            // dome to A — 190°
        EarEdge(path, A, tip, B);                              // ear, to B — 245°
        path.AddArc(dome, EarInner, 50);                       // dome to −B — 295°
        EarEdge(path, Mirror(B), Mirror(EarTip), Mirror(A));    // the mirrored ear — 295°→350°
        path.AddArc(dome, 350, 10);                            // dome to 0°
        path.AddLine(HeadX + HeadR, HeadY, HeadX + HeadR, HeadY + 6f);
        path.AddArc(HeadX - HeadR, HeadY + 6f - HeadR, 2 * HeadR, 2 * HeadR, 0, 180);   // the rounded bottom
        path.CloseFigure();
        return path;
    }

    /// <summary>The inner ears: each ear's outer edge shrunk to 0.42 about the ear's centre.</summary>
    private static void InnerEars(Graphics g, Brush brush)
    {
        var A = OnHead(EarOuter);
        var B = OnHead(EarInner);
        var centre = new PointF((A.X + B.X + EarTip.X) / 3, (A.Y + B.Y + EarTip.Y) / 3);
        const float scale = 0.42f;
        PointF Shrink(PointF p) => Lerp(centre, p, scale);
        foreach (bool right in new[] { false, true })
        {
            PointF M(PointF p) => right ? Mirror(p) : p;
            using var path = new GraphicsPath();
            EarEdge(path, M(Shrink(A)), M(Shrink(EarTip)), M(Shrink(B)));
            path.CloseFigure();
            g.FillPath(brush, path);
        }
    }

    /// <summary>The microphone: the head, the cradle arc under it, the stand and its foot.</summary>
    private static void Microphone(Graphics g, Brush? fill, Pen pen, float twitch = 0)
    {
        using (var head = Head(twitch))
        {
            if (fill is not null) g.FillPath(fill, head);
            g.DrawPath(pen, head);
        }
        g.DrawArc(pen, HeadX - 7.5f, HeadY - 1.5f, 15f, 15f, 0, 180);
        g.DrawLine(pen, HeadX, 22.5f, HeadX, 28.5f);
        g.DrawLine(pen, HeadX - HeadR, 28.5f, HeadX + HeadR, 28.5f);
    }

    /// <summary>A vertical capsule whose round ends are as wide as it is.</summary>
    private static GraphicsPath Capsule(float x, float y, float width, float height)
    {
        var p = new GraphicsPath();
        p.AddArc(x, y, width, width, 180, 180);
        p.AddArc(x, y + height - width, width, width, 0, 180);
        p.CloseFigure();
        return p;
    }

    /// <summary>The star with its soft halo, and a smaller star below it. Each fill is given the star's bounds and its opacity.</summary>
    private static void Sparkles(Graphics g, Twinkle t, Func<RectangleF, float, Brush> fill, Color glow, Pen? edge)
    {
        const float cx = 25, cy = 8;    // upper right of the head
        if (t.Glow > 0.05f) Glow(g, glow, cx, cy, 7.5f * t.Big, t.Glow);
        using (var star = Star(cx, cy, 6 * t.Big))
        {
            if (t.Rotation != 0)   // about its centre
            using (var matrix = new Matrix()) { matrix.RotateAt(t.Rotation, new PointF(cx, cy)); star.Transform(matrix); }
            Paint(g, star, fill, 1, edge);
        }
        using (var small = Star(28.6f, 17.8f, 2.6f * t.Small))
            Paint(g, small, fill, t.SmallAlpha, edge);
    }
    private static void Paint(Graphics g, GraphicsPath path, Func<RectangleF, float, Brush> fill, float alpha, Pen? edge)
    {
        using (var brush = fill(path.GetBounds(), alpha)) g.FillPath(brush, path);
        if (edge is not null) g.DrawPath(edge, path);
    }

    /// <summary>A four-pointed star: each edge bows in toward a point pulled to k of the radius from the centre.</summary>
    private static GraphicsPath Star(float cx, float cy, float r, float k = 0.3f)
    {
        float q = r * k;
        var pts = new[]
        {
            new PointF(cx, cy - r), new PointF(cx + r, cy), new PointF(cx, cy + r), new PointF(cx - r, cy),
        };
        var pull = new[]
        {
            new PointF(cx + q, cy - q), new PointF(cx + q, cy + q), new PointF(cx - q, cy + q), new PointF(cx - q, cy - q),
        };
        var path = new GraphicsPath();
        for (int i = 0; i < 4; i++)
        {
            var from = pts[i];
            var bow = pull[i];
            var to = pts[(i + 1) % 4];
            path.AddBezier(from, Lerp(from, bow, 2f / 3), Lerp(to, bow, 2f / 3), to);
        }
        path.CloseFigure();
        return path;
    }

    private static PointF Lerp(PointF from, PointF to, float t) =>
        new(from.X + (to.X - from.X) * t, from.Y + (to.Y - from.Y) * t);

    /// <summary>The radial glow behind the star, fading to nothing at its edge.</summary>
    private static void Glow(Graphics g, Color c, float cx, float cy, float r, float strength)
    {
        using var path = new GraphicsPath();
        path.AddEllipse(cx - r, cy - r, 2 * r, 2 * r);
        using var brush = new PathGradientBrush(path)
        {
            CenterPoint = new PointF(cx, cy),
            CenterColor = Fade(c, 0.65f * strength),
            SurroundColors = new[] { Fade(c, 0) },
        };
        g.FillPath(brush, path);
    }

    /// <summary>Three dots swelling in turn over the cycle, each a little behind the last; still dots at rest.</summary>
    private static void Dots(Graphics g, Color c, double? phase)
    {
        for (int i = 0; i < 3; i++)
        {
            double beat = phase is { } p ? Math.Max(0, Math.Sin(2 * Math.PI * (p - i * 0.16))) : 0.6;
            float r = 2 * (float)(0.85 + 0.25 * beat);
            using var brush = new SolidBrush(Fade(c, (float)(0.55 + 0.45 * beat)));
            g.FillEllipse(brush, 20.8f + i * 4.2f - r, 28f - r, 2 * r, 2 * r);
        }
    }

    /// <summary>The error mark: a warning triangle with an exclamation mark.</summary>
    private static void Warning(Graphics g, Color c)
    {
        var points = new[] { new PointF(25.2f, 17.4f), new PointF(31.4f, 29.4f), new PointF(19f, 29.4f) };
        using (var brush = new SolidBrush(c))
        using (var edge = new Pen(c, 1.2f) { LineJoin = LineJoin.Round })
        {
            g.FillPolygon(brush, points);
            g.DrawPolygon(edge, points);
        }
        // The exclamation mark in dark ink on the filled triangle.
        var mark = Rgb(0x1A1A1A);
        using (var bang = new Pen(mark, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawLine(bang, 25.2f, 21.6f, 25.2f, 25.2f);
        using var dot = new SolidBrush(mark);
        g.FillEllipse(dot, 24.25f, 26.45f, 1.9f, 1.9f);
    }
}
