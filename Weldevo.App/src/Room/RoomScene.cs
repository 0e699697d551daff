using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Weldevo.Core.About;
using Weldevo.Windows;

namespace Weldevo.App.Room;

/// <summary>The sleeping room. The cat naps curled on her cushion; the toys, the window and
/// the door make sounds when tapped, and a voice is heard too. Enough noise wakes her: she
/// stands, stretches, walks over, investigates, scolds, and goes back to bed.</summary>
internal sealed class RoomScene : Grid
{
    static readonly Point Bed = new(House.CushionAt.X - 8, House.CushionAt.Y);
    static readonly Point Front = new(200, 394);   // on the floor in front
    const double RippleSeconds = 1.5;

    readonly SceneClock _clock;
    readonly Napper _napper = new();
    readonly House _house = new();
    readonly Viewbox _box;
    readonly TranslateTransform _boxRise = new();
    readonly Rectangle _sky;
    readonly NightSkyEffect? _skyFx;
    readonly Canvas _fallbackStars = new();
    readonly Path _ground = new();
    readonly Canvas _catHost = new();
    readonly Canvas _zzz = new();
    readonly List<Thing> _things = [];
    readonly Bird _bird = new();
    readonly SoundBoard _sounds = new();
    readonly Random _rnd = new();
    readonly CancellationTokenSource _life = new();
    readonly CatRig _cat;

    bool _busy;                      // a wake is in progress
    Toy _waking;
    double _alertUntil = -1, _alertTurn, _alertLift;
    double _shiverAt = -10, _nextTwitch = 3, _twitchUntil;
    double _knockAt = -10;
    double _tailSpeed = 1.3;
    readonly RippleEffect? _ripple;
    double _rippleA = -10, _rippleB = -10;   // the effect has two ripples; start both finished
    double _groundTop = -1000;               // where the house's floor line lands in the view
    Size _groundSize;
    Point _moon;                             // the moon's place in the view, as last sent to the sky
    double _moonRadius;
    double _houseShown = 1;

    // A pressed thing is dragged once the pointer has moved a few pixels; a press let go
    // without a drag is a tap and makes the thing's sound.
    Thing? _held;
    Point _pressAt, _grab;
    bool _dragging;

