/*
 * Runs a window that pairs an animated room scene with a release timeline built from an embedded
 * changelog, all driven by one SceneClock. While the window is active and not minimized, each
 * rendered frame advances the clock and plays the intro by elapsed seconds. The same frame steps
 * the room, pulses the latest release's glow and fades the microphone meter. A click or key press
 * during the intro jumps straight to its end state. After that, the expand toggle tweens the
 * column split and house margins, and microphone peaks can trigger the room's voice reaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Weldevo.App.Room;
using Weldevo.Core.About;
using Weldevo.Core.Pipeline;
using Weldevo.Windows;
using Path = System.Windows.Shapes.Path;

namespace Weldevo.App;

/// The room and the version history side by side: the room carries the
/// intro first and then keeps 40% of the window, the releases the rest
/// until the room is expanded — and your voice reaches the house through
/// the microphone, if you turn it on.
public partial class VersionWindow : Window
{
    /// The intro's length in seconds; after it the intro layer is gone.
    private const double IntroLength = 3.7;

    /// The house's margins in the room, normal and expanded.
    private static readonly Thickness HouseNormal = new(16, 132, 16, 92);
    /// <summary>
    /// Only the top margin differs from HouseNormal, so expanding lifts the house 98 pixels while
    /// the sides and bottom stay put.
    /// </summary>
    private static readonly Thickness HouseExpanded = new(16, 34, 16, 92);

    private readonly AppSettings _settings;
    private readonly Action _save;
    private readonly Action<string> _log;
    private readonly SceneClock _clock = new();
    private readonly RoomScene _room;
    private readonly SignatureWriter _signature;
    /// <summary>
    /// The timeline title first, then one row per release in changelog order; the intro fades and
    /// slides these in with a stagger by index.
    /// </summary>
    private readonly List<FrameworkElement> _cards = [];
    /// <summary>
    /// One path per ring of the intro's closing arcs, eight rings spaced 45 degrees apart.
    /// </summary>
    private readonly Path[] _waves = new Path[8];
    private readonly Image _introLogo = new() { Width = 120, Height = 120 };
    private readonly Path _flash = new()
    {
        Fill = Paint.Linear(new Point(0, 1), (0, Paint.Rgb(16775382)), (1, Paint.Rgb(16762941)))
    };
    private readonly Ellipse _flashGlow = new()
    {
        Width = 260,
        Height = 260,
        Fill = Paint.Glow(Paint.Rgb(16766044), 0.7)
    };

    /// <summary>
    /// Set only when a release is built as the latest; OnFrame pulses it on every frame while it is
    /// non-null.
    /// </summary>
    private Ellipse? _latestGlow;
    /// <summary>
    /// TimeSpan.Zero marks "no previous frame", so the next frame gets a zero step instead of a
    /// large jump.
    /// </summary>
    private TimeSpan _lastFrame;
    private bool _running;
    private bool _introDone;
    private bool _signatureStarted;
    private bool _expanded;
    /// <summary>
    /// NaN until the first frame is painted; OnFrame does not run the intro before then.
    /// </summary>
    private double _introStart = double.NaN;
    /// <summary>
    /// The room column's star share: 0.4 normally, 1.0 when expanded, with values in between during
    /// a tween.
    /// </summary>
    private double _share = 0.4;

    private double _micLevel;
    private MicrophoneLevelMeter? _mic;
    /// <summary>
    /// Starts far in the past so the first loud peak passes the half-second spacing check in Heard.
    /// </summary>
    private double _lastVoice = -10;

    internal VersionWindow(AppSettings settings, Action save, Action<string> log)
    {
        _settings = settings;
        _save = save;
        _log = log;
        InitializeComponent();

        // The room gets one entry of Coat.All, picked at random on each opening of the window.
        _room = new RoomScene(_clock, Coat.All[Random.Shared.Next(Coat.All.Length)])
        {
            HouseMargin = HouseNormal,
            Muted = settings.RoomMuted
        };
        LeftPanel.Children.Insert(0, _room);
        // Any touch on the room hides the hint. After the intro IntroAt no longer runs, so nothing
        // brings the hint back.
        _room.Touched += () => Hint.Opacity = Math.Min(Hint.Opacity, 0);
        var version = typeof(App).Assembly.GetName().Version!.ToString(3);
        Logo.Source = _introLogo.Source = SettingsWindow.ProgramImage(256);
        AppName.Text = Ui.AppName;
        VersionText.Text = Ui.Text("AboutVersion", version);
        _signature = new SignatureWriter(
            Paint.Linear(new Point(1, 0.3), (0, Paint.Rgb(16773800)), (1, Paint.Rgb(16762941))));
        SignatureHost.Content = _signature;
        Hint.Text = Ui.Text("RoomHint");
        MicText.Text = Ui.Text("RoomMic");
        MicButton.ToolTip = Ui.Text("RoomMicHint");
        ExpandButton.ToolTip = Ui.Text("RoomExpand");
        System.Windows.Automation.AutomationProperties.SetName(ExpandButton, Ui.Text("RoomExpand"));
        ShowMute();
        BuildTimeline();
        BuildIntro();

        // Frames run only while the window is active; minimizing or deactivating detaches the
        // per-frame handler.
        Activated += (_, _) => Run(true);
        Deactivated += (_, _) => Run(false);
        StateChanged += (_, _) => Run(WindowState is not WindowState.Minimized && IsActive);
        // The intro starts at the first painted frame.
        ContentRendered += (_, _) => _introStart = _clock.Now;
        // Preview handlers see the click before any child does, so the first click in the intro
        // only skips it and does not reach the room or buttons.
        PreviewMouseDown += (_, e) =>
        {
            if (!_introDone)
            {
                SkipIntro();
                e.Handled = true;
            }
        };
        PreviewKeyDown += OnKey;
        // Detaches the frame handler and releases the microphone and room before the window goes
        // away.
        Closed += (_, _) =>
        {
            Run(false);
            StopMic();
            _room.Stop();
        };
    }

    private void Run(bool on)
    {
        // Guards against adding OnFrame to Rendering twice, which would step the clock twice per
        // frame.
        if (on == _running)
            return;
        _running = on;
        // Cleared so the first frame after resuming uses dt 0, and time spent inactive is never
        // fed to the clock as one step.
        _lastFrame = TimeSpan.Zero;
        if (on)
            CompositionTarget.Rendering += OnFrame;
        else
            CompositionTarget.Rendering -= OnFrame;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        var rendered = ((RenderingEventArgs)e).RenderingTime;
        // Rendering can fire more than once for the same render time; repeats are skipped so the
        // clock advances once per painted frame.
        if (rendered == _lastFrame)
            return;
        var dt = _lastFrame == TimeSpan.Zero ? 0 : (rendered - _lastFrame).TotalSeconds;
        _lastFrame = rendered;

        _clock.Tick(dt);
        if (!_introDone && !double.IsNaN(_introStart))
            IntroAt(_clock.Now - _introStart);
        _room.Frame();
        if (_latestGlow is not null)
        {
            // s swings between 0 and 1 with a period of 2π/2.2 ≈ 2.86 s, so opacity moves between
            // 0.35 and 0.8 and scale between 0.85 and 1.15.
            var s = 0.5 + 0.5 * Math.Sin(_clock.Now * 2.2);
            _latestGlow.Opacity = 0.35 + 0.45 * s;
            // The scale is centered at (15, 15), the middle of the 30-pixel glow, so the glow
            // pulses in place.
            _latestGlow.RenderTransform = new ScaleTransform(0.85 + 0.3 * s, 0.85 + 0.3 * s, 15, 15);
        }

        // Exponential decay at rate 6 per second: at 60 fps each frame keeps about 0.905 of the
        // level, which halves it in roughly 0.12 s.
        _micLevel *= Math.Exp(-dt * 6);
        // The meter shows nothing below level 0.3 and caps at 0.8. For example, level 0.55 gives
        // (0.25 × 1.6) = 0.4.
        MicLevel.Opacity = MicButton.IsChecked == true
            ? Math.Clamp((_micLevel - 0.3) * 1.6, 0, 0.8)
            : 0;
    }

    // — the intro ———————————————————————————————————————————

    private void BuildIntro()
    {
        // Even rings and odd rings get two different stroke colors, so neighbouring rings
        // alternate.
        for (var r = 0; r < 8; r++)
        {
            _waves[r] = new Path
            {
                Stroke = r % 2 == 0 ? Paint.Solid(16766044) : Paint.Solid(10855423),
                StrokeThickness = 3,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            IntroLayer.Children.Add(_waves[r]);
        }

        IntroLayer.Children.Add(_flashGlow);
        IntroLayer.Children.Add(_flash);
        IntroLayer.Children.Add(_introLogo);
        // Puts every intro element in its starting state before the first frame.
        IntroAt(0);
    }

    /// The intro at u seconds in: the sky brightens, rings of arcs close
    /// in, a star flashes, the logo grows out of it and flies to its place
    /// in the title, while the house, the titles and the timeline fade in.
    private void IntroAt(double u)
    {
        // Maps t into a 0..1 progress for the window [from, from + length]. For example, Part(1.0,
        // 0.5, 1) = 0.5, and anything before or after clamps to 0 or 1.
        static double Part(double t, double from, double length) => Math.Clamp((t - from) / length, 0, 1);

        var w = LeftPanel.ActualWidth;
        var h = LeftPanel.ActualHeight;
        var center = new Point(w / 2, h * 0.44);

        // The sky reaches half brightness over the first 0.5 s, holds there, then goes from 0.5 to
        // 1 between 2 s and 2.8 s.
        _room.SkyReveal = u < 2
            ? 0.5 * Ease.Out(Part(u, 0, 0.5))
            : Ease.Lerp(0.5, 1, Ease.InOut(Part(u, 2, 0.8)));

        // Rings start at 62% of the panel's larger side, which places them well out toward or past
        // its edge.
        var start = Math.Max(w, h) * 0.62;
        for (var r = 0; r < 8; r++)
        {
            // Each ring starts 0.035 s after the previous one. Ring 0 runs from 0.15 s to 1.25 s,
            // and ring 7 from 0.395 s to 1.495 s.
            var t = Part(u, 0.15 + 0.035 * r, 1.1);
            var path = _waves[r];
            // Outside its own window a ring is hidden instead of drawn at radius start or 34.
            if (t <= 0 || t >= 1)
            {
                path.Visibility = Visibility.Hidden;
                continue;
            }

            path.Visibility = Visibility.Visible;
            var radius = Ease.Lerp(start, 34, Ease.InOut(t));
            // r × π/4 spreads the eight rings evenly around the center.
            var rotation = r * Math.PI / 4;
            var geometry = new PathGeometry();
            for (var arc = 0; arc < 3; arc++)
            {
                // The three arcs of a ring sit 13 px apart outward. Their half-angles narrow from
                // 0.28 to 0.24 to 0.20 radians, so the outer arcs are shorter.
                var at = radius + arc * 13;
                var spread = 0.28 - arc * 0.04;
                var from = center + new Vector(Math.Cos(rotation - spread) * at, Math.Sin(rotation - spread) * at);
                var to = center + new Vector(Math.Cos(rotation + spread) * at, Math.Sin(rotation + spread) * at);
                var figure = new PathFigure { StartPoint = from };
                figure.Segments.Add(new ArcSegment(to, new Size(at, at), 0, false, SweepDirection.Clockwise, true));
                geometry.Figures.Add(figure);
            }

            path.Data = geometry;
            // The ring fades in over the first fifth of its progress and fades out toward the end.
            path.Opacity = Math.Min(1, t * 5) * (1 - Ease.In(t));
        }

        var flash = Part(u, 1.22, 0.55);
        // The star's size and opacity both follow Ease.Bump of the same progress. The added 0.01
        // keeps the size from reaching zero, and the star turns 40 degrees over its run.
        _flash.Data = Paint.Star(center.X, center.Y, 90 * Ease.Bump(flash) + 0.01, 0.22);
        _flash.RenderTransform = new RotateTransform(40 * flash, center.X, center.Y);
        _flash.Opacity = Ease.Bump(flash);
        _flashGlow.Opacity = Ease.Bump(Part(u, 1.2, 0.8)) * 0.9;
        // The 260-pixel glow is offset by half its size, 130, to center it on the flash.
        Canvas.SetLeft(_flashGlow, center.X - 130);
        Canvas.SetTop(_flashGlow, center.Y - 130);

        var grow = Ease.Back(Part(u, 1.3, 0.35));
        var fly = Ease.InOut(Part(u, 1.75, 0.65));
        // The done state's exact position: the real logo's own place,
        // measured, so the fly ends where it began arriving and the swap
        // below is invisible. Before it is loaded, the center.
        var target = Logo.IsLoaded
            ? Logo.TranslatePoint(new Point(30, 30), IntroLayer)
            : center;
        // Before the fly starts, the logo is 120 px scaled by the grow curve. Once flying, it
        // shrinks linearly from 120 to 60 px as it moves toward the target.
        var size = Ease.Lerp(120, 60, fly) * (fly > 0 ? 1 : grow);
        var spot = new Point(Ease.Lerp(center.X, target.X, fly), Ease.Lerp(center.Y, target.Y, fly));
        // Width and height stay at least 0.01 even when the grow curve gives zero or less.
        _introLogo.Width = _introLogo.Height = Math.Max(0.01, size);
        Canvas.SetLeft(_introLogo, spot.X - size / 2);
        Canvas.SetTop(_introLogo, spot.Y - size / 2);

        var arrived = fly >= 1;
        // The flying copy is visible only from 1.3 s until it arrives. After that the real Logo
        // takes over at full opacity.
        _introLogo.Visibility = arrived || u < 1.3 ? Visibility.Hidden : Visibility.Visible;
        Logo.Opacity = arrived ? 1 : 0;
        LogoGlow.Opacity = arrived ? Ease.Out(Part(u, 2.4, 0.6)) : 0;

        // Titles fade in from 2.1 s to 2.55 s and rise 8 px into place.
        var titles = Ease.Out(Part(u, 2.1, 0.45));
        Titles.Opacity = titles;
        Titles.RenderTransform = new TranslateTransform(0, 8 * (1 - titles));

        _room.ShowHouse(Ease.Out(Part(u, 2, 0.8)), Part(u, 2.4, 0.9));

        for (var c = 0; c < _cards.Count; c++)
        {
            // Cards start 0.05 s apart from 2.2 s, but the delay is capped at index 8. Every card
            // from the ninth on starts with the ninth at 2.6 s.
            var t = Ease.Out(Part(u, 2.2 + 0.05 * Math.Min(c, 8), 0.35));
            _cards[c].Opacity = t;
            _cards[c].RenderTransform = new TranslateTransform(0, 16 * (1 - t));
        }

        // The flag makes the signature start once, even though IntroAt runs every frame past 2.4
        // s.
        if (u >= 2.4 && !_signatureStarted)
        {
            _signatureStarted = true;
            _signature.Write();
        }

        // The hint fades in only over the last 0.3 s of the intro, from 3.4 s to IntroLength.
        Hint.Opacity = Ease.InOut(Part(u, 3.4, IntroLength - 3.4));
        Controls.Opacity = Ease.Out(Part(u, 2.6, 0.5));
        // The controls ignore clicks until fully faded in at 3.1 s, so a half-visible button
        // cannot be pressed.
        Controls.IsHitTestVisible = Controls.Opacity >= 1;

        // Past IntroLength the layer is collapsed and _introDone stops OnFrame from calling
        // IntroAt again.
        if (u >= IntroLength)
        {
            _introDone = true;
            IntroLayer.Visibility = Visibility.Collapsed;
        }
    }

    private void SkipIntro()
    {
        if (_introDone)
            return;
        // Set before IntroAt so the jump to the end does not call Write. Finish then brings the
        // signature straight to its end state.
        _signatureStarted = true;
        IntroAt(IntroLength);
        _signature.Finish();
    }

    // — the timeline ————————————————————————————————————————

    private void BuildTimeline()
    {
        // Looks up the resource named by Ui.ChangelogResource and falls back to the zh-Hans
        // changelog resource when it is missing.
        using var stream = typeof(VersionWindow).Assembly.GetManifestResourceStream(Ui.ChangelogResource)
                           ?? typeof(VersionWindow).Assembly.GetManifestResourceStream("Changelog.changelog.zh-Hans.txt");
        using var reader = new StreamReader(stream!);
        var releases = Changelog.Parse(reader.ReadToEnd());

        var title = new TextBlock
        {
            Text = Ui.Text("VersionTitle"),
            FontFamily = (FontFamily)FindResource("UiDisplayFont"),
            FontSize = 28,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 18)
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        Timeline.Children.Add(title);
        // The title goes into _cards too, as index 0, so it animates in with the first stagger
        // slot.
        _cards.Add(title);

        for (var i = 0; i < releases.Count; i++)
        {
            // The first parsed release is treated as the latest and gets the badge, glow and
            // accent border; the last one ends the rail.
            var card = Release(releases[i], i == 0, i == releases.Count - 1);
            Timeline.Children.Add(card);
            _cards.Add(card);
        }
    }

    private FrameworkElement Release(Release r, bool latest, bool last)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        row.ColumnDefinitions.Add(new ColumnDefinition());

        // The vertical rail: the latest row's rail starts 30 px down, below the top of its dot.
        var line = new Rectangle
        {
            Width = 2,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, latest ? 30 : 0, 0, last ? 30 : 0)
        };
        line.SetResourceReference(Shape.FillProperty, "DividerStrokeColorDefaultBrush");
        if (last)
        {
            // The last row's rail is a 30-pixel stub from the top, so the line does not run past
            // the final entry.
            line.VerticalAlignment = VerticalAlignment.Top;
            line.Height = 30;
        }
        row.Children.Add(line);

        // A 30×30 marker canvas, 15 px from the top of the row, aligned with the card's headline.
        var dot = new Canvas { Width = 30, Height = 30, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 15, 0, 0) };
        if (latest)
        {
            // Stored in _latestGlow so OnFrame can pulse it. If no release is built as latest, the
            // field stays null and nothing pulses.
            _latestGlow = new Ellipse { Width = 30, Height = 30, Fill = Paint.Glow(Paint.Rgb(16762941), 0.9) };
            dot.Children.Add(_latestGlow);
            dot.Children.Add(Paint.At(new Ellipse
            {
                Width = 14,
                Height = 14,
                Fill = Paint.Linear(new Point(0, 1), (0, Paint.Rgb(16773800)), (1, Paint.Rgb(16758298)))
            }, 8, 8));
        }
        else
        {
            var disc = new Ellipse { Width = 12, Height = 12, StrokeThickness = 2.5 };
            disc.SetResourceReference(Shape.StrokeProperty, "AccentFillColorDefaultBrush");
            disc.SetResourceReference(Shape.FillProperty, "SolidBackgroundFillColorBaseBrush");
            dot.Children.Add(Paint.At(disc, 9, 9));
        }

        row.Children.Add(dot);

        var card = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(20, 16, 20, 16),
            Margin = new Thickness(6, 0, 0, 12)
        };
        card.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        // Only the latest card's border uses the accent brush; every other card uses the normal
        // card stroke.
        card.SetResourceReference(Border.BorderBrushProperty, latest ? "AccentFillColorDefaultBrush" : "CardStrokeColorDefaultBrush");
        Grid.SetColumn(card, 1);
        row.Children.Add(card);

        var body = new StackPanel();
        card.Child = body;

        var headline = new WrapPanel { Orientation = Orientation.Horizontal };
        var version = new TextBlock
        {
            Text = r.Version,
            FontFamily = (FontFamily)FindResource("UiDisplayFont"),
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        version.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        headline.Children.Add(version);

        // The codename is added only when the release has a non-empty title.
        if (r.Title.Length > 0)
        {
            var codename = new TextBlock
            {
                Text = r.Title,
                FontSize = 16,
                Margin = new Thickness(12, 2, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            codename.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
            headline.Children.Add(codename);
        }

        if (latest)
        {
            var badge = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(9, 1, 9, 2),
                Margin = new Thickness(12, 3, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            badge.SetResourceReference(Border.BackgroundProperty, "AccentFillColorDefaultBrush");
            var tag = new TextBlock { Text = Ui.Text("VersionLatest"), FontSize = 12, FontWeight = FontWeights.SemiBold };
            tag.SetResourceReference(TextBlock.ForegroundProperty, "TextOnAccentFillColorPrimaryBrush");
            badge.Child = tag;
            headline.Children.Add(badge);
        }

        body.Children.Add(headline);

        var date = new TextBlock
        {
            Text = Ui.ReleaseDate(r.Date),
            FontSize = 12,
            Margin = new Thickness(0, 2, 0, 10)
        };
        date.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        body.Children.Add(date);

        // Chip width depends on the UI language: 70 px for English, 56 px for Japanese and 42 px
        // otherwise. The label column adds 12 px of gap.
        var chipWidth = Ui.Current == Ui.Lang.En ? 70 : Ui.Current == Ui.Lang.Ja ? 56 : 42;
        foreach (var entry in r.Changes)
        {
            var change = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            change.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(chipWidth + 12) });
            change.ColumnDefinitions.Add(new ColumnDefinition());

            // Picks the label key and the background and text brushes for the chip. Any kind other
            // than New or Improved is shown as Fixed.
            var (key, fill, ink) = entry.Kind switch
            {
                ChangeKind.New => ("KindNew", "SystemFillColorSuccessBackgroundBrush", "SystemFillColorSuccessBrush"),
                ChangeKind.Improved => ("KindImproved", "SystemFillColorAttentionBackgroundBrush", "AccentTextFillColorPrimaryBrush"),
                _ => ("KindFixed", "SystemFillColorCautionBackgroundBrush", "SystemFillColorCautionBrush")
            };

            var chip = new Border
            {
                Width = chipWidth,
                Height = 20,
                CornerRadius = new CornerRadius(10),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 1, 0, 0)
            };
            chip.SetResourceReference(Border.BackgroundProperty, fill);
            var tag = new TextBlock { Text = Ui.Text(key), FontSize = 11, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            tag.SetResourceReference(TextBlock.ForegroundProperty, ink);
            chip.Child = tag;
            change.Children.Add(chip);

            var text = new TextBlock { Text = entry.Text, TextWrapping = TextWrapping.Wrap, LineHeight = 22 };
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
            Grid.SetColumn(text, 1);
            change.Children.Add(text);

            body.Children.Add(change);
        }

        return row;
    }

    // — controls —————————————————————————————————————————————

    private void OnKey(object? sender, KeyEventArgs e)
    {
        // During the intro, any key only skips it and is swallowed, including Escape.
        if (!_introDone)
        {
            SkipIntro();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            // Escape first leaves expanded mode. Only when not expanded does it close the window.
            if (_expanded)
                SetExpanded(false);
            else
                Close();
            e.Handled = true;
        }
    }

    private void OnMute(object sender, RoutedEventArgs e)
    {
        // The toggle is written to the settings and saved at once, so the mute state carries into
        // later openings.
        _settings.RoomMuted = !_settings.RoomMuted;
        _room.Muted = _settings.RoomMuted;
        _save();
        ShowMute();
    }

    private void ShowMute()
    {
        MuteIcon.Text = _settings.RoomMuted ? "\uE74F" : "\uE767";
        var tip = Ui.Text(_settings.RoomMuted ? "RoomUnmute" : "RoomMute");
        MuteButton.ToolTip = tip;
        System.Windows.Automation.AutomationProperties.SetName(MuteButton, tip);
    }

    private void OnExpand(object sender, RoutedEventArgs e) => SetExpanded(!_expanded);

    /// The room widens over the whole window and back, sliding the
    /// timeline away to the right; a new toggle cancels the last.
    private CancellationTokenSource? _expanding;

    private async void SetExpanded(bool on)
    {
        _expanded = on;
        ExpandIcon.Text = on ? "\uE73F" : "\uE740";
        var tip = Ui.Text(on ? "RoomRestore" : "RoomExpand");
        ExpandButton.ToolTip = tip;
        System.Windows.Automation.AutomationProperties.SetName(ExpandButton, tip);
        // Cancels a running tween so two tweens never write the layout at once. The new tween
        // starts from the current _share, so reversing halfway continues smoothly.
        _expanding?.Cancel();
        _expanding = new CancellationTokenSource();
        var token = _expanding.Token;

        var from = _share;
        var to = on ? 1.0 : 0.4;
        var m0 = _room.HouseMargin;
        var m1 = on ? HouseExpanded : HouseNormal;
        // Made visible before tweening, so a collapsed timeline can slide back in while restoring.
        RightPanel.Visibility = Visibility.Visible;
        try
        {
            await _clock.Tween(0.45, t =>
            {
                _share = Ease.Lerp(from, to, t);
                LeftColumn.Width = new GridLength(_share, GridUnitType.Star);
                RightColumn.Width = new GridLength(1 - _share, GridUnitType.Star);
                // Maps share 0.4..1 to 0..1. For example, share 0.7 gives away 0.5: the timeline
                // is shifted 40 px right and at half opacity.
                var away = (_share - 0.4) / 0.6;
                RightSlide.X = 80 * away;
                RightPanel.Opacity = 1 - away;
                _room.HouseMargin = new Thickness(
                    Ease.Lerp(m0.Left, m1.Left, t),
                    Ease.Lerp(m0.Top, m1.Top, t),
                    Ease.Lerp(m0.Right, m1.Right, t),
                    Ease.Lerp(m0.Bottom, m1.Bottom, t));
            }, Ease.InOut, token);
        }
        catch (OperationCanceledException)
        {
            // A cancelled tween leaves the final visibility to the newer toggle that replaced it.
            return;
        }
        // The timeline is collapsed only after a finished expand, so it takes no layout space
        // while hidden.
        RightPanel.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnMic(object sender, RoutedEventArgs e)
    {
        if (MicButton.IsChecked != true)
        {
            StopMic();
            return;
        }

        try
        {
            _mic = MicrophoneLevelMeter.Start(_settings.MicrophoneId);
            // BeginInvoke runs Heard on the window's dispatcher thread, whatever thread raises
            // Level.
            _mic.Level += peak => Dispatcher.BeginInvoke(() => Heard(MicrophoneLevelMeter.ToBar(peak)));
            MicText.Text = Ui.Text("RoomMic");
        }
        catch (RecorderException ex)
        {
            // On a RecorderException the failure is logged, the button is unchecked and the label
            // shows the failure text.
            _log("version room microphone: " + ex.Message);
            MicButton.IsChecked = false;
            MicText.Text = Ui.Text("RoomMicFailed");
        }
    }

    private void Heard(double level)
    {
        // Calls still queued after StopMic find _mic null and are dropped.
        if (_mic is null)
            return;
        // The meter takes the highest recent peak, and OnFrame decays it.
        _micLevel = Math.Max(_micLevel, level);
        // A word now and then crosses, not every inhale — and only
        // while the house is there to hear it.
        if (_running && _introDone && level > 0.6 && _clock.Now - _lastVoice > 0.5)
        {
            _lastVoice = _clock.Now;
            // Strength maps level 0.5..0.8 onto 0.3..1. For example, level 0.65 gives 0.5, level
            // 0.6 gives about 0.33, and 0.8 or more gives 1.
            _room.Voice(Math.Clamp((level - 0.5) / 0.3, 0.3, 1));
        }
    }

    private void StopMic()
    {
        // Nulled after disposal so Heard ignores late callbacks and a new OnMic starts a fresh
        // meter.
        _mic?.Dispose();
        _mic = null;
    }
}
