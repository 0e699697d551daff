using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Shapes = System.Windows.Shapes;

namespace Weldevo.App.Room;

/// <summary>
/// <para>
/// The body: one smooth mass built from a handful of blobs. Every signed field has the
/// same contract — negative inside, zero on the boundary, positive outside, roughly the
/// distance to the surface — which <c>SoftMin</c> relies on to blend two shapes into one
/// mass instead of a silhouette made of stamps.
/// </para>
/// <para>
/// The shape is a distance <b>field</b>, not a path, and it is contoured with marching
/// squares into closed outlines.
/// </para>
/// </summary>
internal sealed class Blob
{
    private readonly List<Part> _parts = new();

    public Blob(double smooth) => Smooth = smooth;

    public double Smooth { get; }

    public int Count => _parts.Count;

    public void Clear() => _parts.Clear();

    public Blob Ball(Point c, double r) => Tube(c, r, c, r);

    public Blob Tube(Point a, double ra, Point b, double rb)
    {
        _parts.Add(new Part(false, a, b, ra, rb, 0));
        return this;
    }

    /// <summary>An ellipse tilted by <paramref name="degrees"/>.</summary>
    public Blob Oval(Point c, double rx, double ry, double degrees = 0)
    {
        _parts.Add(new Part(true, c, new(rx, ry), 0, 0, degrees * Math.PI / 180));
        return this;
    }

    /// <summary>
    /// A cubic Bézier, drawn as a chain of short tubes whose radius is interpolated along it.
    /// </summary>
    public Blob Curve(Point p0, Point p1, Point p2, Point p3, double r0, double r1, int pieces = 9)
    {
        var prev = p0;
        for (int i = 1; i <= pieces; i++)
        {
            double t = i / (double)pieces, u = 1 - t;
            var p = new Point(
                u*u*u * p0.X + 3*u*u*t * p1.X + 3*u*t*t * p2.X + t*t*t * p3.X,
                u*u*u * p0.Y + 3*u*u*t * p1.Y + 3*u*t*t * p2.Y + t*t*t * p3.Y);
            Tube(prev, Ease.Lerp(r0, r1, (i - 1) / (double)pieces), p, Ease.Lerp(r0, r1, t));
            prev = p;
        }
        return this;
    }

    public double At(double x, double y)
    {
        double f = double.MaxValue;
        foreach (var p in _parts) f = f == double.MaxValue ? p.At(x, y) : SoftMin(f, p.At(x, y), Smooth);
        return f;
    }

    /// <summary>
    /// A polynomial smooth minimum whose overlap carves at most a quarter of <paramref name="k"/>,
    /// which is why <see cref="Bounds"/> pads each part by a full <c>Smooth</c>. Outside that
    /// band it is exactly <see cref="Math.Min(double, double)"/>, so separated parts are untouched.
    /// </summary>
    public static double SoftMin(double a, double b, double k)
    {
        if (k <= 0) return Math.Min(a, b);
        double c = Math.Max(k - Math.Abs(a - b), 0) / k;
        return Math.Min(a, b) - c * c * k * 0.25;
    }

    /// <summary>
    /// Every part grown by <see cref="Smooth"/> plus two pixels of slack, so the hull contains
    /// the zero set and a contour confined to it clips nothing.
    /// </summary>
    public Rect Bounds()
    {
        var r = Rect.Empty;
        foreach (var p in _parts) r.Union(p.Bounds());
        if (!r.IsEmpty) r.Inflate(Smooth + 2, Smooth + 2);
        return r;
    }

    /// <summary>
    /// Contour the field with marching squares, returning the closed zero-level loops inside
    /// <see cref="Bounds"/>.
    /// </summary>
    public List<List<Point>> Trace(double step) => Trace(Bounds(), step, At);