    public RoomScene(SceneClock clock, Coat coat)
    {
        _clock = clock;
        ClipToBounds = true;
        Shaders = Gpu.Shaders;

        // The sky: a dark gradient. With shaders the night effect draws on it; without them
        // a fixed scatter of stars and a painted moon stand in.
        _sky = new Rectangle { Fill = Paint.Vertical(
            (0, Paint.Rgb(0x0E0C2B)), (0.6, Paint.Rgb(0x262266)), (1, Paint.Rgb(0x3D1C61))) };
        if (Shaders)
        {
            _skyFx = new NightSkyEffect();
            _sky.Effect = _skyFx;
        }
        else
        {
            var rnd = new Random(24);
            for (var n = 0; n < 46; n++)
            {
                var size = 1 + rnd.NextDouble() * 1.8;
                var dot = new Ellipse { Width = size, Height = size,
                    Fill = Paint.Solid(0xFFF6E0, (byte)(120 + rnd.Next(130))),
                    Tag = new Point(rnd.NextDouble(), rnd.NextDouble() * 0.7) };
                _fallbackStars.Children.Add(dot);
            }
            _house.BirdLayer.Children.Add(Paint.Oval(House.MoonAt.X, House.MoonAt.Y, 40, 40, Paint.Glow(Paint.Rgb(0x8C88CC), 0.35)));
            _house.BirdLayer.Children.Add(Paint.Oval(House.MoonAt.X, House.MoonAt.Y, House.MoonRadius, House.MoonRadius, Paint.Solid(0xFFF3D6)));
        }

        Children.Add(_sky);
        Children.Add(_fallbackStars);

        // The ground behind, the house above. A low hill across the bottom of the view.
        _ground.Fill = Paint.Vertical((0, Paint.Rgb(0x17143D)), (1, Paint.Rgb(0x0B0920)));
        Children.Add(_ground);
        _box = new Viewbox { Child = _house, Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Bottom, RenderTransform = _boxRise };
        Children.Add(_box);
        // The bird lives on the house's bird layer.
        _house.BirdLayer.Children.Add(_bird);

        foreach (var (kind, x, y) in new[] {
            (Toy.Glass, 58.0, 334.0), (Toy.Bell, 106.0, 326.0), (Toy.Mouse, 88.0, 388.0),
            (Toy.Bag, 318.0, 330.0), (Toy.Can, 336.0, 384.0), (Toy.Wand, 264.0, 393.0) })
        {
            var thing = new Thing(kind, new Point(x, y));
            Hook(thing);
            _things.Add(thing);
            _house.Stage.Children.Add(thing);
        }
        // The door and the window take a tap too.
        _house.Children.Add(Hotspot(Toy.Bird, House.WindowShape));
        _house.Children.Add(Hotspot(Toy.Door, Paint.Geo("M 290,302 L 290,166 Q 290,154 302,154 L 350,154 Q 362,154 362,166 L 362,302 Z")));

        var cat = new CatRig(coat);
        cat.X = Bed.X;
        cat.Y = Bed.Y;
        cat.Pose = Pose.Curl;
        cat.Eyes = Eyes.Closed;
        _cat = cat;
        _catHost.Children.Add(cat);
        _catHost.IsHitTestVisible = false;
        if (Shaders)
        {
            // The room's light: a rim from above.
            _catHost.Effect = new RimLightEffect { ToLight = new Point(-0.022, -0.030),
                Rim = coat.Key == "midnight" ? Color.FromArgb(200, 170, 180, 255) : Color.FromArgb(150, 215, 222, 255) };
            _ripple = new RippleEffect();
            Effect = _ripple;
        }
        _house.Stage.Children.Add(_catHost);
        _zzz.IsHitTestVisible = false;
        Panel.SetZIndex(_zzz, 1000);
        _house.Stage.Children.Add(_zzz);

        foreach (var name in new[] { "meow", "meow-cross", "can", "bird", "mouse", "bag",
                                     "bell", "wand", "glass", "knock" })
        {
            using var stream = typeof(RoomScene).Assembly.GetManifestResourceStream("Sounds." + name + ".wav");
            if (stream is not null) _sounds.Load(name, stream);
        }

        SizeChanged += (_, _) => Relayout();
    }

    public event Action? Touched;   // raised whenever a sound is made in the room
    public bool Shaders { get; }
    public bool Muted { get; set; }

    /// <summary>The margin around the house's view box.</summary>
    public Thickness HouseMargin { get => _box.Margin; set => _box.Margin = value; }

    /// <summary>How much of the night sky shows: the shader's reveal, or the fallback's
    /// opacity.</summary>
    public double SkyReveal
    {
        set
        {
            if (_skyFx is not null) _skyFx.Reveal = value;
            else _sky.Opacity = _fallbackStars.Opacity = value;
        }
    }

    /// <summary>Fades and lowers the house, sets its lights, and takes pointing only when the
    /// house is fully shown.</summary>
    public void ShowHouse(double shown, double lights)
    {
        _box.Opacity = shown;
        _houseShown = shown;
        IsHitTestVisible = shown >= 1;
        _boxRise.Y = 14 * (1 - shown);
        _house.Lights = lights;
        _ground.Opacity = Math.Max(0.35, shown);
    }

    public void Stop()
    {
        _life.Cancel(); _sounds.Dispose();
    }

