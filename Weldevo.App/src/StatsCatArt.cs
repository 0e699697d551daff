/*
 * Draws one of fifteen reading-cat pictures into a square bitmap and frames it on what was
 * actually painted. Render first paints the level once into a large probe bitmap, so DrawnBounds
 * can find the opaque pixels and turn them back into canvas units. Render then paints the level a
 * second time with a transform that centres and scales those bounds into the requested size. Each
 * paint calls Draw, which builds a new element tree, so the two passes never share elements. Draw
 * adds book piles and sparkles before the readers, so the cats sit in front of them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Weldevo.App.Room;

namespace Weldevo.App;

/// <summary>
/// The cat art on the stats card: one picture per level, readers and book piles built from
/// CatRig and the room's shapes, drawn into a square bitmap of its own.
/// </summary>
internal static class StatsCatArt
{
    /// <summary>
    /// Number of pictures; Render clamps any level into 1..Levels, so level 0 draws level 1 and
    /// level 99 draws level 15.
    /// </summary>
    public const int Levels = 15;

    /// <summary>The reader's side of the card's 100 px canvas.</summary>
    private const double Canvas = 100;

    /// <summary>Room left between the drawing and the edge of the bitmap, as a share of its side.</summary>
    private const double Margin = 1.0 / 32;

    /// <summary>How far the art may grow past the canvas's own size.</summary>
    private const double MaxGrow = 1.15;

    /// <summary>Renders one level to a square bitmap, the cat sized and centred on what it drew.</summary>
    public static BitmapSource Render(int level, int size)
    {
        // Draw's default case covers level 15, so after this clamp every value reaches a real
        // picture.
        level = Math.Clamp(level, 1, Levels);

        // Measured at a fixed scale and mapped so the drawn shape fills the allowance.
        var measured = DrawnBounds(level);
        // Worked example for size 200: pad is 6.25 and available is 187.5. A measured 80 by 60
        // shape gives min(2.34, 3.125, 2.3), so the MaxGrow cap of 2.3 wins and small art is not
        // blown up past 115% of the canvas.
        double pad = size * Margin;
        double available = size - 2 * pad;
        double scale = Math.Min(Math.Min(available / measured.Width, available / measured.Height),
                                MaxGrow * size / Canvas);
        // The translation moves the centre of the measured box to the bitmap centre. For size 200
        // and scale 2.3, a box centred at canvas x 50 lands at 100 - 50 * 2.3 = -15, which is
        // where canvas x 0 sits.
        return Paint(level, size, size, new MatrixTransform(
            scale, 0, 0, scale,
            size / 2 - (measured.X + measured.Width / 2) * scale,
            size / 2 - (measured.Y + measured.Height / 2) * scale));
    }

    /// <summary>
    /// Returns the painted area in canvas units, which may start below 0 or run past 100 when parts
    /// of the drawing spill off the canvas.
    /// </summary>
    private static Rect DrawnBounds(int level)
    {
        // At a scale of 4, the 100-unit canvas takes 400 px, and the 200 px offset leaves a 200 px
        // border on every side. Art anywhere from canvas -50 to 150 is still caught.
        const int probe = 800;
        var bitmap = Paint(level, probe, probe, new MatrixTransform(4, 0, 0, 4, 200, 200));
        var pixels = new byte[probe * probe * 4];
        // The stride is one row of Pbgra32 pixels, four bytes each, so pixel (x, y) starts at (y *
        // probe + x) * 4.
        bitmap.CopyPixels(pixels, probe * 4, 0);

        int left = probe, right = -1, top = probe, bottom = -1;
        for (int y = 0; y < probe; y++)
        for (int x = 0; x < probe; x++)
        {
            // Byte 3 of each Pbgra32 pixel is alpha. Pixels with alpha at or below 25 are skipped,
            // so faint antialiasing does not widen the box.
            if (pixels[(y * probe + x) * 4 + 3] <= 25) continue;
            left = Math.Min(left, x); right = Math.Max(right, x);
            top = Math.Min(top, y); bottom = Math.Max(bottom, y);
        }

        // When nothing is opaque, the whole canvas is used, which keeps Render from dividing by a
        // zero width.
        if (right < 0) return new Rect(0, 0, Canvas, Canvas);
        // This undoes the probe transform: a pixel p maps back to canvas (p - 200) / 4 = p / 4 -
        // 50. The + 1 counts the last column or row itself.
        return new Rect(
            left / 4.0 - Canvas / 2, top / 4.0 - Canvas / 2,
            (right - left + 1) / 4.0, (bottom - top + 1) / 4.0);
    }

    /// <summary>
    /// Hosts a new drawing in a canvas the size of the bitmap and lays it out before rendering.
    /// Without Measure and Arrange the elements would have no size or position when rendered.
    /// </summary>
    private static RenderTargetBitmap Paint(int level, int width, int height, Transform transform)
    {
        var drawn = Draw(level);
        drawn.Width = drawn.Height = Canvas;
        drawn.RenderTransform = transform;
        var root = new Canvas { Width = width, Height = height };
        root.Children.Add(drawn);
        root.Measure(new Size(width, height));
        root.Arrange(new Rect(0, 0, width, height));
        // At 96 DPI one layout unit is one pixel, so width and height are both the pixel size and
        // the size in layout units.
        var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(root);
        // Frozen bitmaps are immutable and can be used from threads other than the one that
        // created them.
        target.Freeze();
        return target;
    }

    // ---- The ladder ----

    private enum Reading { Sit, Prone, Curl, Back }
    /// <summary>
    /// Prop.Slip and Prop.Page draw a loose sheet. Prop.Booklet is an enlarged open book with a
    /// fixed cover. Prop.Open is an open book in the reader's cover colour.
    /// </summary>
    private enum Prop { None, Slip, Page, Booklet, Open }

    /// <summary>
    /// Cover colours are always chosen modulo Covers.Length, so any number of entries works.
    /// </summary>
    private static readonly Color[] Covers =
    {
        Room.Paint.Rgb(0xC8553D), Room.Paint.Rgb(0x3D7EA6), Room.Paint.Rgb(0x6A9A4E),
        Room.Paint.Rgb(0xE9A23B), Room.Paint.Rgb(0x8C6A9E), Room.Paint.Rgb(0x2F8F86), Room.Paint.Rgb(0xD9796B),
    };
    private static readonly Color Paper = Room.Paint.Rgb(0xFFFBF2);
    private static readonly Color PaperShade = Room.Paint.Rgb(0xEFE4D0);
    private static readonly Color Gold = Room.Paint.Rgb(0xF5B82E);
    /// <summary>
    /// Short aliases so the level table reads compactly.
    /// </summary>
    private static readonly Coat Cream = Coat.Cream, Orange = Coat.Orange,
        Midnight = Coat.Midnight, Blue = Coat.Blue;

    /// <summary>
    /// Each case adds shapes in paint order, so later children cover earlier ones. Readers on a
    /// pile have a y that matches the pile's top: at level 6, two 10-high books reach 97 - 20 = 77,
    /// and at level 13 six rows of 8.5 reach 97 - 51 = 46.
    /// </summary>
    private static Canvas Draw(int level)
    {
        var pile = new Canvas();
        // Piles and sparkles use the Cream coat's outline whatever the readers' coats are.
        var edge = Room.Paint.Solid(Coat.Cream.Outline);

        switch (level)
        {
            case 1: Reader(pile, Cream, Reading.Sit, 48, 94, 0.62, Prop.Slip); break;
            case 2: Reader(pile, Cream, Reading.Sit, 48, 94, 0.62, Prop.Page); break;
            case 3: Reader(pile, Cream, Reading.Prone, 36, 90, 0.56, Prop.Booklet); break;
            case 4:
                Reader(pile, Orange, Reading.Curl, 78, 94, 0.46, Prop.Open);
                Reader(pile, Cream, Reading.Sit, 30, 94, 0.54, Prop.Open);
                break;
            case 5:
                Stack(pile, edge, 34, 1, 11, 46, 0);
                Reader(pile, Cream, Reading.Sit, 34, 86, 0.60, Prop.Open);
                Reader(pile, Orange, Reading.Prone, 82, 95, 0.46, Prop.Open, facing: -1);
                break;
            case 6:
                Stack(pile, edge, 34, 2, 10, 46, 1);
                Reader(pile, Cream, Reading.Sit, 34, 77, 0.56, Prop.Open);
                Reader(pile, Orange, Reading.Back, 74, 95, 0.50, Prop.Open);
                break;
            case 7:
                Stack(pile, edge, 50, 3, 9, 44, 0);
                Reader(pile, Cream, Reading.Sit, 50, 70, 0.48, Prop.Open);
                Reader(pile, Orange, Reading.Prone, 17, 96, 0.40, Prop.Open);
                Reader(pile, Midnight, Reading.Curl, 84, 96, 0.42, Prop.Open, facing: -1);
                break;
            case 8:
                Stack(pile, edge, 50, 4, 8.5, 42, 2);
                Reader(pile, Cream, Reading.Sit, 50, 63, 0.45, Prop.Open);
                Reader(pile, Midnight, Reading.Back, 16, 96, 0.40, Prop.Open);
                Reader(pile, Orange, Reading.Curl, 84, 96, 0.40, Prop.Open, facing: -1);
                break;
            case 9:
                Stack(pile, edge, 50, 5, 8.0, 40, 1);
                Reader(pile, Cream, Reading.Sit, 50, 57, 0.42, Prop.Open);
                Reader(pile, Orange, Reading.Sit, 16, 96, 0.38, Prop.Open, turn: 0.4);
                Reader(pile, Midnight, Reading.Prone, 82, 96, 0.38, Prop.Open, facing: -1);
                break;
            case 10:
                Stack(pile, edge, 82, 2, 8, 26, 4);
                Stack(pile, edge, 50, 6, 7.5, 40, 0);
                Reader(pile, Cream, Reading.Sit, 50, 52, 0.40, Prop.Open);
                Reader(pile, Midnight, Reading.Curl, 82, 81, 0.34, Prop.Open, facing: -1);
                Reader(pile, Orange, Reading.Prone, 16, 96, 0.38, Prop.Open);
                break;
            case 11:
                Stack(pile, edge, 15, 2, 7.5, 24, 3);
                Stack(pile, edge, 50, 6, 7.5, 38, 1);
                Reader(pile, Cream, Reading.Sit, 50, 52, 0.38, Prop.Open);
                Reader(pile, Orange, Reading.Sit, 15, 82, 0.32, Prop.Open, turn: 0.4);
                Reader(pile, Midnight, Reading.Back, 84, 96, 0.34, Prop.Open);
                Reader(pile, Blue, Reading.Prone, 70, 97, 0.30, Prop.Open, facing: -1);
                break;
            case 12:
                Stack(pile, edge, 15, 3, 7.0, 24, 2);
                Stack(pile, edge, 85, 2, 7.0, 24, 5);
                Stack(pile, edge, 50, 7, 7.0, 36, 0);
                Reader(pile, Cream, Reading.Sit, 50, 48, 0.36, Prop.Open);
                Reader(pile, Orange, Reading.Curl, 15, 76, 0.30, Prop.Open);
                Reader(pile, Blue, Reading.Sit, 85, 83, 0.30, Prop.Open, turn: -0.4);
                Reader(pile, Midnight, Reading.Prone, 32, 97, 0.28, Prop.Open);
                break;
            case 13:
                Mountain(pile, edge, widths: new double[] { 92, 80, 68, 56, 44, 34 });
                Reader(pile, Cream, Reading.Sit, 50, 46, 0.34, Prop.Open);
                Reader(pile, Orange, Reading.Prone, 22, 80, 0.28, Prop.Open);
                Reader(pile, Midnight, Reading.Sit, 80, 80, 0.28, Prop.Open, turn: -0.4);
                Reader(pile, Blue, Reading.Curl, 50, 97, 0.30, Prop.Open);
                break;
            case 14:
                Mountain(pile, edge, widths: new double[] { 98, 88, 78, 68, 58, 48, 38, 30 });
                Reader(pile, Cream, Reading.Sit, 50, 39, 0.32, Prop.Open);
                Reader(pile, Orange, Reading.Sit, 27, 69, 0.27, Prop.Open, turn: 0.4);
                Reader(pile, Midnight, Reading.Curl, 76, 69, 0.27, Prop.Open, facing: -1);
                Reader(pile, Blue, Reading.Prone, 20, 97, 0.27, Prop.Open);
                break;
            default:
                Sparkles(pile, edge);
                Mountain(pile, edge, widths: new double[] { 98, 90, 82, 74, 66, 58, 50, 42, 34, 28 });
                Reader(pile, Cream, Reading.Sit, 50, 34, 0.30, Prop.Open, smile: true);
                Reader(pile, Orange, Reading.Prone, 25, 62, 0.25, Prop.Open);
                Reader(pile, Midnight, Reading.Sit, 75, 62, 0.25, Prop.Open, turn: -0.4);
                Reader(pile, Blue, Reading.Curl, 66, 97, 0.27, Prop.Open, facing: -1);
                break;
        }
        return pile;
    }

    /// <summary>One reader in <paramref name="coat" />, set in <paramref name="pose" /> with what it reads.</summary>
    private static void Reader(Canvas c, Coat coat, Reading pose, double x, double y,
                               double scale, Prop prop, int facing = 1, double turn = 0,
                               bool smile = false)
    {
        // The outline brush follows this reader's coat, so its book and paws match its own edge.
        var edge = Room.Paint.Solid(coat.Outline);
        var cat = new CatRig(coat)
        {
            EarPerk = 1.0,
            Eyes = Eyes.Open,
            TailSwish = 0.30,
            TailPhase = 0.6,
            Facing = facing,
            Scale = scale,
            X = x,
            Y = y,
        };
        switch (pose)
        {
            // Pose and FromPose are set to the same value for every reading pose. Only the sitting
            // reader takes LookUp, HeadTurn and the optional open mouth.
            case Reading.Sit: cat.Pose = cat.FromPose = Pose.Front; cat.LookUp = -0.8; cat.HeadTurn = turn; cat.MouthOpen = smile; break;
            case Reading.Prone: cat.Pose = cat.FromPose = Pose.Side; cat.Crouch = 0.85; break;
            case Reading.Curl: cat.Pose = cat.FromPose = Pose.Curl; cat.EarPerk = 0.8; break;
            case Reading.Back: cat.Pose = cat.FromPose = Pose.Back; break;
        }
        // Apply runs after every property is set.
        cat.Apply();
        double d = scale;

        // On his back, the book is held up over his head, behind the cat.
        if (pose == Reading.Back && prop == Prop.Open)
            OpenBook(c, edge, x, y - 44 * d, 82 * d, 26 * d, Covers[(int)(x * 7) % Covers.Length]);

        c.Children.Add(cat);
        // A reader on its back has its book already, and it gets no second prop and no paws.
        if (pose == Reading.Back) return;

        // Where the book is, in pile space.
        var (bx, by, bw, bh) = pose switch
        {
            Reading.Sit => (x, y - 30 * d, 64 * d, 30 * d),
            Reading.Prone => (x + facing * 48 * d, y - 9 * d, 34 * d, 16 * d),
            _ => (x - 40 * d, y - 8 * d, 32 * d, 15 * d),
        };
        // Cover index is the coat key's length plus the whole part of x, modulo seven. Two readers
        // of the same coat at different x usually get different covers.
        var color = Covers[(coat.Key.Length + (int)x) % Covers.Length];

        switch (prop)
        {
            case Prop.Slip: Slip(c, edge, bx, by - 2 * d, 34 * d, 28 * d, lines: 2, angle: -4); break;
            case Prop.Page: Slip(c, edge, bx, by - 6 * d, 50 * d, 40 * d, lines: 4, angle: 3); break;
            case Prop.Booklet: OpenBook(c, edge, bx, by - 2 * d, bw * 1.2, bh * 1.1, Covers[2]); break;
            case Prop.Open: OpenBook(c, edge, bx, by, bw, bh, color); break;
        }

        // Only sitting readers get paws, laid over the book's top edge two scaled units down. They
        // sit at 34% of the book width on each side of its centre.
        if (prop != Prop.None && pose == Reading.Sit)
            Paws(c, coat, bx, by - bh / 2 + 2 * d, d, bw * 0.34);
    }

    /// <summary>Books lying in rows, one row per width from the bottom up, up to three books a row.</summary>
    private static void Mountain(Canvas c, Brush edge, double[] widths)
    {
        // Row height is capped at 8.5 and at 64 / rows, so a mountain is never taller than 64. Ten
        // rows give 6.4 each, so the top row starts at 97 - 64 = 33.
        double h = Math.Min(8.5, 64.0 / widths.Length);
        for (int i = 0; i < widths.Length; i++)
        {
            double y = 97 - (i + 1) * h;
            double w = widths[i];
            // Wide rows split into several books. A 92-wide row becomes three books of about 30.7,
            // and each is inset 0.6 on both sides, leaving a 1.2 gap between neighbours.
            int parts = w > 80 ? 3 : w > 50 ? 2 : 1;
            double piece = w / parts;
            for (int p = 0; p < parts; p++)
            {
                double x = 50 - w / 2 + p * piece;
                // wobble cycles through -1, 0 and 1 across rows and columns, so neighbouring books
                // tilt differently.
                LyingBook(c, edge, x + 0.6, y, piece - 1.2, h, Covers[(i * 3 + p) % Covers.Length],
                          wobble: (i + p) % 3 - 1);
            }
        }
    }

    /// <summary>
    /// Only the top level calls this, before the mountain, so the stars stay behind the books.
    /// </summary>
    private static void Sparkles(Canvas c, Brush edge)
    {
        var gold = Room.Paint.Solid(Gold);
        c.Children.Add(Sparkle(Room.Paint.Star(15, 18, 6.5, 0.30), gold, edge, 1.2));
        c.Children.Add(Sparkle(Room.Paint.Star(85, 12, 5.0, 0.30), gold, edge, 1.2));
        c.Children.Add(Sparkle(Room.Paint.Star(90, 34, 3.5, 0.30), gold, edge, 1.0));
        c.Children.Add(Sparkle(Room.Paint.Star(9, 38, 3.0, 0.30), gold, edge, 1.0));
    }

    // ---- The printed parts ----

    private static void Paws(Canvas c, Coat coat, double cx, double y, double scale, double spread)
    {
        var edge = Room.Paint.Solid(coat.Outline);
        // The base sizes belong to a scale of 0.8, so paws grow and shrink with the reader.
        double k = scale / 0.8;
        foreach (double x in new[] { cx - spread, cx + spread })
        {
            c.Children.Add(Room.Paint.Oval(x, y, 8.5 * k, 7 * k, Room.Paint.Solid(coat.Light), edge, 2.6 * k));
            c.Children.Add(Room.Paint.Line(F($"M {x - 2.4 * k},{y} L {x - 2.4 * k},{y + 4 * k} M {x + 2.4 * k},{y} L {x + 2.4 * k},{y + 4 * k}"), edge, 1.4 * k));
        }
    }

    /// <summary>A loose sheet of paper with lines of print, turned by <paramref name="angle" />.</summary>
    private static void Slip(Canvas c, Brush edge, double cx, double cy, double w, double h,
                             int lines, double angle)
    {
        // Rotation is about the sheet's own centre, so the tilt does not move it away from the
        // paws.
        var sheet = new Canvas { RenderTransform = new RotateTransform(angle, cx, cy) };
        sheet.Children.Add(Room.Paint.Shape(Rounded(cx - w / 2, cy - h / 2, w, h, 2.5),
            Room.Paint.Solid(Paper), edge, 2.6));
        var ink = Room.Paint.Solid(Room.Paint.WithAlpha(Cream.Ink, 0.55));
        // The first line of print is 8 below the top and the rest share h - 10. With lines of 2
        // and h of 17.36, that is scale 0.62, the gap is 3.68. Max guards against zero lines.
        double gap = (h - 10) / Math.Max(1, lines);
        for (int i = 0; i < lines; i++)
        {
            double y = cy - h / 2 + 8 + i * gap;
            // Every second line is 6 shorter, so the print looks ragged.
            double len = w - 12 - (i % 2) * 6;
            sheet.Children.Add(Room.Paint.Line(F($"M {cx - w / 2 + 6},{y} H {cx - w / 2 + 6 + len}"), ink, 1.8));
        }
        c.Children.Add(sheet);
    }

    /// <summary>An open book: the cover behind, two pages with lines of print in front.</summary>
    private static void OpenBook(Canvas c, Brush edge, double cx, double cy, double w, double h,
                                 Color color)
    {
        double left = cx - w / 2, top = cy - h / 2;
        // Outline width follows book height but stays between 0.7 and 2.6, so tiny books keep a
        // visible edge and big ones do not turn heavy.
        double thick = Math.Clamp(h / 12, 0.7, 2.6);
        // The cover reaches 2 past each side and 3 below the pages, so it shows as a rim behind
        // them.
        c.Children.Add(Room.Paint.Shape(
            F($"M {left - 2},{top + 6} Q {cx},{top + 2} {left + w + 2},{top + 6} V {top + h + 3} Q {cx},{top + h - 1} {left - 2},{top + h + 3} Z"),
            Room.Paint.Solid(color), edge, thick));
        foreach (int side in new[] { -1, 1 })
        {
            // side -1 draws the left page and side 1 the right; each page curves from the spine at
            // cx out to its outer edge.
            double outer = cx + side * w / 2;
            c.Children.Add(Room.Paint.Shape(
                F($"M {cx},{top + 4} Q {cx + side * w / 4},{top - 2} {outer},{top + 2} V {top + h - 2} Q {cx + side * w / 4},{top + h - 6} {cx},{top + h} Z"),
                Room.Paint.Solid(Paper), edge, thick * 0.85));
            var ink = Room.Paint.Solid(Room.Paint.WithAlpha(Cream.Ink, 0.45));
            for (int line = 0; line < 3; line++)
            {
                double y = top + h * 0.3 + line * h * 0.2;
                double from = cx + side * w * 0.08;
                double to = outer - side * w * 0.08;
                // Min and Max make every line run left to right on either page. The lines sit at
                // 30%, 50% and 70% of the height.
                c.Children.Add(Room.Paint.Line(F($"M {Math.Min(from, to)},{y} H {Math.Max(from, to)}"), ink, thick * 0.6));
            }
        }
    }

    /// <summary>Books lying in a pile, each shifted a little to one side.</summary>
    private static void Stack(Canvas c, Brush edge, double cx, int count, double bookHeight,
                              double width, int seed)
    {
        for (int i = 0; i < count; i++)
        {
            double y = 97 - (i + 1) * bookHeight;
            // Width shrinks by 0, 3 or 6 and the offset is -2.5, 0 or 2.5, both cycling with i +
            // seed. With seed 1 the bottom book is 3 narrower and centred. The seed also shifts
            // the cover colours.
            double w = width - (i + seed) % 3 * 3;
            double off = ((i + seed) % 3 - 1) * 2.5;
            LyingBook(c, edge, cx - w / 2 + off, y, w, bookHeight, Covers[(i + seed) % Covers.Length], 0);
        }
    }

    private static void LyingBook(Canvas c, Brush edge, double x, double y, double w, double h,
                                  Color color, int wobble)
    {
        // The tilt is about the book's centre, so rows stay at the heights the caller computed.
        var book = new Canvas
        {
            RenderTransform = new RotateTransform(wobble * 1.5, x + w / 2, y + h / 2),
        };
        // Corner radius and outline shrink on thin books, to at most a third and a quarter of the
        // height, so short books do not turn into blobs.
        book.Children.Add(Room.Paint.Shape(Rounded(x, y, w, h, Math.Min(2.5, h / 3)),
            Room.Paint.Solid(color), edge, Math.Min(2.4, h / 4)));
        var spine = Room.Paint.Solid(Darker(color));
        double stroke = Math.Max(1, h / 6);
        book.Children.Add(Room.Paint.Line(F($"M {x + w * 0.12},{y + 1} V {y + h - 1} M {x + w * 0.88},{y + 1} V {y + h - 1}"), spine, stroke));
        // A paper label is only drawn on books wider than 18, where it still has room.
        if (w > 18) book.Children.Add(Room.Paint.Shape(Rounded(x + w * 0.32, y + h * 0.3, w * 0.36, h * 0.4, 1),
            Room.Paint.Solid(Paper), null, 0));
        c.Children.Add(book);
    }

    private static System.Windows.Shapes.Path Sparkle(Geometry star, Brush fill, Brush edge, double thickness) => new()
    {
        Data = star, Fill = fill, Stroke = edge, StrokeThickness = thickness,
        StrokeLineJoin = PenLineJoin.Round,
    };

    /// <summary>
    /// Each channel is cut to 72%. FromRgb yields an opaque colour whatever the input alpha.
    /// </summary>
    private static Color Darker(Color c) => Color.FromRgb(
        (byte)(c.R * 0.72), (byte)(c.G * 0.72), (byte)(c.B * 0.72));

    /// <summary>
    /// A rounded rectangle in path markup with quadratic corners of radius r. r larger than half
    /// the width or height would make the corners overlap.
    /// </summary>
    private static string Rounded(double x, double y, double w, double h, double r) => F(
        $"M {x + r},{y} H {x + w - r} Q {x + w},{y} {x + w},{y + r} V {y + h - r} Q {x + w},{y + h} {x + w - r},{y + h} H {x + r} Q {x},{y + h} {x},{y + h - r} V {y + r} Q {x},{y} {x + r},{y} Z");

    /// <summary>
    /// All path strings go through the invariant culture, so numbers print with a dot. Under a
    /// culture with a comma decimal separator the numbers would run into the commas that separate x
    /// and y.
    /// </summary>
    private static string F(FormattableString s) => FormattableString.Invariant(s);
}
