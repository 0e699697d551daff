/*
 * Builds a fixed vector drawing of a small room as a WPF Canvas, animates its lighting, and
 * supplies the brush and geometry helpers it is drawn with. The House constructor adds each piece
 * to Children in back-to-front order, so later shapes cover earlier ones, and only the Stage layer
 * is lifted above the rest with a ZIndex. It keeps references to the attic lamp, the light shaft,
 * its floor pool, the garland and the dust motes. Animate recomputes their opacity and positions
 * on each call from a time value and the shared Lights level. Paint freezes every brush and
 * geometry it builds, so the static window shape can be reused as a wall hole, a clip and a frame
 * outline.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Weldevo.App.Room;

/// <summary>
/// The small house the mascot lives in: a gabled room with an attic lamp, an arched
/// night window, a garland of star lights, a door on the right wall, a plank floor
/// with a round rug and a shaft of light, and a stage layer holding a seat cushion.
/// </summary>
internal sealed class House : Canvas
{
    public const double RoomWidth = 400, RoomHeight = 420;
    public const double MoonRadius = 15;

    /// <summary>
    /// These three are kept only so Animate can change their opacity on each call.
    /// </summary>
    private readonly Path _attic;
    private readonly Path _shaft;
    private readonly Path _pool;
    /// <summary>
    /// Holds two entries per garland light, its star and its glow, sharing the seed i * 1.7 so both
    /// flicker together; nine lights give 18 entries.
    /// </summary>
    private readonly List<(Path Shape, double Seed)> _garland = [];
    /// <summary>
    /// Fx picks the mote's starting column and Fy its starting point along the fall, both in [0,
    /// 1). Speed is falls per unit of time, from 0.02 to 0.05, and Phase offsets its sway and
    /// twinkle.
    /// </summary>
    private readonly List<(Ellipse Mote, double Fx, double Fy, double Speed, double Phase)> _motes = [];

    /// <summary>Arched window opening in the back wall.</summary>
    public static readonly Geometry WindowShape = Paint.Geo(
        "M 64,262 L 64,176 A 60,60 0 0 1 184,176 L 184,262 Z");
    /// <summary>Center of the window sky.</summary>
    public static readonly Point WindowCenter = new(124, 196);
    /// <summary>Where the moon sits in the window sky.</summary>
    public static readonly Point MoonAt = new(158, 150);
    /// <summary>Walkable area of the plank floor: (44,318)–(356,396).</summary>
    public static readonly Rect Floor = new(44, 318, 312, 78);
    /// <summary>Where the seat cushion sits on the floor.</summary>
    public static readonly Point CushionAt = new(200, 350);
    /// <summary>Opening of the door on the right wall.</summary>
    public static readonly Rect DoorRect = new(296, 160, 60, 140);

    /// <summary>
    /// This is the door canvas's RenderTransform, so changing its X or Y moves every door part
    /// together and leaves the rest of the room still.
    /// </summary>
    public TranslateTransform DoorShake { get; } = new();
    /// <summary>
    /// Animate multiplies every animated opacity by this level, and it also decides how many
    /// garland lights are on.
    /// </summary>
    public double Lights { get; set; } = 1;

    public House()
    {
        Width = RoomWidth;
        Height = RoomHeight;
        // The roof eave drawn last reaches from x -6 to 406, past the 400-wide canvas, so clipping
        // to bounds would cut it off.
        ClipToBounds = false;

        // --- Roof gable ---
        Children.Add(Paint.Shape("M 12,92 L 200,22 L 388,92 Z", Paint.Solid(0x211C4D), null, 0));

        // Attic lamp in the gable.
        _attic = Paint.Oval(200, 64, 13, 13, Paint.Glow(Paint.Rgb(0xFFC83D), 0.85), null, 0);
        // The wide faint halo is added first, then the bright core, then the ring and cross, so
        // the lamp's frame is drawn over its light.
        Children.Add(Paint.Oval(200, 64, 26, 26, Paint.Glow(Paint.Rgb(0xFFC83D), 0.18), null, 0));
        Children.Add(_attic);
        Children.Add(Paint.Oval(200, 64, 13, 13, null, Paint.Solid(0x6E62C4), 3));
        Children.Add(Paint.Line("M 187,64 L 213,64 M 200,51 L 200,77", Paint.Solid(0x6E62C4), 2));

        // WPF reads StrokeDashArray values as multiples of the stroke thickness.
        static DoubleCollection DashArray(params double[] values)
        {
            DoubleCollection result = [];
            foreach (var value in values) result.Add(value);
            return result;
        }

        // --- Back wall with the window cut out ---
        var wall = new GeometryGroup { FillRule = FillRule.EvenOdd };
        // With EvenOdd fill, the window shape lying inside the wall rectangle becomes a hole in
        // the wall.
        wall.Children.Add(new RectangleGeometry(new Rect(22, 92, 356, 212)));
        wall.Children.Add(WindowShape);
        wall.Freeze();
        Children.Add(new Path { Data = wall, Fill = Paint.Vertical(
            (0, Paint.Rgb(0x2E2966)), (1, Paint.Rgb(0x221D4F))) });

        // Wallpaper stripes, kept off the window.
        var grid = new GeometryGroup();
        // Stripes are 7 wide and repeat every 22 units from x 34; the last start below 378 is 364,
        // which gives 16 stripes.
        for (var x = 34.0; x < 378; x += 22)
            grid.Children.Add(new RectangleGeometry(new Rect(x, 92, 7, 212)));
        var gridClip = new CombinedGeometry(GeometryCombineMode.Exclude, grid, WindowShape);
        gridClip.Freeze();
        Children.Add(new Path { Data = gridClip, Fill = Paint.Solid(0xFFFFFF, 7) });

        // Birds fly across the window sky, clipped to the opening.
        BirdLayer = new Canvas { Clip = WindowShape, ClipToBounds = false };
        // BirdLayer is added after the wall and before the branches and frame, so birds pass
        // behind those. It sits at the canvas origin, so its children use room coordinates.
        Children.Add(BirdLayer);

        // Faint branch silhouettes in front of the birds.
        var branch = Paint.Solid(0xFFFFFF, 16);
        Children.Add(new Path
        {
            Data = Paint.Geo("M 80,250 L 128,140 L 140,140 L 92,250 Z M 100,250 L 150,136 L 154,136 L 104,250 Z"),
            Fill = branch, Clip = WindowShape,
        });

        // Window frame and its crossbars.
        var cream = Paint.Solid(0xD9D0F5);
        Children.Add(new Path { Data = WindowShape, Stroke = cream, StrokeThickness = 7 });
        Children.Add(Paint.Line("M 124,116 L 124,262 M 64,204 L 184,204", cream, 4));

        // Sill under the window.
        Children.Add(Paint.Shape("M 52,262 L 196,262 L 196,270 L 52,270 Z", Paint.Solid(0xCFC4F0), null, 0));
        Children.Add(Paint.Shape("M 56,270 L 192,270 L 188,275 L 60,275 Z", Paint.Solid(0x8D82C0, 160), null, 0));

        // Garland of star lights strung across the wall; Animate lights them in sequence.
        Children.Add(Paint.Line("M 26,102 Q 200,138 374,102", Paint.Solid(0x9A8FE0, 120), 1.2));
        // Light i sits at t = (i + 0.5) / 9 on the wire's quadratic curve, whose x works out
        // linear, 26 + 348t, and whose y is 102 + 2t(1 - t)·36. Each star then hangs 4 below that
        // point; for i = 4, t = 0.5 gives (200, 120), the lowest point.
        for (var i = 0; i < 9; i++)
        {
            var t = (i + 0.5) / 9;
            var bx = 26 + 348 * t;
            var by = 102 + 2 * t * (1 - t) * 36;
            var glow = Paint.Oval(bx, by + 4, 9, 9, Paint.Glow(Paint.Rgb(0xFFC83D), 0.5), null, 0);
            var gem = new Path { Data = Paint.Star(bx, by + 4, 5.2, 0.30),
                Fill = Paint.Linear(new Point(0, 1),
                    (0, Paint.Rgb(0xFFF2A8)), (1, Paint.Rgb(0xFFB61A))) };
            Children.Add(glow); Children.Add(gem);
            _garland.Add((gem, i * 1.7));
            _garland.Add((glow, i * 1.7));
        }

        // --- Door on the right wall; DoorShake jiggles it ---
        var door = new Canvas { RenderTransform = DoorShake };
        // The inner panel added next spans 296,160 to 356,300, the same area as DoorRect.
        door.Children.Add(Paint.Shape(
            "M 290,302 L 290,166 Q 290,154 302,154 L 350,154 Q 362,154 362,166 L 362,302 Z",
            Paint.Solid(0x6B5CB4), null, 0));
        door.Children.Add(Paint.Shape(
            "M 296,302 L 296,170 Q 296,160 306,160 L 346,160 Q 356,160 356,170 L 356,302 Z",
            Paint.Vertical((0, Paint.Rgb(0x52428A)), (1, Paint.Rgb(0x433572)))));
        door.Children.Add(Paint.Shape("M 304,176 L 348,176 L 348,222 L 304,222 Z M 304,232 L 348,232 L 348,290 L 304,290 Z",
            null, Paint.Solid(0x5F4E9C), 2));
        door.Children.Add(Paint.Oval(345, 240, 4.2, 4.2,
            Paint.Linear(new Point(0, 1), (0, Paint.Rgb(0xFFF2A8)), (1, Paint.Rgb(0xFFB61A)))));
        door.Children.Add(Paint.Shape("M 296,170 Q 296,160 306,160 L 346,160 Q 356,160 356,170",
            null, Paint.Solid(0xFFFFFF, 26), 1.5));
        Children.Add(door);

        // --- Plank floor ---
        Children.Add(Paint.Shape("M 22,296 L 378,296 L 378,304 L 22,304 Z", Paint.Solid(0x3B3478), null, 0));
        Children.Add(Paint.Shape("M 22,304 L 378,304 L 378,398 L 22,398 Z",
            Paint.Vertical((0, Paint.Rgb(0x352A58)), (1, Paint.Rgb(0x2A2046)))));
        var plank = Paint.Solid(0x1F1838, 200);
        foreach (var y in new[] { 317, 333, 352, 375 })
            Children.Add(Paint.Line($"M 22,{y} L 378,{y}", plank, 1.2));
        // The vertical joints in each row between seams sit at different x than the rows next to
        // them.
        foreach (var (x, y1, y2) in new[] { (90, 304, 317), (230, 304, 317), (150, 317, 333), (320, 317, 333),
            (60, 333, 352), (260, 333, 352), (180, 352, 375), (340, 352, 375), (110, 375, 398), (290, 375, 398) })
            Children.Add(Paint.Line($"M {x},{y1} L {x},{y2}", plank, 1.2));

        // --- Round rug with a glow beneath and a dashed edge ---
        _pool = Paint.Oval(214, 372, 118, 22, Paint.Glow(Paint.Rgb(0xC8CCFF), 0.2), null, 0);
        // The pool is centered at x 214, the middle of the shaft's bottom edge (112 to 316 at y
        // 384), and goes in before the rug so the rug covers part of it.
        Children.Add(_pool);
        Children.Add(Paint.Oval(200, 364, 124, 25, Paint.Solid(0x4E377E)));
        Children.Add(Paint.Oval(200, 364, 114, 20, null, Paint.Solid(0x8D72CA, 150), 1.6));
        var track = Paint.Oval(200, 364, 124, 25, null, Paint.Solid(0xB7A4E8, 90), 3);
        // With thickness 3, this gives dashes 1.2 long and gaps 3.6 long.
        track.StrokeDashArray = DashArray(0.4, 1.2);
        Children.Add(track);

        // --- Shaft of light falling from the window onto the floor ---
        _shaft = Paint.Shape("M 66,262 L 182,262 L 316,384 L 112,384 Z",
            Paint.Linear(new Point(0.3, 1),
                (0, Paint.Rgb(0xC8CCFF, 52)), (0.75, Paint.Rgb(0xC8CCFF, 16)), (1, Paint.Rgb(0xC8CCFF, 0))));
        // The shaft is added after the rug, so its light lies over it.
        Children.Add(_shaft);

        // --- Dust motes drifting down that shaft ---
        var rnd = new Random(8);
        // Random has a constant seed, so the twelve motes get the same columns, speeds and phases
        // on every run.
        for (var i = 0; i < 12; i++)
        {
            var m = new Ellipse { Width = 2.2, Height = 2.2,
                Fill = Paint.Solid(0xE6E8FF, 200) };
            Children.Add(m);
            _motes.Add((m, rnd.NextDouble(), rnd.NextDouble(), 0.02 + 0.03 * rnd.NextDouble(),
                rnd.NextDouble() * 6.28));
        }

        // --- Stage layer for props and occupants, above the room ---
        Stage = new Canvas();
        // ZIndex 1 puts Stage above every other child, which all keep ZIndex 0, including the
        // foreground frame added after it.
        SetZIndex(Stage, 1);
        Children.Add(Stage);
        // Seat cushion on the floor with two pegs, depth-sorted by its y.
        var cushion = new Canvas();
        cushion.Children.Add(Paint.Oval(0, 3, 68, 15, Paint.Solid(0x3E3290)));
        cushion.Children.Add(Paint.Oval(0, -1, 66, 14, Paint.Vertical(
            (0, Paint.Rgb(0x7464DA)), (1, Paint.Rgb(0x5747B8)))));
        cushion.Children.Add(Paint.Oval(0, -5, 58, 9.5, Paint.Vertical(
            (0, Paint.Rgb(0x9D90F0)), (1, Paint.Rgb(0x7E6EE0)))));
        cushion.Children.Add(Paint.Line("M -42,-7 Q 0,-14 42,-7", Paint.Solid(0xFFFFFF, 40), 1.4));
        foreach (var cx in new[] { -66.0, 66 })
        {
            cushion.Children.Add(Paint.Oval(cx, 2, 3.4, 3.4, Paint.Solid(0xFFC83D)));
            // Each peg's leg leans outward: for cx = -66 it runs to (-68, 11), and for 66 it runs
            // to (68, 11).
            cushion.Children.Add(Paint.Line($"M {cx},4 L {cx + (cx < 0 ? -2 : 2)},11", Paint.Solid(0xFFC83D), 1.6));
        }
        // The cushion is drawn around its own origin, and this transform moves it into place.
        cushion.RenderTransform = new TranslateTransform(CushionAt.X, CushionAt.Y);
        // Within Stage this ZIndex is 350 - 30 = 320, so Stage siblings with a higher ZIndex draw
        // over the cushion.
        SetZIndex(cushion, (int)CushionAt.Y - 30);
        Stage.Children.Add(cushion);

        // --- Foreground frame: side posts, threshold, roof eave and chimney ---
        var p = Paint.Solid(0x4C419A);
        var ed = Paint.Solid(0x7366CC);
        // The frame is the last of the ZIndex-0 children, so the posts, threshold and eave hide
        // the edges of the wall, door and floor beneath them.
        Children.Add(Paint.Shape(
            "M 12,92 L 22,92 L 22,398 L 12,398 Z M 378,92 L 388,92 L 388,398 L 378,398 Z", p, null, 0));
        Children.Add(Paint.Shape("M 10,398 L 390,398 L 390,408 L 10,408 Z", p, null, 0));
        Children.Add(Paint.Shape("M 10,408 L 390,408 L 386,413 L 14,413 Z", Paint.Solid(0x2B2462), null, 0));
        Children.Add(Paint.Line("M 10,398.6 L 390,398.6", ed, 1.2));
        Children.Add(Paint.Shape("M -6,96 L 200,10 L 406,96 L 392,104 L 200,28 L 8,104 Z",
            Paint.Vertical((0, Paint.Rgb(0x4A3D96)), (1, Paint.Rgb(0x33297A)))));
        Children.Add(Paint.Line("M -4,95 L 200,11 L 404,95", Paint.Solid(0x8577E6), 1.8));
        Children.Add(Paint.Shape("M 300,40 L 300,22 L 326,22 L 326,52 Z", Paint.Solid(0x3A2F7E), null, 0));
        Children.Add(Paint.Shape("M 296,18 L 330,18 L 330,24 L 296,24 Z", Paint.Solid(0x5B4DB0), null, 0));
    }

    public System.Windows.Controls.Canvas BirdLayer { get; }
    public System.Windows.Controls.Canvas Stage { get; }

    /// <summary>
    /// Each value comes from now and Lights alone, with no state kept between calls, so a frame can
    /// be computed for any now.
    /// </summary>
    public void Animate(double now)
    {
        foreach (var (g, seed) in _garland)
        {
            // Since seed / 1.7 is the light index i, light i fades in as Lights goes from i/10 to
            // (i+1)/10. At Lights 0.45, lights 0 to 3 are full, light 4 is at half and the rest
            // are off; all nine are on from 0.9.
            var on = Math.Clamp(Lights * 10 - seed / 1.7, 0, 1);
            g.Opacity = on * (0.72 + 0.28 * Math.Sin(now * 2.1 + seed));
        }
        _attic.Opacity = Lights * (0.85 + 0.15 * Math.Sin(now * 0.9));
        // The shaft and the pool share one value, so the patch on the floor always matches the
        // beam.
        _shaft.Opacity = _pool.Opacity = Lights * (0.9 + 0.1 * Math.Sin(now * 0.37));
        foreach (var (mote, fx, fy, speed, phase) in _motes)
        {
            // f is the mote's progress down the shaft, in [0, 1). Adding 1 and taking % 1 again
            // keeps it non-negative for negative now, since C# % keeps the sign of the dividend.
            var f = ((fy + now * speed) % 1 + 1) % 1;
            // A mote moves 112 to the right while it falls 112, following the shaft's slant, and
            // sways up to 6 either way. For example, f = 0.5 puts it 56 right of its starting
            // column at y 322.
            var x = Ease.Lerp(72, 190, fx) + f * 112 + 6 * Math.Sin(now * 0.7 + phase);
            var y = 266 + f * 112;
            Canvas.SetLeft(mote, x); Canvas.SetTop(mote, y);
            // sin(πf) is 0 at the top and bottom of the fall and 1 halfway, so motes fade in and
            // out rather than appearing suddenly.
            mote.Opacity = Lights * Math.Sin(Math.PI * f) * (0.5 + 0.5 * Math.Sin(now * 1.3 + phase));
        }
    }
}

/// <summary>Small WPF paint/geometry helpers shared by the room layer.</summary>
internal static class Paint
{
    /// <summary>
    /// The value is read as 0xRRGGBB, so 0xFFC83D gives R 255, G 200 and B 61.
    /// </summary>
    public static Color Rgb(uint rgb, byte alpha = 255) =>
        Color.FromArgb(alpha, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>
    /// This replaces the color's alpha rather than scaling it; the value is clamped to 0–1 and
    /// rounded, so 0.5 gives 128.
    /// </summary>
    public static Color WithAlpha(Color c, double alpha) =>
        Color.FromArgb((byte)Math.Round(255 * Math.Clamp(alpha, 0, 1)), c.R, c.G, c.B);

    /// <summary>
    /// A frozen brush is immutable, so one instance can be shared by many shapes, and setting its
    /// properties later throws.
    /// </summary>
    public static SolidColorBrush Solid(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    public static SolidColorBrush Solid(uint rgb, byte alpha = 255) => Solid(Rgb(rgb, alpha));

    public static LinearGradientBrush Linear(Point end,
        params (double Offset, Color Color)[] stops)
    {
        // EndPoint is relative to the filled shape's bounding box, so (0, 1) runs top to bottom
        // and (0.3, 1) leans slightly right.
        var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = end };
        foreach (var (offset, color) in stops) b.GradientStops.Add(new GradientStop(color, offset));
        b.Freeze();
        return b;
    }

    public static LinearGradientBrush Vertical(params (double Offset, Color Color)[] stops) =>
        Linear(new Point(0, 1), stops);

    /// <summary>Radial gradient fading from <paramref name="c"/> to fully transparent.</summary>
    public static RadialGradientBrush Glow(Color c, double alpha = 1)
    {
        var b = new RadialGradientBrush();
        // The middle stop falls to 45% of the alpha. With alpha 0.85, the three stops are 217, 98
        // and 0.
        b.GradientStops.Add(new GradientStop(WithAlpha(c, alpha), 0));
        b.GradientStops.Add(new GradientStop(WithAlpha(c, alpha * 0.45), 0.45));
        b.GradientStops.Add(new GradientStop(WithAlpha(c, 0), 1));
        b.Freeze();
        return b;
    }

    public static Geometry Geo(string data) { var g = Geometry.Parse(data); g.Freeze(); return g; }

    /// <summary>
    /// Round joins and caps soften stroked corners and line ends; at the default thickness 0, no
    /// stroke is drawn.
    /// </summary>
    public static Path Shape(string data, Brush? fill, Brush? stroke = null, double thickness = 0) =>
        new()
        {
            Data = Geo(data), Fill = fill, Stroke = stroke, StrokeThickness = thickness,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
        };

    public static Path Line(string data, Brush stroke, double thickness) =>
        Shape(data, null, stroke, thickness);

    /// <summary>
    /// rx and ry are radii, so Oval(200, 64, 13, 13) is 26 across.
    /// </summary>
    public static Path Oval(double cx, double cy, double rx, double ry,
        Brush? fill, Brush? stroke = null, double thickness = 0)
    {
        var g = new EllipseGeometry(new Point(cx, cy), rx, ry);
        g.Freeze();
        return new Path { Data = g, Fill = fill, Stroke = stroke, StrokeThickness = thickness };
    }

    /// <summary>Four-pointed sparkle star; <paramref name="k"/> sets how far the sides pinch in.</summary>
    public static Geometry Star(double cx, double cy, double r, double k = 0.3)
    {
        // Each side is a quadratic curve between two tips, bent toward a control point d = r·k out
        // along the diagonal. The curve's midpoint lands 0.25r + 0.5d from the center on each
        // axis, so r = 5.2 and k = 0.30 give d = 1.56 and a pinch of about 2.08.
        var d = r * k;
        Point[] outer = { new(cx, cy - r), new(cx + r, cy), new(cx, cy + r), new(cx - r, cy) };
        Point[] inner = { new(cx + d, cy - d), new(cx + d, cy + d), new(cx - d, cy + d), new(cx - d, cy - d) };
        var fig = new PathFigure { StartPoint = outer[0], IsClosed = true };
        for (var i = 0; i < 4; i++)
            fig.Segments.Add(new QuadraticBezierSegment(inner[i], outer[(i + 1) % 4], true));
        var g = new PathGeometry([fig]);
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Both helpers return the same element, so placement and a transform can be chained onto a
    /// freshly built shape.
    /// </summary>
    public static T At<T>(this T e, double left, double top) where T : UIElement
    {
        Canvas.SetLeft(e, left); Canvas.SetTop(e, top);
        return e;
    }

    public static T With<T>(this T e, Transform transform) where T : UIElement
    {
        e.RenderTransform = transform;
        return e;
    }
}