    /// <summary>Draw the frame at the clock's now.</summary>
    public void Frame()
    {
        var now = _clock.Now;
        var dt = _clock.Delta;
        if (_skyFx is not null) _skyFx.Time = now;
        Relayout();
        _house.Animate(now);
        foreach (var thing in _things) thing.Animate(now);
        var knock = now - _knockAt;
        _house.DoorShake.X = knock < 0.8 ? 1.8 * Math.Sin(knock * 70) * Math.Exp(-knock * 4) : 0;
        _bird.Animate(now);
        // The bird leaves seven seconds after its last song, unless she is up for it.
        if (_bird.State == Bird.BirdState.Here && now - _bird.LastSang > 7 && (!_busy || _waking != Toy.Bird)) _bird.Leave(now);
        if (!_busy)
        {
            _napper.Advance(now);
            Sleep(now, dt);
        }
        _cat.TailPhase += dt * _tailSpeed;
        _cat.Apply();
        // She draws in front of what stands above her on the floor.
        Panel.SetZIndex(_catHost, (int)_cat.Y);
        Snore(now);
        if (_ripple is not null)
        {
            _ripple.ProgressA = Math.Clamp((now - _rippleA) / RippleSeconds, 0, 1);
            _ripple.ProgressB = Math.Clamp((now - _rippleB) / RippleSeconds, 0, 1);
        }
    }

    /// <summary>The resting life: a twitch now and then, ears and head turning when something
    /// stirs, a shiver when startled.</summary>
    void Sleep(double now, double dt)
    {
        var c = _cat;
        c.Breath += dt * 2 * Math.PI / 3.4;
        if (now >= _nextTwitch) { _twitchUntil = now + 0.2; _nextTwitch = now + 3 + _rnd.NextDouble() * 6; }
        var alert = now < _alertUntil;
        var target = now < _twitchUntil ? 0.5 : 0.0;
        c.EarPerk = Approach(c.EarPerk, alert ? 1 : target, alert ? 28 : 6, dt);
        c.EarTurn = Approach(c.EarTurn, alert ? _alertTurn : 0, alert ? 14 : 2.4, dt);
        c.HeadTurn = Approach(c.HeadTurn, alert ? _alertTurn : 0, alert ? 10 : 2, dt);
        c.HeadLift = Approach(c.HeadLift, alert ? _alertLift : 0, alert ? 10 : 1.8, dt);
        // Ears covered while the napper says so.
        c.CoverEars = Approach(c.CoverEars, _napper.CoveringEars ? 1 : 0, 5, dt);
        var shiver = now - _shiverAt;
        c.SquashY = shiver < 0.35 ? 1 - 0.035 * Math.Abs(Math.Sin(shiver * 40)) : 1;
        c.SquashX = 1;
        c.TailSwish = 0.35;                               // a tuck, ticking
        _tailSpeed = alert ? 4 : 1.3;
    }

    static double Approach(double value, double target, double rate, double dt)
        => target + (value - target) * Math.Exp(-rate * dt);

    /// <summary>Three z's drifting up over her while she sleeps undisturbed.</summary>
    void Snore(double now)
    {
        var show = !_busy && now >= _alertUntil + 0.6 && _box.Opacity > 0.9;
        if (_zzz.Children.Count == 0)
        {
            for (var n = 0; n < 3; n++)
                _zzz.Children.Add(new TextBlock { Text = "z", FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI"),
                    FontWeight = FontWeights.SemiBold, FontSize = 9 + 3 * n, Foreground = Paint.Solid(0xC7D2FE) });
        }
        for (var n = 0; n < 3; n++)
        {
            var z = _zzz.Children[n];
            var k = ((now / 3 + n / 3.0) % 1 + 1) % 1;
            Canvas.SetLeft(z, _cat.X - 34 + k * 16 + 3 * Math.Sin(k * 9));
            Canvas.SetTop(z, _cat.Y - 70 - k * 30);
            z.Opacity = show ? Ease.Bump(k) * 0.85 : 0;
        }
    }