    /// <summary>
    /// Marching-squares contouring of a scalar field over a grid.
    /// </summary>
    public static List<List<Point>> Trace(Rect box, double step, Func<double, double, double> field)
    {
        var loops = new List<List<Point>>();
        if (box.IsEmpty) return loops;
        int nx = (int)Math.Ceiling(box.Width / step) + 1, ny = (int)Math.Ceiling(box.Height / step) + 1;
        var v = new double[nx, ny];
        for (int j = 0; j < ny; j++)
            for (int i = 0; i < nx; i++)
                v[i, j] = field(box.X + i * step, box.Y + j * step);

        var cross = new Dictionary<int, Point>();
        var links = new Dictionary<int, List<int>>();

        Point Crossing(int key)
        {
            if (cross.TryGetValue(key, out var p)) return p;
            int id = key >> 1, i = id % nx, j = id / nx;
            bool vert = (key & 1) == 1;
            double a = v[i, j], b = vert ? v[i, j + 1] : v[i + 1, j], t = a / (a - b);
            p = vert
                ? new Point(box.X + i * step, box.Y + (j + t) * step)
                : new Point(box.X + (i + t) * step, box.Y + j * step);
            cross[key] = p;
            return p;
        }

        void Link(int a, int c)
        {
            Crossing(a); Crossing(c);
            (links.TryGetValue(a, out var l1) ? l1 : links[a] = new()).Add(c);
            (links.TryGetValue(c, out var l2) ? l2 : links[c] = new()).Add(a);
        }

        for (int j = 0; j < ny - 1; j++)
            for (int i = 0; i < nx - 1; i++)
            {
                bool tl = v[i, j] < 0, tr = v[i + 1, j] < 0, br = v[i + 1, j + 1] < 0, bl = v[i, j + 1] < 0;
                if (tl == tr && tr == br && br == bl) continue;
                int top = 2 * (j * nx + i), bottom = 2 * ((j + 1) * nx + i), left = top + 1, right = 2 * (j * nx + i + 1) + 1;
                var cs = new List<int>(4);
                if (tl != tr) cs.Add(top);
                if (tr != br) cs.Add(right);
                if (br != bl) cs.Add(bottom);
                if (bl != tl) cs.Add(left);
                if (cs.Count == 2) { Link(cs[0], cs[1]); continue; }
                bool centre = v[i, j] + v[i + 1, j] + v[i + 1, j + 1] + v[i, j + 1] < 0;
                if (tl != centre) Link(left, top);
                if (tr != centre) Link(top, right);
                if (br != centre) Link(right, bottom);
                if (bl != centre) Link(bottom, left);
            }

        // Walk the segments into closed loops.
        var seen = new HashSet<int>();
        foreach (int start in links.Keys)
        {
            if (!seen.Add(start)) continue;
            var loop = new List<Point> { cross[start] };
            int prev = -1, cur = start;
            while (true)
            {
                int next = -1;
                foreach (int n in links[cur])
                    if (n != prev && !seen.Contains(n)) { next = n; break; }
                if (next < 0) break;
                seen.Add(next);
                loop.Add(cross[next]);
                prev = cur; cur = next;
            }
            if (loop.Count > 2) loops.Add(loop);
        }
        return loops;
    }

    /// <summary>The traced body as one geometry, for the renderer's fill and stroke.</summary>
    public Geometry Outline(double step = 0.8) => Closed(Trace(step));

    /// <summary>Closed, filled figures from traced loops, combined even-odd.</summary>
    public static Geometry Closed(List<List<Point>> loops)
    {
        var g = new StreamGeometry { FillRule = FillRule.EvenOdd };
        using (var ctx = g.Open())
            foreach (var loop in loops)
            {
                ctx.BeginFigure(loop[0], isFilled: true, isClosed: true);
                ctx.PolyLineTo(loop.Skip(1).ToList(), isStroked: true, isSmoothJoin: true);
            }
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Open lines along the traced outline, kept only where <paramref name="within"/> is below
    /// <c>-depth</c>.
    /// </summary>
    public Geometry LinesInside(Func<double, double, double> within, double depth = 1.2, double step = 0.8)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        foreach (var loop in Trace(step))
        {
            List<Point>? run = null;
            void Flush()
            {
                if (run is { Count: > 2 })
                {
                    ctx.BeginFigure(run[0], isFilled: false, isClosed: false);
                    ctx.PolyLineTo(run.Skip(1).ToList(), isStroked: true, isSmoothJoin: true);
                }
                run = null;
            }
            foreach (var p in loop.Append(loop[0]))
            {
                if (within(p.X, p.Y) < -depth) (run ??= new()).Add(p);
                else Flush();
            }
            Flush();
        }
        g.Freeze();
        return g;
    }

