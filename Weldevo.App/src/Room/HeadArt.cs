/*
 * Builds a cartoon cat head for WPF from a Coat's colours: ears, face, a clipped muzzle with
 * stripes, and eyes and mouths that can be swapped. The constructor builds every shape once, in
 * paint order: ears, face fill, clipped interior, outline, then features. After that, SetEyes and
 * SetMouth only toggle Visibility, while SetEars and Look only change the values of stored
 * transforms. BackOfHead is a separate static rear view that reuses the face path and ear pivots.
 * Stroke draws the tapered stripe marks for both views.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Weldevo.App.Room;

internal sealed class HeadArt : Canvas
{
    /// <summary>
    /// Stroke width shared by the face and ear edges, closed and squeezed eyes, and angry brow
    /// lines.
    /// </summary>
    public const double Outline = 2.2;

    /// <summary>The face: round-topped, higher at the forehead.</summary>
    private const string FaceShape =
        "M 0,-25 C 20,-25 31,-15 31,-1 C 31,13 18,22 0,22 " +
        "C -18,22 -31,13 -31,-1 C -31,-15 -20,-25 0,-25 Z";

    /// <summary>
    /// Ear bases, which rotations and scales centre on so an ear swings and shrinks without its
    /// root leaving the head. The right pivot is the left one mirrored, matching the right ear's
    /// x-flip.
    /// </summary>
    private static readonly Point EarPivotL = new(-19, -15);
    private static readonly Point EarPivotR = new(19, -15);

    private readonly RotateTransform _earLTurn;
    private readonly RotateTransform _earRTurn;
    private readonly ScaleTransform _earLSize;
    private readonly ScaleTransform _earRSize;
    /// <summary>
    /// The same instance is the RenderTransform of both the clipped muzzle canvas and the features
    /// canvas, so one Look call shifts both together.
    /// </summary>
    private readonly TranslateTransform _look = new();
    /// <summary>
    /// Holds one element per expression, all of them children of the features canvas. After
    /// SetEyes, only one is Visible.
    /// </summary>
    private readonly Dictionary<Eyes, UIElement> _eyes = new();
    private readonly UIElement _mouthClosed;
    private readonly UIElement _mouthOpen;

    public HeadArt(Coat coat)
    {
        // Angle 0 and scale 1 leave the ears at rest until SetEars changes them.
        _earLTurn = new RotateTransform(0, EarPivotL.X, EarPivotL.Y);
        _earRTurn = new RotateTransform(0, EarPivotR.X, EarPivotR.Y);
        _earLSize = new ScaleTransform(1, 1, EarPivotL.X, EarPivotL.Y);
        _earRSize = new ScaleTransform(1, 1, EarPivotR.X, EarPivotR.Y);

        var dark = Paint.Solid(coat.Outline);
        var ink = Paint.Solid(coat.Ink);

        // ── Ears: behind the face ──
        Children.Add(Ear(coat, _earLTurn, _earLSize, right: false));
        Children.Add(Ear(coat, _earRTurn, _earRSize, right: true));

        // ── Face ──
        Children.Add(Paint.Shape(FaceShape, Paint.Solid(coat.Fur), null, 0));

        // The clip keeps the muzzle, chin shade and stripes inside the face edge, even when _look
        // slides the muzzle. The stripes and chin oval sit outside moves, so they stay put.
        var inhead = new Canvas { Clip = Paint.Geo(FaceShape) };
        var moves = new Canvas { RenderTransform = _look };
        inhead.Children.Add(moves);

        // Pale muzzle.
        moves.Children.Add(Paint.Shape(
            "M -34,-2 Q -26,-9.5 -15,-7.5 Q -6,-6 0,-3.5 Q 6,-6 15,-7.5 Q 26,-9.5 34,-2 L 34,30 L -34,30 Z",
            Paint.Solid(coat.Light)));
        // The chin shade is Light moved 0.35 of the way toward Nose, at 0.7 alpha.
        inhead.Children.Add(Paint.Oval(0, 25, 24, 6, Paint.Solid(Paint.WithAlpha(
            Mix(coat.Light, coat.Nose, 0.35), 0.7))));

        // Stripes.
        if (coat.Stripe is { } st)
        {
            var b = Paint.Solid(st);
            // Three forehead marks with bends of -1.5, 0 and 1.5, and two cheek marks running in
            // from the edges. Left and right use mirrored points and opposite bends so the pairs
            // match.
            inhead.Children.Add(Stroke(new Point(-8, -27), new Point(-7.5, -15), 3.6, -1.5, b));
            inhead.Children.Add(Stroke(new Point(0, -28), new Point(0, -16.5), 3.8, 0, b));
            inhead.Children.Add(Stroke(new Point(8, -27), new Point(7.5, -15), 3.6, 1.5, b));
            inhead.Children.Add(Stroke(new Point(-33, -6), new Point(-23, -4), 3.4, -1, b));
            inhead.Children.Add(Stroke(new Point(33, -6), new Point(23, -4), 3.4, 1, b));
        }

        Children.Add(inhead);
        // The outline goes on after the clipped interior so its stroke covers the stripe ends at
        // the face edge. The fill was added earlier with no stroke.
        Children.Add(Paint.Shape(FaceShape, null, dark, Outline));

        // This canvas is not clipped, so whiskers reaching x = ±45 can extend past the face edge
        // at ±31.
        var features = new Canvas { RenderTransform = _look };
        Children.Add(features);

        // Blush.
        var blush = Paint.Solid(0xff9aae, 120);
        features.Children.Add(Paint.Oval(-18.5, 9.5, 5.2, 3.3, blush));
        features.Children.Add(Paint.Oval(18.5, 9.5, 5.2, 3.3, blush));

        // ── Eyes: one set per expression, swapped ──
        _eyes[Eyes.Open] = EyePair(coat, 4.2, 5.3, false);
        // Wide enlarges both radii. Angry keeps Open's width but is shorter and adds brow slashes.
        _eyes[Eyes.Wide] = EyePair(coat, 4.9, 6.1, false);
        _eyes[Eyes.Angry] = EyePair(coat, 4.2, 4.8, true);

        var closed = new Canvas();
        closed.Children.Add(Paint.Line("M -17,3 Q -12,7.5 -7,3", ink, Outline));
        closed.Children.Add(Paint.Line("M 7,3 Q 12,7.5 17,3", ink, Outline));
        _eyes[Eyes.Closed] = closed;

        var squeeze = new Canvas();
        squeeze.Children.Add(Paint.Line("M -17,0 L -9,3.5 L -17,7", ink, Outline));
        squeeze.Children.Add(Paint.Line("M 17,0 L 9,3.5 L 17,7", ink, Outline));
        _eyes[Eyes.Squeeze] = squeeze;

        // Every eye set is added to the tree, and SetEyes decides which one shows.
        foreach (var e in _eyes.Values) features.Children.Add(e);

        // Nose, mouth.
        features.Children.Add(Paint.Shape(
            "M -2.6,6.4 Q 0,5.4 2.6,6.4 Q 1.6,8.6 0,9 Q -1.6,8.6 -2.6,6.4 Z",
            Paint.Solid(coat.Nose)));

        _mouthClosed = Paint.Line("M -4,10 Q -2,12.4 0,10.2 Q 2,12.4 4,10", ink, 1.5);
        var mo = new Canvas();
        mo.Children.Add(Paint.Shape(
            "M -4.2,10 Q -2,11.4 0,10.2 Q 2,11.4 4.2,10 Q 4,16.5 0,17 Q -4,16.5 -4.2,10 Z",
            Paint.Solid(0x8e2f45, 255), ink, 1.3));
        mo.Children.Add(Paint.Shape(
            "M -2.6,14.6 Q 0,12.8 2.6,14.6 Q 2,16.6 0,16.7 Q -2,16.6 -2.6,14.6 Z",
            Paint.Solid(0xf4889e, 255)));
        _mouthOpen = mo;
        // Both mouths stay in the tree, and SetMouth shows exactly one.
        features.Children.Add(_mouthClosed);
        features.Children.Add(_mouthOpen);

        // Whiskers.
        var wcol = Paint.Solid(coat.Key == "midnight"
            ? Paint.WithAlpha(coat.Light, 0.75) : Paint.WithAlpha(coat.Outline, 0.85));
        foreach (var d in new[] { "M -24,6 Q -34,3 -44,3", "M -24,9.5 Q -35,9.5 -45,11",
                                  "M 24,6 Q 34,3 44,3", "M 24,9.5 Q 35,9.5 45,11" })
            features.Children.Add(Paint.Line(d, wcol, 1.1));

        // Sets the starting pose. Without these calls, all five eye sets and both mouths would
        // show at once.
        SetEyes(Eyes.Closed);
        SetMouth(false);
    }

    public void SetEyes(Eyes eyes)
    {
        // Collapses every entry except the requested one. A value with no entry collapses all of
        // them and leaves the face eyeless.
        foreach (var (which, el) in _eyes)
            el.Visibility = which == eyes ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetMouth(bool open)
    {
        _mouthOpen.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        _mouthClosed.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Perk and turn swing the ears on their own pivot; flat lays them out
    /// and shortens them.</summary>
    public void SetEars(double perk, double turn, double flat)
    {
        // Example: with flat = 1 and turn = 0, the left angle is the perk term minus 45 and the
        // right is the negated perk term plus 45, so the ears splay apart symmetrically. Size is
        // multiplied by 1 - 0.28 = 0.72.
        var basePerk = Ease.Lerp(-10, 0, perk);
        _earLTurn.Angle = basePerk + turn * 12 - flat * 45;
        // The right ear is x-flipped before it turns, so negating the perk and flat terms mirrors
        // the left ear's motion. The turn term keeps the same sign, so both ears lean the same
        // way.
        _earRTurn.Angle = -basePerk + turn * 12 + flat * 45;
        var size = Ease.Lerp(0.95, 1.03, perk) * (1 - 0.28 * flat);
        // Only ScaleY changes, so the ears get shorter without narrowing. The scale is centred on
        // the pivot, so the base stays fixed.
        _earLSize.ScaleY = _earRSize.ScaleY = size;
    }

    /// <summary>Shifts the muzzle and features by the given offset.</summary>
    public void Look(double dx, double dy) { _look.X = dx; _look.Y = dy; }

    // ── Paint helpers ──

    /// <summary>Back of the head, with its own ear turns.</summary>
    public static Canvas BackOfHead(Coat coat, out RotateTransform earL, out RotateTransform earR)
    {
        // The rear view has ear rotations but no ear scaling. The caller receives the two
        // rotations through the out parameters to animate them.
        var art = new Canvas();
        var dark = Paint.Solid(coat.Outline);

        earL = new RotateTransform(0, EarPivotL.X, EarPivotL.Y);
        earR = new RotateTransform(0, EarPivotR.X, EarPivotR.Y);

        foreach (var (rot, mirror) in new[] { (earL, false), (earR, true) })
        {
            var tg = new TransformGroup();
            // Mirrors first, then rotates about EarPivotR in the flipped space, the same order the
            // front-view ears use.
            if (mirror) tg.Children.Add(new ScaleTransform(-1, 1));
            tg.Children.Add(rot);
            var ear = new Canvas { RenderTransform = tg };
            ear.Children.Add(Paint.Shape(
                "M -31.5,-3 C -33.5,-17 -32.5,-28 -28.5,-34.5 C -25.5,-39.5 -20,-40 -16.5,-36 " +
                "C -12.5,-31.5 -9,-26.5 -5.5,-21.5 Z",
                Paint.Solid(coat.Shade), dark, Outline));
            ear.Children.Add(Paint.Shape(
                "M -29,-12 C -30,-20 -29.5,-27 -27,-31.5",
                null, Paint.Solid(Paint.WithAlpha(coat.Fur, 0.9)), 2.4));
            art.Children.Add(ear);
        }

        art.Children.Add(Paint.Shape(FaceShape, Paint.Solid(coat.Fur)));

        var clip = new Canvas { Clip = Paint.Geo(FaceShape) };
        // A pale highlight near the crown and a Shade band at the chin, both clipped to the face
        // shape.
        clip.Children.Add(Paint.Oval(-6, -14, 18, 7, Paint.Solid(Paint.WithAlpha(Colors.White, 0.16))));
        clip.Children.Add(Paint.Oval(0, 25, 30, 9, Paint.Solid(Paint.WithAlpha(coat.Shade, 0.7))));
        if (coat.Stripe is { } s)
        {
            var b = Paint.Solid(s);
            clip.Children.Add(Stroke(new Point(-9, -26), new Point(-8, -10), 3.8, -1.5, b));
            clip.Children.Add(Stroke(new Point(0, -27), new Point(0, -9), 4, 0, b));
            clip.Children.Add(Stroke(new Point(9, -26), new Point(8, -10), 3.8, 1.5, b));
        }
        art.Children.Add(clip);
        art.Children.Add(Paint.Shape(FaceShape, null, dark, Outline));

        // The "midnight" coat draws its whiskers from Light. Other coats use Outline.
        var whiskers = Paint.Solid(coat.Key == "midnight"
            ? Paint.WithAlpha(coat.Light, 0.6) : Paint.WithAlpha(coat.Outline, 0.6));
        foreach (var d in new[] { "M -31,7 Q -37,6 -42,7", "M 31,7 Q 37,6 42,7" })
            art.Children.Add(Paint.Line(d, whiskers, 1.1));
        return art;
    }

    /// <summary>
    /// Draws a closed blade from a round cap at from to a point at to. Its midline is offset by
    /// bend along the unit normal, and from and to must differ for that normal to exist. Example:
    /// from (0,-28), to (0,-16.5), width 3.8, bend 0 gives normal (-1,0), so the path runs
    /// (-1.9,-28) to (0,-16.5) to (1.9,-28), with curve controls at (∓1.14,-22.25).
    /// </summary>
    public static System.Windows.Shapes.Path Stroke(Point from, Point to, double width, double bend, Brush fill)
    {
        var chord = to - from;
        var normal = new Vector(-chord.Y, chord.X);
        normal.Normalize();
        var peak = from + chord / 2 + normal * bend;
        var half = from + normal * width / 2;
        var other = from - normal * width / 2;
        var geom = new PathGeometry(new[]
        {
            new PathFigure(half, new PathSegment[]
            {
                new QuadraticBezierSegment(peak + normal * width * 0.3, to, true),
                new QuadraticBezierSegment(peak - normal * width * 0.3, other, true),
                new ArcSegment(half, new Size(width / 2, width / 2), 0, false, SweepDirection.Clockwise, true),
            }, true),
        });
        // The geometry is never changed after this, so it is frozen.
        geom.Freeze();
        return new System.Windows.Shapes.Path { Data = geom, Fill = fill };
    }

    /// <summary>
    /// Blends each RGB channel by t, casts to byte and returns an opaque colour, discarding both
    /// alphas.
    /// </summary>
    private static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)Ease.Lerp(a.R, b.R, t), (byte)Ease.Lerp(a.G, b.G, t), (byte)Ease.Lerp(a.B, b.B, t));

    /// <summary>The ear with its turn and size transforms in place and the inner face painted.</summary>
    private static Canvas Ear(Coat coat, RotateTransform turn, ScaleTransform size, bool right)
    {
        var group = new TransformGroup();
        // The order is mirror, then size, then turn. SetEars relies on this, which is why it flips
        // the sign of the right ear's angle.
        if (right) group.Children.Add(new ScaleTransform(-1, 1));
        group.Children.Add(size);
        group.Children.Add(turn);

        var ear = new Canvas { RenderTransform = group };
        ear.Children.Add(Paint.Shape(
            "M -31.5,-3 C -33.5,-17 -32.5,-28 -28.5,-34.5 C -25.5,-39.5 -20,-40 -16.5,-36 " +
            "C -12.5,-31.5 -9,-26.5 -5.5,-21.5 Z",
            Paint.Solid(coat.Fur), Paint.Solid(coat.Outline), Outline));
        // The inner ear is drawn inside the outer shape and takes the same transforms through the
        // parent canvas.
        ear.Children.Add(Paint.Shape(
            "M -27.6,-11 C -28.8,-19.5 -28,-27 -25.4,-31.6 C -23.4,-34.6 -20.6,-34.4 -18.6,-32 " +
            "C -16,-28.6 -14,-25 -12.4,-21 Z",
            Paint.Solid(coat.EarInner)));
        return ear;
    }

    /// <summary>One pair of eyes. Gold-eyed coats get a coloured iris with a dark pupil.</summary>
    private static Canvas EyePair(Coat coat, double rx, double ry, bool angry)
    {
        var c = new Canvas();
        // The "midnight" coat gets a fixed dark outline and pupil colour. Other coats use Ink.
        var outline = Paint.Solid(coat.Key == "midnight" ? Paint.Rgb(0x15121e, 255) : coat.Ink);

        foreach (var side in new double[] { -1, 1 })
        {
            // The eyes centre at x = ±12, y = 3.5.
            var cx = 12 * side;
            var cy = 3.5;
            if (coat.GoldEyes)
            {
                c.Children.Add(Paint.Oval(cx, cy, rx, ry, Paint.Solid(coat.Eye), outline, 1.2));
                // Pupil.
                c.Children.Add(Paint.Oval(cx, cy + 0.4, rx * 0.62, ry * 0.78,
                    outline));
            }
            else
            {
                c.Children.Add(Paint.Oval(cx, cy, rx, ry, outline));
            }
            // Both highlights are sized from rx alone so they stay round. Their offsets ignore
            // side, so each eye catches light from the same direction.
            c.Children.Add(Paint.Oval(cx + rx * 0.3, cy - ry * 0.36, rx * 0.42, rx * 0.42, Brushes.White));
            c.Children.Add(Paint.Oval(cx - rx * 0.32, cy + ry * 0.4, rx * 0.2, rx * 0.2, Brushes.White));
        }

        // Angry: slashes across the upper lids.
        if (angry)
        {
            var brow = Paint.Solid(coat.Light);
            var ink = Paint.Solid(coat.Ink);
            // A Light-filled wedge hides the top of each eye, and the ink lines trace its slanted
            // lower edge.
            c.Children.Add(Paint.Shape(
                "M -19,-2.5 L -7,2 L -7,-4 L -19,-4 Z M 19,-2.5 L 7,2 L 7,-4 L 19,-4 Z", brow));
            c.Children.Add(Paint.Line("M -18.5,-2.6 L -7.5,1.6", ink, Outline));
            c.Children.Add(Paint.Line("M 18.5,-2.6 L 7.5,1.6", ink, Outline));
        }
        return c;
    }
}