    /// <summary>Fits the ground, the fallback stars and the shader's moon to the view.</summary>
    void Relayout()
    {
        if (ActualWidth < 1 || _house.ActualWidth < 1) return;
        var floor = _house.TranslatePoint(new Point(0, 406), this);
        var size = new Size(ActualWidth, ActualHeight);
        if (Math.Abs(floor.Y - _groundTop) > 0.5 || size != _groundSize)
        {
            _groundTop = floor.Y;
            _groundSize = size;
            var w = ActualWidth;
            var h = ActualHeight;
            var top = _groundTop - 6;
            var hill = Geometry.Parse(FormattableString.Invariant(
                $"M 0,{top + 10} Q {w / 2},{top - 8} {w},{top + 10} L {w},{h} L 0,{h} Z"));
            hill.Freeze();
            _ground.Data = hill;
            foreach (Ellipse star in _fallbackStars.Children)
            {
                var at = (Point)star.Tag;
                Canvas.SetLeft(star, at.X * w);
                Canvas.SetTop(star, at.Y * h);
            }
        }
        if (_skyFx is not null)
        {
            var moon = _house.TranslatePoint(House.MoonAt, this);
            var radius = (_house.TranslatePoint(new Point(House.MoonRadius, 0), this).X - _house.TranslatePoint(new Point(0, 0), this).X) * _houseShown;
            if (moon != _moon || radius != _moonRadius)
            {
                _moon = moon;
                _moonRadius = radius;
                _skyFx.Size = new Point(ActualWidth, ActualHeight);
                _skyFx.Moon = new Point3D(moon.X / ActualWidth, moon.Y / ActualHeight, radius / ActualHeight);
                if (_ripple is not null) _ripple.Aspect = ActualWidth / ActualHeight;
            }
        }
    }

    /// <summary>A clickable, focusable area of the house that makes a toy's sound.</summary>
    UIElement Hotspot(Toy kind, Geometry shape)
    {
        var spot = new Path { Data = shape, Fill = Brushes.Transparent, Focusable = true, Cursor = Cursors.Hand };
        var name = Ui.Text(kind == Toy.Bird ? "ToyBird" : "ToyDoor");
        spot.ToolTip = name + "\n" + Ui.Text("ToyClick");
        AutomationProperties.SetName(spot, name);
        var at = kind == Toy.Bird ? House.WindowCenter : new Point(House.DoorRect.X + House.DoorRect.Width / 2, 230);
        spot.MouseLeftButtonUp += (_, e) =>
        {
            Sound(kind, at, null);
            e.Handled = true;
        };
        spot.KeyDown += (_, e) =>
        {
            if (e.Key is Key.Enter or Key.Space)
            {
                Sound(kind, at, null);
                e.Handled = true;
            }
        };
        return spot;
    }

    /// <summary>A toy takes a tap, a drag, and the keyboard: arrows move it, Enter or Space
    /// sound it.</summary>
    void Hook(Thing thing)
    {
        var name = Ui.Text("Toy" + thing.Kind);
        thing.ToolTip = name + "\n" + Ui.Text("ToyClickDrag");
        AutomationProperties.SetName(thing, name);
        thing.MouseLeftButtonDown += (_, e) =>
        {
            _held = thing;
            _dragging = false;
            _pressAt = e.GetPosition(this);
            var p = e.GetPosition(_house);
            _grab = new Point(p.X - thing.At.X, p.Y - thing.At.Y);
            thing.CaptureMouse();
            thing.Focus();
            e.Handled = true;
        };
        thing.MouseMove += (_, e) =>
        {
            if (_held != thing || e.LeftButton != MouseButtonState.Pressed) return;
            if (!_dragging && (e.GetPosition(this) - _pressAt).Length > 4)
            {
                _dragging = true;
                thing.Held = true;
                thing.Cursor = Cursors.SizeAll;
            }
            if (_dragging)
            {
                var p = e.GetPosition(_house);
                thing.Move(new Point(p.X - _grab.X, p.Y - _grab.Y));
            }
        };
        thing.MouseLeftButtonUp += (_, e) =>
        {
            if (_held != thing) return;
            thing.ReleaseMouseCapture();
            _held = null;
            thing.Held = false;
            thing.Cursor = Cursors.Hand;
            if (!_dragging) Sound(thing.Kind, thing.At, thing);
            else thing.Jiggle(_clock.Now, 0.5);
            _dragging = false;
            e.Handled = true;
        };
        thing.LostMouseCapture += (_, _) =>
        {
            if (_held != thing) return;
            _held = null;
            thing.Held = false;
            thing.Cursor = Cursors.Hand;
        };
        thing.KeyDown += (_, e) =>
        {
            var step = e.Key switch
            {
                Key.Left => new Vector(-8, 0),
                Key.Right => new Vector(8, 0),
                Key.Up => new Vector(0, -6),
                Key.Down => new Vector(0, 6),
                _ => default
            };
            if (e.Key is Key.Enter or Key.Space)
            {
                Sound(thing.Kind, thing.At, thing);
                e.Handled = true;
                return;
            }
            if (step != default(Vector))
            {
                thing.Move(thing.At + step);
                e.Handled = true;
            }
        };
    }