    private readonly record struct Part(bool IsOval, Point A, Point B, double Ra, double Rb, double Angle)
    {
        public double At(double x, double y)
        {
            if (IsOval)
            {
                // A rotated ellipse distance: scale axes to unit circle then a
                // first-order correction. Cheap and accurate enough for a contour step.
                double dx = x - A.X, dy = y - A.Y;
                double c = Math.Cos(Angle), s = Math.Sin(Angle);
                double lx = dx * c + dy * s, ly = -dx * s + dy * c;
                double d = Math.Sqrt(lx * lx / (B.X * B.X) + ly * ly / (B.Y * B.Y));
                double g = Math.Sqrt(lx * lx / (B.X * B.X * B.X * B.X) + ly * ly / (B.Y * B.Y * B.Y * B.Y));
                return g < 1e-9 ? -Math.Min(B.X, B.Y) : d * (d - 1) / g;
            }
            return Cone(x - A.X, y - A.Y, B.X - A.X, B.Y - A.Y, Ra, Rb);
        }

        public Rect Bounds()
        {
            if (IsOval)
            {
                double m = Math.Max(B.X, B.Y);
                return new Rect(A.X - m, A.Y - m, 2 * m, 2 * m);
            }
            var a = new Rect(A.X - Ra, A.Y - Ra, 2 * Ra, 2 * Ra);
            a.Union(new Rect(B.X - Rb, B.Y - Rb, 2 * Rb, 2 * Rb));
            return a;
        }

        // Exact signed distance to a capsule between two differently-sized discs.
        private static double Cone(double px, double py, double bx, double by, double r1, double r2)
        {
            double d2 = bx * bx + by * by;
            if (d2 < 1e-9) return Math.Sqrt(px * px + py * py) - Math.Max(r1, r2);
            double dr = r1 - r2, d3 = d2 - dr * dr, mul = 1 / d2;
            double x = px * bx + py * by, y = x - d2;
            double rx = px * d2 - bx * x, ry = py * d2 - by * x, ren = rx * rx + ry * ry;
            double den = x * x * d2, dem = y * y * d2;
            double rend = Math.Sign(dr) * dr * dr * ren;
            if (Math.Sign(y) * d3 * dem > rend) return Math.Sqrt(ren + dem) * mul - r2;
            if (Math.Sign(x) * d3 * den < rend) return Math.Sqrt(ren + den) * mul - r1;
            return (Math.Sqrt(ren * d3 * mul) + x * dr) * mul - r1;
        }
    }
}

/// <summary>
/// <para>
/// A handwritten signature that writes itself in.
/// </para>
/// <para>
/// The text is turned into glyph geometry and flattened; each figure is drawn as its own
/// thin stroke with the standard dash-offset animation along its measured length. After
/// the strokes the filled text fades in and a highlight sweeps across it.
/// </para>
/// </summary>
internal sealed class SignatureWriter : Canvas
{
    public const string Signature = "Made by Kenji Morita";

    private const double WriteFor = 1.6;   // seconds the transient line takes

    private readonly List<(Shapes.Path Path, double Len, double At, double For)> _strokes = new();
    private Shapes.Path _fill;
    private Shapes.Path _gleam;
    private TranslateTransform _sweep;

