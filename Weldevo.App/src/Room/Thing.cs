/*
 * Draws the room's toys and a bird from vector pieces and animates them from a clock value passed
 * in by the caller. A Thing puts every shape in an inner canvas whose transform group stacks skew,
 * squash, turn, lift and place. Move sets where its foot stands on the floor, and Jiggle records a
 * start time and strength that each Animate call turns into a damped wobble. A Bird steps through
 * Away, Coming, Here and Leaving: Come and Leave start a 0.6-second flight, Animate interpolates
 * it and switches state at the end, and Sing stamps a time that Animate turns into singing. Both
 * expect Animate to be called repeatedly with a rising time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

using Weldevo.Core.About;

namespace Weldevo.App.Room;

/// <summary>
/// One of the things Weldevo plays with. Each toy draws itself from simple vector
/// pieces, and when the player pets it it answers in its own way.
/// </summary>
internal sealed class Thing : Canvas
{
    /// <summary>
    /// Holds every drawn piece, so the wobble transforms move the drawing without moving the
    /// Thing's own box on the room canvas.
    /// </summary>
    private readonly Canvas _art = new();
    /// <summary>
    /// Stays null for toys without a sparkle; Animate checks for that before touching it.
    /// </summary>
    private readonly Path? _sparkle;
    private readonly TranslateTransform _place = new();
    private readonly TranslateTransform _lift = new();
    private readonly RotateTransform _turn = new();
    private readonly ScaleTransform _squash = new(1, 1);
    private readonly SkewTransform _skew = new();
    private readonly ScaleTransform _sparklePop = new(0, 0);

    /// <summary>
    /// With a clock that starts at zero, t is already past 2.5 on the first Animate, so a toy that
    /// was never petted sits at rest.
    /// </summary>
    private double _start = -10;
    /// <summary>
    /// Zero means at rest; Animate sets it back to zero so the reset of the transforms runs only
    /// once.
    /// </summary>
    private double _strength;
    private Point _at;

    public Thing(Toy kind, Point at)
    {
        Kind = kind;
        Background = Brushes.Transparent;
        Focusable = true;
        Cursor = Cursors.Hand;

        (double w, double h) = kind switch
        {
            Toy.Can => (40, 34),
            Toy.Mouse => (44, 28),
            Toy.Bag => (44, 44),
            Toy.Bell => (32, 34),
            Toy.Wand => (70, 30),
            Toy.Glass => (32, 38),
            _ => (0, 0)
        };
        // Kinds without a size here, such as Door and Voice, get a zero-size box and Draw adds
        // nothing for them.
        Width = w;
        Height = h;

        // Shapes are drawn around a foot point at (0,0) with negative y going up. Because place is
        // the last transform, the skew, squash and turn all act about that foot, and only then is
        // the foot moved to the bottom middle of the box.
        _art.RenderTransform = new TransformGroup
        {
            Children =
            {
                _skew, _squash, _turn, _lift, _place
            }
        };
        Children.Add(_art);

        // Drawing comes before the sparkle is added, so the sparkle sits on top of the toy.
        Draw(kind);

        // Some toys get a sparkle that pops up when they are petted.
        if (kind is Toy.Can or Toy.Bell or Toy.Glass)
        {
            // The glass is drawn taller (its top at y -27 against the can's -20), so its sparkle
            // sits higher.
            double sparkleTop = kind == Toy.Glass ? -30 : -26;
            _sparkle = new Path { Data = Paint.Star(12, sparkleTop, 6, 0.3), Fill = Paint.Linear(new Point(0, 1), (0, Paint.Rgb(0xFFF2A8, 255)), (1, Paint.Rgb(0xFFB61A, 255))) };
            _sparkle.RenderTransform = _sparklePop;
            _sparkle.RenderTransformOrigin = new Point(0.5, 0.5);
            _sparklePop.CenterX = 12;
            // The pop scale starts at 0, so the sparkle stays invisible until Animate grows it.
            _sparklePop.CenterY = sparkleTop;
            _art.Children.Add(_sparkle);
        }

        // Called last because Move reads Width and Height, which are set above.
        Move(at);
    }

    public Toy Kind { get; }

    public bool Draggable => Kind is not (Toy.Door or Toy.Voice);

    public Point At => _at;

    /// <summary>
    /// The point is clamped into House.Floor first. A 40×34 can moved to (100, 200) gets its box at
    /// left 80 and top 166.
    /// </summary>
    public void Move(Point at)
    {
        // By its middle on the floor, kept on the floor however far a drag carries it.
        _at = new Point(Math.Clamp(at.X, House.Floor.Left, House.Floor.Right), Math.Clamp(at.Y, House.Floor.Top, House.Floor.Bottom));
        SetLeft(this, _at.X - Width / 2);
        SetTop(this, _at.Y - Height);
        // Moves the drawing's foot point to the bottom middle of the box.
        _place.X = Width / 2;
        _place.Y = Height;
        // Toys lower on the floor draw over higher ones. The cast truncates, so two toys at y
        // 200.3 and 200.8 share a z-index.
        SetZIndex(this, (int)_at.Y);
    }

    /// <summary>Lifted, so that it is clear it is being held and not pushed along.</summary>
    public bool Held { set => _lift.Y = value ? -5 : 0; }

    /// <summary>
    /// Answers a pet. Strength is how much Weldevo meant it: a stroke is gentler than
    /// a proper sit on.
    /// </summary>
    public void Jiggle(double now, double strength = 1)
    {
        // A new pet restarts the wobble from full and replaces the strength rather than adding to
        // it.
        _start = now;
        _strength = strength;
    }

    public void Animate(double now)
    {
        double t = now - _start;
        // A sine whose height falls off exponentially. With decay 5 it has shrunk to about 0.7% of
        // its start after one second.
        static double Damped(double t, double freq, double decay) => Math.Sin(t * freq) * Math.Exp(-t * decay);

        // After 2.5 seconds the wobble counts as over, and every transform is put back to rest
        // once.
        if (t > 2.5)
        {
            if (_strength != 0)
            {
                _strength = 0;
                _turn.Angle = _skew.AngleX = 0;
                _squash.ScaleX = _squash.ScaleY = 1;
                _sparklePop.ScaleX = _sparklePop.ScaleY = 0;
            }
            return;
        }

        double s = _strength;
        switch (Kind)
        {
            case Toy.Can:
                // Peaks near 9 degrees times the strength, at 30 radians per second.
                _turn.Angle = 9 * s * Damped(t, 30, 5);
                break;
            case Toy.Mouse:
                // The mouse squashes down and comes back out.
                double squish = 0.32 * s * Math.Exp(-t * 9) * Math.Cos(t * 26);
                _squash.ScaleY = 1 - squish;
                _squash.ScaleX = 1 + squish * 0.6;
                break;
            case Toy.Bag:
                _skew.AngleX = 9 * s * Damped(t, 28, 4);
                // Abs keeps ScaleY at or below 1, so the bag only sags and never stretches taller.
                _squash.ScaleY = 1 - 0.08 * s * Math.Abs(Damped(t, 20, 4));
                break;
            case Toy.Bell:
                // The bell swings on its bow.
                _turn.CenterY = -18;
                _turn.Angle = 24 * s * Damped(t, 14, 2.6);
                break;
            case Toy.Wand:
                // The wand swings to one side and back from its handle.
                _turn.CenterX = -30;
                _turn.CenterY = -2;
                _turn.Angle = -16 * s * Damped(t, 18, 4);
                break;
            case Toy.Glass:
                // A glass only rocks a little.
                _turn.Angle = 4.5 * s * Damped(t, 34, 3.4);
                break;
        }

        if (_sparkle != null)
        {
            // Ease.Bump runs over the first 0.6 seconds only. The scale is capped at 1 by
            // strength, but the opacity is not scaled by it.
            double pop = t < 0.6 ? Ease.Bump(t / 0.6) : 0;
            _sparklePop.ScaleX = _sparklePop.ScaleY = pop * Math.Min(1, s);
            _sparkle.Opacity = pop;
        }
    }

    private void Add(UIElement e) => _art.Children.Add(e);

    /// <summary>
    /// Each case adds its shapes in paint order, with the shadow oval at the foot first and
    /// highlights last, so later shapes cover earlier ones.
    /// </summary>
    private void Draw(Toy kind)
    {
        // Only the bell's round body uses this gradient.
        LinearGradientBrush ball = Paint.Linear(new Point(0.3, 1), (0, Paint.Rgb(0xFFF2A8, 255)), (0.55, Paint.Rgb(0xFFC83D, 255)), (1, Paint.Rgb(0xD9900F, 255)));

        switch (kind)
        {
            case Toy.Can:
                Add(Paint.Oval(0, 0, 14, 4, Paint.Solid(0x000000, 60), null, 0));
                Add(Paint.Shape("M -13,-20 L 13,-20 L 13,-1 Q 0,4 -13,-1 Z",
                    Paint.Linear(new Point(1, 0), (0, Paint.Rgb(0x9EA3C2, 255)), (0.45, Paint.Rgb(0xF2F3FA, 255)), (1, Paint.Rgb(0x8C90B0, 255))), Paint.Solid(0x6E7294), 1));
                Add(Paint.Shape("M -13,-16 L 13,-16 L 13,-5 Q 0,-1 -13,-5 Z", Paint.Solid(0xFF8A80), null, 0));
                Add(Paint.Shape("M -6,-10.5 Q -1,-15 4,-10.5 Q -1,-6 -6,-10.5 Z M 4,-10.5 L 8,-13.5 L 8,-7.5 Z", Brushes.White, null, 0));
                Add(Paint.Oval(-3.5, -11.2, 0.9, 0.9, Paint.Solid(0xFF8A80), null, 0));
                Add(Paint.Oval(0, -20, 13, 4, Paint.Linear(new Point(1, 0), (0, Paint.Rgb(0xC9CCE0, 255)), (1, Paint.Rgb(0xFFFFFF, 255))), Paint.Solid(0x6E7294), 1));
                Add(Paint.Oval(0, -20, 9.5, 2.6, null, Paint.Solid(0x9EA3C2), 0.8));
                Add(Paint.Shape("M -2,-21 L 4,-21 Q 6,-20 4,-19 L -2,-19 Z", Paint.Solid(0xB4B8D2), null, 0));
                break;

            case Toy.Mouse:
                Add(Paint.Oval(1, 0, 15, 3.5, Paint.Solid(0, 55), null, 0));
                Add(Paint.Line("M -12,-3 C -20,-2 -24,-8 -20,-11 C -17,-13 -15,-10 -17,-8", Paint.Solid(0xE9A8BF), 1.8));
                Add(Paint.Shape("M -13,0 Q -15,-13 0,-13 Q 12,-12 16,-3 Q 15,0 10,0 Z", Paint.Vertical((0, Paint.Rgb(0xCFC8DD, 255)), (1, Paint.Rgb(0xA49BB8, 255))), Paint.Solid(0x7C7394), 1));
                Add(Paint.Oval(1, -12, 4.6, 4.6, Paint.Solid(0xC1B8D2), Paint.Solid(0x7C7394), 1));
                Add(Paint.Oval(1, -12, 2.6, 2.6, Paint.Solid(0xF4B4C8), null, 0));
                Add(Paint.Oval(10, -7, 1.3, 1.3, Paint.Solid(0x2D2640), null, 0));
                Add(Paint.Oval(16, -3.2, 1.7, 1.5, Paint.Solid(0xFF8FA8), null, 0));
                Add(Paint.Line("M 15,-4 L 21,-6 M 15,-3 L 21,-2", Paint.Solid(0x7C7394), 0.6));
                break;

            case Toy.Bag:
                Add(Paint.Oval(0, 0, 17, 3.5, Paint.Solid(0, 45), null, 0));
                LinearGradientBrush mug = Paint.Vertical((0, Paint.Rgb(0xFFFFFF, 150)), (1, Paint.Rgb(0xE6E2FF, 110)));
                SolidColorBrush rim = Paint.Solid(0xFFFFFF, 200);
                Add(Paint.Shape("M -10,-30 Q -14,-40 -6,-40 Q -2,-36 -3,-29 M 10,-30 Q 14,-40 6,-40 Q 2,-36 3,-29", null, rim, 1.6));
                Add(Paint.Shape("M -14,-29 L 14,-29 Q 18,-14 15,-1 Q 0,2 -15,-1 Q -18,-14 -14,-29 Z", mug, rim, 1.1));
                Add(Paint.Line("M -8,-26 L -5,-14 L -9,-5 M 6,-27 L 3,-18 L 8,-8 M -1,-22 L 1,-12", Paint.Solid(0xFFFFFF, 140), 0.8));
                Add(Paint.Shape("M -12,-25 Q -13,-14 -11,-5 L -9,-5 Q -11,-14 -10,-25 Z", Paint.Solid(0xFFFFFF, 90), null, 0));
                break;

            case Toy.Bell:
                Add(Paint.Oval(0, 0, 10, 2.8, Paint.Solid(0, 55), null, 0));
                Add(Paint.Oval(0, -9, 9, 9, ball, Paint.Solid(0xB27A0C), 1));
                Add(Paint.Line("M -6,-7 Q 0,-4.5 6,-7", Paint.Solid(0x8A5A00), 1.2));
                Add(Paint.Oval(0, -4.6, 1.6, 1.6, Paint.Solid(0x8A5A00), null, 0));
                Add(Paint.Oval(-3, -12.5, 2.4, 1.6, Paint.Solid(0xFFFFFF, 190), null, 0));
                Add(Paint.Shape("M 0,-18 Q -7,-24 -9,-18 Q -7,-14 0,-18 Z M 0,-18 Q 7,-24 9,-18 Q 7,-14 0,-18 Z", Paint.Solid(0xE0566A), Paint.Solid(0xA8324A), 0.8));
                Add(Paint.Oval(0, -18, 2, 2, Paint.Solid(0xC23E56), null, 0));
                break;

            case Toy.Wand:
                Add(Paint.Line("M -30,-1 L 18,-5", Paint.Solid(0, 50), 4));
                Add(Paint.Line("M -30,-3 L 18,-8", Paint.Solid(0xE8C38A), 2.6));
                Add(Paint.Line("M -30,-3 L -22,-3.8", Paint.Solid(0xB98A4E), 3.2));
                Add(Paint.Line("M 18,-8 Q 22,-9 24,-7", Paint.Solid(0xD9D0F5), 0.8));
                // Three tufts share a root at (24, -7). Each one is rotated about that root by its
                // own angle, so they fan out from the wand's tip.
                foreach ((double angle, uint colour) in new[] { (-28.0, 0xFF7AA8u), (0.0, 0xFFD45Cu), (26.0, 0x7AD7FFu) })
                {
                    Canvas tuft = new();
                    tuft.RenderTransform = new RotateTransform(angle, 24, -7);
                    tuft.Children.Add(Paint.Shape("M 24,-7 Q 31,-13 40,-8 Q 31,-2 24,-7 Z", Paint.Solid(colour), null, 0));
                    tuft.Children.Add(Paint.Line("M 24,-7 L 39,-8", Paint.Solid(0xFFFFFF, 150), 0.6));
                    Add(tuft);
                }
                break;

            case Toy.Glass:
                Add(Paint.Oval(0, 0, 10, 2.6, Paint.Solid(0, 50), null, 0));
                Add(Paint.Shape("M -8,-14 L 8,-14 L 7,-0.5 L -7,-0.5 Z", Paint.Solid(0x8FC4FF, 90), null, 0));
                Add(Paint.Shape("M -9.5,-27 L 9.5,-27 L 7.5,0 L -7.5,0 Z", Paint.Solid(0xDCEEFF, 70), Paint.Solid(0xEAF4FF, 220), 1.2));
                Add(Paint.Oval(0, -27, 9.5, 2.4, null, Paint.Solid(0xEAF4FF, 220), 1));
                Add(Paint.Line("M -6,-23 L -5,-5", Paint.Solid(0xFFFFFF, 200), 1.4));
                break;
        }
    }
}

/// <summary>
/// A bird that flies in to its perch when it is called, sings there, and flies off again.
/// </summary>
internal sealed class Bird : Canvas
{
    /// <summary>Where it sings from.</summary>
    public static readonly Point Perch = new(152, 259);
    /// <summary>
    /// A flight in starts from Away and a flight out ends at Gone, so the bird arrives and leaves
    /// along different lines.
    /// </summary>
    private static readonly Point Away = new(226, 196);
    private static readonly Point Gone = new(220, 112);

    public enum BirdState { Away, Coming, Here, Leaving }

    private readonly TranslateTransform _place = new();
    /// <summary>
    /// Centred on the wing root at (-1, -9), so flipping ScaleY flaps the wing about where it joins
    /// the body.
    /// </summary>
    private readonly ScaleTransform _wing = new(1, 1, -1, -9);
    /// <summary>
    /// Rotates about the neck point at (3, -12), so the head tilts without sliding.
    /// </summary>
    private readonly RotateTransform _head = new(0, 3, -12);
    private readonly Path _beakOpen;

    private double _start;
    private Point _from, _to;

    public BirdState State { get; private set; }

    /// <summary>When it last sang.</summary>
    public double LastSang { get; private set; } = double.NegativeInfinity;

    public Bird()
    {
        // The bird is placed only through this translation, not through Canvas.Left and Top, and
        // Current reads its position back from it.
        RenderTransform = _place;

        // The mirror flips the drawing, which is built facing +x, so the bird is shown facing the
        // other way.
        Canvas art = new() { RenderTransform = new ScaleTransform(-1, 1) };
        art.Children.Add(Paint.Shape("M -6,-8 L -15,-12 L -14,-5 Z", Paint.Solid(0x5D70A8), null, 0));
        art.Children.Add(Paint.Oval(0, -8, 8.5, 6.8, Paint.Solid(0x8FA3D9), null, 0));
        art.Children.Add(Paint.Oval(1.5, -6, 5.5, 4, Paint.Solid(0xDCE3F7), null, 0));

        Canvas head = new() { RenderTransform = _head };
        head.Children.Add(Paint.Oval(5, -14, 5.2, 5.2, Paint.Solid(0x8FA3D9), null, 0));
        head.Children.Add(Paint.Shape("M 9.6,-15.2 L 14,-14 L 9.6,-12.8 Z", Paint.Solid(0xFFB061), null, 0));
        _beakOpen = Paint.Shape("M 9.6,-14 L 13.6,-11.4 L 9.6,-12.6 Z", Paint.Solid(0xE08A3A), null, 0);
        head.Children.Add(_beakOpen);
        head.Children.Add(Paint.Oval(6.6, -15.2, 1.2, 1.2, Paint.Solid(0x1C1A2E), null, 0));
        head.Children.Add(Paint.Oval(7, -15.6, 0.4, 0.4, Brushes.White, null, 0));
        art.Children.Add(head);

        Path wing = Paint.Shape("M -6,-10 Q 0,-13 5,-8 Q -1,-4 -6,-10 Z", Paint.Solid(0x6F83BD), null, 0);
        wing.RenderTransform = _wing;
        art.Children.Add(wing);
        art.Children.Add(Paint.Line("M -1,-1.4 L -1,1 M 2,-1.4 L 2,1", Paint.Solid(0xFFB061), 1));

        Children.Add(art);

        State = BirdState.Away;
        // The bird starts Away and hidden until Come.
        Visibility = Visibility.Hidden;
    }

    public void Come(double now)
    {
        // Calls while it is already coming or perched are ignored. A bird that is leaving turns
        // around from where it is drawn now.
        if (State is BirdState.Coming or BirdState.Here) return;
        Fly(now, State == BirdState.Leaving ? Current : Away, Perch, BirdState.Coming);
        Visibility = Visibility.Visible;
    }

    /// <summary>
    /// This only stamps the time. Animate reads it only while Here, so a song stamped during the
    /// flight in plays for whatever is left of its 2.6 seconds after arrival.
    /// </summary>
    public void Sing(double now) => LastSang = now;

    public void Leave(double now)
    {
        // Works from Coming too, so a bird still flying in turns back mid-air. While Away or
        // Leaving, it does nothing.
        if (State is BirdState.Coming or BirdState.Here) Fly(now, Current, Gone, BirdState.Leaving);
    }

    /// <summary>
    /// In Away, nothing moves.
    /// </summary>
    public void Animate(double now)
    {
        double t = now - _start;
        switch (State)
        {
            case BirdState.Coming or BirdState.Leaving:
                // Every flight takes 0.6 seconds. Ease.Out is used when arriving and Ease.In when
                // leaving.
                double k = Math.Clamp(t / 0.6, 0, 1);
                double ease = State == BirdState.Coming ? Ease.Out(k) : Ease.In(k);
                _place.X = Ease.Lerp(_from.X, _to.X, ease);
                // Subtracts 14 × Ease.Bump(k) from Y, lifting the flight path into an arc.
                _place.Y = Ease.Lerp(_from.Y, _to.Y, ease) - 14 * Ease.Bump(k);
                // The sign of sin(now × 55) switches the wing between up and flipped, about 8.75
                // flaps per second.
                _wing.ScaleY = Math.Sin(now * 55) > 0 ? 1 : -1.2;
                if (k >= 1)
                {
                    // At the end, an arrival becomes Here and stays visible, and a departure
                    // becomes Away and is hidden.
                    State = State == BirdState.Coming ? BirdState.Here : BirdState.Away;
                    Visibility = State == BirdState.Here ? Visibility.Visible : Visibility.Hidden;
                    _wing.ScaleY = 1;
                }
                break;

            case BirdState.Here:
                double sang = now - LastSang;
                // The first LastSang is negative infinity, so sang is infinite and the bird is not
                // singing. Requiring sang ≥ 0 also rules out a stamp later than now.
                bool singing = sang >= 0 && sang < 2.6;
                // The beak opens while sin(sang × 26) is positive, about four times a second.
                _beakOpen.Visibility = singing && Math.Sin(sang * 26) > 0 ? Visibility.Visible : Visibility.Hidden;
                // While singing, the head tilts up around -10 degrees, plus or minus 6. Otherwise
                // it sways 4 degrees slowly.
                _head.Angle = singing ? -10 + 6 * Math.Sin(sang * 13) : 4 * Math.Sin(now * 1.7);
                // It holds still; only an occasional hop breaks that up.
                double hop = now % 3.1 / 3.1;
                _place.Y = Perch.Y - (hop > 0.9 ? 5 * Ease.Bump((hop - 0.9) / 0.1) : 0);
                break;
        }
    }

    /// <summary>
    /// Read from the transform, so a turnaround starts exactly where the bird is drawn.
    /// </summary>
    private Point Current => new(_place.X, _place.Y);

    /// <summary>
    /// Restarts the flight clock. Visibility is left to the callers.
    /// </summary>
    private void Fly(double now, Point from, Point to, BirdState state)
    {
        _start = now;
        _from = from;
        _to = to;
        State = state;
    }
}