    public void Voice(double loudness)
    {
        var at = new Point(ActualWidth / 2, ActualHeight - 20);
        StartRipple(at);
        Touched?.Invoke();
        React(_napper.Hear(Toy.Voice, _clock.Now, loudness), Toy.Voice,
              new Point(Front.X, 470), null);
    }

    void Sound(Toy kind, Point at, Thing? thing)
    {
        var now = _clock.Now;
        Play(kind switch { Toy.Can => "can", Toy.Bird => "bird", Toy.Mouse => "mouse",
            Toy.Bag => "bag", Toy.Bell => "bell", Toy.Wand => "wand", Toy.Glass => "glass",
            _ => "knock" }, at.X, 1);
        StartRipple(_house.TranslatePoint(at, this));
        thing?.Jiggle(now, 1);
        if (kind == Toy.Door) _knockAt = now;
        if (kind == Toy.Bird) { _bird.Come(now); _bird.Sing(now); }
        Touched?.Invoke();
        React(_napper.Hear(kind, now, 1), kind, at, thing);
    }

    void React(Reaction r, Toy kind, Point at, Thing? thing)
    {
        var now = _clock.Now;
        switch (r.Kind)
        {
            case Heard.Ears:
                var dx = at.X - _cat.X;
                _alertUntil = now + 1.3;
                _alertTurn = kind == Toy.Voice ? 0 : Math.Sign(dx) * Math.Clamp(Math.Abs(dx) / 120, 0.35, 1);
                _alertLift = Math.Clamp(r.Gain * 2.2, 0.25, 1);
                break;
            case Heard.Muffled:
                _shiverAt = now;
                break;
            case Heard.Wakes:
                _busy = true;
                _waking = kind;
                _ = WakeUp(kind, thing, at);
                break;
        }
    }

    void Play(string name, double x, double volume)
    {
        if (!Muted) _sounds.Play(name, (float)Math.Clamp((x - 200) / 250, -0.8, 0.8), (float)volume);
    }

    void StartRipple(Point at)
    {
        if (_ripple is null || ActualWidth < 1) return;
        var uv = new Point(at.X / ActualWidth, at.Y / ActualHeight);
        if (_rippleA <= _rippleB) { _rippleA = _clock.Now; _ripple.CenterA = uv; }
        else { _rippleB = _clock.Now; _ripple.CenterB = uv; }
    }

    // --- the routine: plain awaits on the UI thread ---------------------------------------

    Task Tween(double seconds, Action<double> apply, Func<double, double>? ease = null)
        => _clock.Tween(seconds, apply, ease, _life.Token);

    Task Wait(double seconds) => _clock.Delay(seconds, _life.Token);
    Task NextFrame() => _clock.NextFrame(_life.Token);

    /// <summary>The cat's scale at a floor y.</summary>
    static double Depth(double y) => 1 + 0.1 * (y - Bed.Y) / 46;