    /// <summary>The default size sits under the 26-point name and 13-point version line.</summary>
    public SignatureWriter(Brush ink, double size = 16)
    {
        var text = new FormattedText(Signature, System.Globalization.CultureInfo.GetCultureInfo("en-US"),
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe Script, Ink Free, Segoe Print"),
                FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            size, ink, 1.0);
        var outline = text.BuildGeometry(new Point(0, 0));
        outline.Freeze();
        Width = text.Width;
        Height = text.Height;
        IsHitTestVisible = false;

        // The finished mark the fill fades in to.
        _fill = new Shapes.Path { Data = outline, Fill = ink, Opacity = 0 };
        Children.Add(_fill);

        var flat = outline.GetFlattenedPathGeometry(0.15, ToleranceType.Absolute);
        double fullW = Math.Max(1, text.Width);
        foreach (var fig in flat.Figures)
        {
            double len = LengthOf(fig);
            if (len < 0.5) continue;
            var g = new PathGeometry(new[] { fig });
            double thick = 0.9;
            var p = new Shapes.Path
            {
                Data = g, Stroke = ink, StrokeThickness = thick,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeDashArray = new DoubleCollection { len / thick + 2, len / thick + 2 },
                StrokeDashOffset = len / thick + 2,
            };
            Children.Add(p);
            // Each stroke starts in proportion to its left edge, so the writing runs left to
            // right, and lasts in proportion to its length within fixed limits.
            double dur = Math.Clamp(len / 320.0, 0.12, 0.45);
            _strokes.Add((p, len / thick + 2, WriteFor * (g.Bounds.Left / fullW), dur));
        }

        // A highlight: the text filled with a narrow white gradient band that sweeps across.
        var sweepBrush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(1, 0.2)
        };
        sweepBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.35));
        sweepBrush.GradientStops.Add(new GradientStop(Color.FromArgb(220, 255, 255, 255), 0.50));
        sweepBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.65));
        _sweep = new TranslateTransform(-1, 0);
        sweepBrush.RelativeTransform = _sweep;
        _gleam = new Shapes.Path { Data = outline, Fill = sweepBrush };
        Children.Add(_gleam);
    }

    /// <summary>Start the handwriting after <paramref name="delay"/> seconds.</summary>
    public void Write(double delay = 0)
    {
        foreach (var (path, len, at, dur) in _strokes)
        {
            path.BeginAnimation(Shapes.Shape.StrokeDashOffsetProperty,
                new DoubleAnimation(len, 0, TimeSpan.FromSeconds(dur))
                {
                    BeginTime = TimeSpan.FromSeconds(delay + at),
                    EasingFunction = new SineEase()
                });
        }
        _fill.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.6))
        {
            BeginTime = TimeSpan.FromSeconds(delay + WriteFor + 0.2)
        });
        _sweep.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(-1, 1, TimeSpan.FromSeconds(1.1))
            {
                BeginTime = TimeSpan.FromSeconds(delay + WriteFor + 0.6),
                EasingFunction = new SineEase()
            });
    }

    /// <summary>Cut to the finished mark.</summary>
    public void Finish()
    {
        foreach (var (path, _, _, _) in _strokes)
        {
            path.BeginAnimation(Shapes.Shape.StrokeDashOffsetProperty, null);
            path.StrokeDashOffset = 0;
        }
        _fill.BeginAnimation(OpacityProperty, null);
        _fill.Opacity = 1;
        _sweep.BeginAnimation(TranslateTransform.XProperty, null);
        _sweep.X = 1;
    }

    private static double LengthOf(PathFigure figure)
    {
        double len = 0;
        var prev = figure.StartPoint;
        foreach (var seg in figure.Segments)
        {
            if (seg is PolyLineSegment pl)
                foreach (var p in pl.Points) { len += (p - prev).Length; prev = p; }
            else if (seg is LineSegment ls) { len += (ls.Point - prev).Length; prev = ls.Point; }
        }
        if (figure.IsClosed) len += (figure.StartPoint - prev).Length;
        return len;
    }
}