    async Task WakeUp(Toy kind, Thing? thing, Point at)
    {
        var c = _cat;
        var angrier = _napper.Grumpiness >= 1;
        try
        {
            // 1. Up: head raised, ears forward, eyes wide.
            c.Eyes = Eyes.Wide;
            var lift = c.HeadLift;
            await Tween(0.22, t =>
            {
                c.HeadLift = Ease.Lerp(lift, 1, t);
                c.EarPerk = 1;
                c.CoverEars *= 1 - t;
            }, Ease.Out);
            await Wait(0.45);
            c.Eyes = Eyes.Open;

            // 2. Onto her feet and across the room.
            Func<Point> stand = kind switch
            {
                Toy.Bird => () => new Point(116, 312),     // below the window
                Toy.Door => () => new Point(276, 312),     // before the door
                Toy.Voice => () => Front,
                _ => () => StandBy(thing)                  // beside the thing
            };
            c.Facing = stand().X >= c.X ? 1 : -1;
            c.Crouch = 1;
            c.WalkAmount = 0;
            await Become(Pose.Side, 0.3);
            c.HeadLift = 0;
            await Tween(0.75, t => { c.Stretch = Ease.Bump(t); c.Crouch = 1 - Ease.InOut(t); });
            c.Stretch = c.Crouch = 0;
            await WalkTo(stand);
            if (thing is not null) c.Facing = thing.At.X >= c.X ? 1 : -1;
            await Investigate(kind, thing);

            // 3. A scolding for waking her.
            await Scold(angrier);

            // A voice brought her up close; she steps back to the floor first.
            if (kind == Toy.Voice)
            {
                var s0 = c.Scale;
                var y0 = c.Y;
                await Tween(0.5, t =>
                {
                    c.Scale = Ease.Lerp(s0, Depth(Front.Y), t);
                    c.Y = Ease.Lerp(y0, Front.Y, t);
                });
            }

            // 4. Back to bed and settle.
            await WalkTo(() => Bed);
            await Settle();
            _napper.BackToSleep(_clock.Now);
        }
        catch (OperationCanceledException) { return; }
        _busy = false;
    }

    /// <summary>Where to stand beside a thing: on her side of it, unless that is off the floor.</summary>
    Point StandBy(Thing thing)
    {
        var side = thing.At.X >= _cat.X ? -1 : 1;
        var x = thing.At.X + side * 52;
        if (x < 56 || x > 344) x = thing.At.X - side * 52;
        return new Point(x, Math.Clamp(thing.At.Y - 3, House.Floor.Top, House.Floor.Bottom));
    }
    async Task Become(Pose pose, double seconds = 0.2)
    {
        if (_cat.Pose == pose) return;
        _cat.FromPose = _cat.Pose;
        _cat.Pose = pose;
        await Tween(seconds, t => _cat.Blend = t, Ease.InOut);
        _cat.Blend = 1;
    }

    async Task WalkTo(Func<Point> destination)
    {
        var c = _cat;
        var target = destination();
        c.Facing = target.X >= c.X ? 1 : -1;
        await Become(Pose.Side);
        while (true)
        {
            var there = destination();            // a thing being carried may have moved
            var step = new Vector(there.X - c.X, there.Y - c.Y);
            if (step.Length < 1.5) break;
            if (Math.Abs(step.X) > 3) c.Facing = step.X > 0 ? 1 : -1;
            // The foot starts planted and the body starts moving: accelerate, then travel.
            c.WalkAmount = Math.Min(1, c.WalkAmount + _clock.Delta * 4);
            // Speed in house points per second, scaled with the depth where she stands now.
            var speed = 45.16129032258065 * c.Scale * c.WalkAmount;
            var limit = Math.Min(step.Length, speed * _clock.Delta);
            step.Normalize();
            c.X += step.X * limit;
            c.Y += step.Y * limit;
            c.Scale = Depth(c.Y);
            c.WalkPhase += _clock.Delta * 2 * Math.PI * 2;
            await NextFrame();
        }
        // A short deceleration instead of a hard stop.
        var amount = c.WalkAmount;
        await Tween(0.15, t => c.WalkAmount = amount * (1 - t));
    }

    async Task Sniff(double seconds)
    {
        var c = _cat;
        await Tween(0.22, t => c.Sniff = t);
        var start = _clock.Now;
        while (_clock.Now - start < seconds)
        {
            c.Sniff = 0.85 + 0.15 * Math.Sin((_clock.Now - start) * 22);
            await NextFrame();
        }
        await Tween(0.2, t => c.Sniff = 1 - t);
    }

    /// <summary>One paw up and down. <paramref name="hit"/> is called between the raise and
    /// the lowering.</summary>
    async Task Paw(Action? hit, double height = 1)
    {
        await Tween(0.14, t => _cat.PawUp = t * height, Ease.Out);
        hit?.Invoke();
        await Tween(0.18, t => _cat.PawUp = height * (1 - t));
    }

    async Task Investigate(Toy kind, Thing? thing)
    {
        var c = _cat;
        var x = thing?.At.X ?? c.X;
        switch (kind)
        {
            case Toy.Can:   // a sniff, a knock on the tin, another sniff
                await Sniff(0.6);
                await Paw(() => { thing!.Jiggle(_clock.Now, 2.6); Play("can", x, 0.4); });
                await Sniff(0.4);
                break;
            case Toy.Mouse:  // a sniff, then two light pats
                await Sniff(0.3);
                for (var n = 0; n < 2; n++)
                {
                    await Paw(() => { thing!.Jiggle(_clock.Now, 1.3); Play("mouse", x, 0.4); }, 0.8);
                    await Wait(0.12);
                }
                break;
            case Toy.Bag:
                await Sniff(0.5);
                await Paw(() => { thing!.Jiggle(_clock.Now, 1.6); Play("bag", x, 0.35); });
                break;
            case Toy.Bell:   // it's a bell, so it rings, and it rolls a little away from her
                await Sniff(0.3);
                await Paw(() =>
                {
                    thing!.Jiggle(_clock.Now, 1.5);
                    thing.Move(thing.At + new Vector(12 * c.Facing, 0));
                    Play("bell", x, 0.45);
                });
                break;
            case Toy.Wand:   // a pounce onto it
                await Pounce(16 * c.Facing);
                thing!.Jiggle(_clock.Now, 1.8);
                Play("wand", x, 0.5);
                await Wait(0.3);
                break;
            case Toy.Glass:  // a long sniff, and it rings faintly
                await Sniff(0.7);
                thing!.Jiggle(_clock.Now, 1.6);
                Play("glass", x, 0.3);
                await Wait(0.4);
                break;
            case Toy.Bird:   // up at the window, paws reaching, and the bird is gone
                c.Facing = 1;
                c.HeadTurn = 0;
                await Become(Pose.Back, 0.25);
                await Tween(0.35, t => c.RearUp = t, Ease.Out);
                await Paw(() => _bird.Leave(_clock.Now), 0.8);
                await Paw(null, 0.8);
                await Wait(0.4);
                await Tween(0.3, t => c.RearUp = 1 - t);
                await Become(Pose.Side, 0.25);
                break;
            case Toy.Door:   // a look up at the door, puzzled
                c.HeadTurn = 0;
                await Become(Pose.Front);
                await Tween(0.3, t => c.LookUp = t);
                await Wait(0.3);
                await Tween(0.25, t => c.Question = t, Ease.Back);
                await Tween(0.3, t => c.HeadTurn = 0.5 * t);
                await Wait(0.6);
                await Tween(0.2, t => { c.Question = 1 - t; c.LookUp = 1 - t; c.HeadTurn = 0.5 * (1 - t); });
                break;
            case Toy.Voice:  // she comes up close, then looks about for who spoke
                c.HeadTurn = 0;
                c.Eyes = Eyes.Wide;
                await Become(Pose.Front);
                var s0 = c.Scale;
                var y0 = c.Y;
                await Tween(0.7, t =>
                {
                    c.Scale = Ease.Lerp(s0, 1.9, t);
                    c.Y = Ease.Lerp(y0, 436, t);
                });
                await Tween(0.3, t => c.HeadTurn = 0.4 * t);
                await Wait(0.25);
                await Tween(0.4, t => c.HeadTurn = 0.4 - 0.8 * t);
                await Wait(0.25);
                await Tween(0.25, t => c.HeadTurn = -0.4 * (1 - t));
                break;
        }
    }

    /// <param name="forward">Signed distance of the leap.</param>
    async Task Pounce(double forward)
    {
        var c = _cat;
        await Tween(0.3, t => c.Crouch = 0.85 * t, Ease.Out);
        var start = _clock.Now;
        while (_clock.Now - start < 0.55)     // the wiggle before the leap
        {
            var k = _clock.Now - start;
            c.Wiggle = 3.5 * Math.Sin(k * 28) * Ease.Bump(Math.Min(1, k / 0.55));
            await NextFrame();
        }
        c.Wiggle = 0;
        var fromX = c.X;
        await Tween(0.36, t =>                // the leap
        {
            c.Lift = 16 * Ease.Bump(t);
            c.X = fromX + forward * t;
            c.Crouch = t < 0.2 ? Ease.Lerp(0.85, 0, t / 0.2) : t > 0.8 ? Ease.Lerp(0, 0.6, (t - 0.8) / 0.2) : 0;
            c.Leap = Ease.Bump(t);
        }, Ease.Linear);
        c.Lift = c.Leap = 0;
        await Tween(0.25, t => c.Crouch = 0.6 * (1 - t), Ease.Out);
    }

    async Task Scold(bool angrier)
    {
        var c = _cat;
        c.Sniff = c.PawUp = c.RearUp = c.Crouch = c.Stretch = c.Wiggle = c.Leap = 0;
        c.WalkAmount = 0;
        await Become(Pose.Front);
        c.Eyes = Eyes.Angry;
        c.EarPerk = 1;
        c.EarTurn = 0;
        _tailSpeed = 5;
        c.TailSwish = 0.8;
        var puff = angrier ? 1.0 : 0.6;
        await Tween(0.3, t => { c.EarFlat = 0.55 * t; c.Puff = puff * 0.5 * t; c.TailUp = t; }, Ease.Out);
        c.Scolding = true;
        c.MouthOpen = true;
        Play(angrier ? "meow-cross" : "meow", c.X, angrier ? 1 : 0.85);
        await Tween(0.2, t => { c.Puff = puff * Ease.Lerp(0.5, 1, t); c.Anger = t; }, Ease.Back);
        var start = _clock.Now;
        var hold = angrier ? 1.3 : 0.8;
        while (_clock.Now - start < hold)
        {
            var k = _clock.Now - start;
            if (angrier) c.Stamp = Math.Max(0, Math.Sin(k * Math.PI * 3));
            await NextFrame();
        }
        c.Stamp = 0;
        c.MouthOpen = false;
        await Wait(0.2);
        var away = _rnd.Next(2) == 0 ? -0.7 : 0.7;
        c.Eyes = Eyes.Closed;
        _tailSpeed = 7;
        c.TailSwish = 1;
        await Tween(0.25, t => { c.HeadTurn = away * t; c.LookUp = 0.5 * t; });   // head up and away
        await Wait(0.5);
        await Tween(0.3, t =>
        {
            c.Anger = 1 - t;
            c.Puff = puff * (1 - t);
            c.TailUp = 1 - t;
            c.EarFlat = 0.55 * (1 - t);
        });
        c.LookUp = 0;
        c.HeadTurn = 0;
        c.Scolding = false;
        c.Eyes = Eyes.Open;
        _tailSpeed = 2;
        c.TailSwish = 0.5;
    }

    async Task Settle()
    {
        var c = _cat;
        c.X = Bed.X;
        c.Y = Bed.Y;
        c.Scale = 1;
        await Tween(0.6, t => c.Crouch = t, Ease.InOut);
        c.Eyes = Eyes.Closed;
        c.EarPerk = 0.3;
        c.HeadTurn = c.EarTurn = 0;
        c.HeadLift = 0.6;
        await Become(Pose.Curl, 0.45);
        c.Crouch = 0;
        await Tween(0.6, t => c.HeadLift = 0.6 * (1 - t), Ease.InOut);
        _tailSpeed = 1.3;
        c.TailSwish = 0.35;
    }
}
