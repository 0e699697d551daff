/*
 * Drives one topmost, never-activating window through the phases of a dictation. Each public Show
 * method calls Begin to empty the row, withdraw clickability and cancel any pending follow-up,
 * then calls Stop, builds new row children, announces the text and calls Reveal to show or
 * cross-fade the pill and place it on screen. Two DispatcherTimers hold the shared timing state:
 * _tick refreshes the clock and level bars while a status is live, and _later runs the single
 * pending follow-up in _afterLater, such as a fade-out or the next notice. _generation is bumped
 * on every new state or hide, so a fade that finishes after the pill was reused does not hide it.
 * The _listening and _working stopwatches time the recording and the processing phases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Weldevo.Core;
using Weldevo.Core.Audio;
using Weldevo.Core.Pipeline;
using Weldevo.Windows;

namespace Weldevo.App;

/// <summary>
/// The floating status pill at the top centre of the screen. It's what the user sees during
/// dictation, and what's announced through <c>AutomationProperties.Name</c> as a polite live
/// region, so screen readers read it without it taking focus.
///
/// The window is click-through (WS_EX_TRANSPARENT) so it never takes the paste away from the app
/// you're dictating into, and WS_EX_NOACTIVATE so it doesn't steal focus either. Per-monitor DPI is
/// the window's own concern: <see cref="PlaceOnScreen"/> works in physical pixels.
/// </summary>
public partial class OverlayWindow : Window
{
    /// <summary>
    /// How long the pasted and cancelled notices stay up before their follow-up runs.
    /// </summary>
    private static readonly TimeSpan PastedTime = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Hold time for the no-speech notice and the redo tip.
    /// </summary>
    private static readonly TimeSpan TipTime = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Appear drives the entry fade, lift and scale in Reveal; Leave drives the fade in FadeOut.
    /// </summary>
    private static readonly Duration Appear = TimeSpan.FromMilliseconds(200);
    private static readonly Duration Leave = TimeSpan.FromMilliseconds(130);

    // Seven weighted bars peaked in the middle — the fade at either end keeps a wide pill from
    // reading as one hard-edged blob.
    private static readonly double[] BarWeights = [0.35, 0.6, 0.85, 1.0, 0.85, 0.6, 0.35];
    /// <summary>
    /// Milestones stay longer than the other notices, and hovering the pill can hold them further.
    /// </summary>
    private static readonly TimeSpan MilestoneTime = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Extended-style index and flags; all three flags are ORed in when the HWND is created, and
    /// Clickable later toggles only WS_EX_TRANSPARENT.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    /// <summary>
    /// PlaceOnScreen combines these so the call only moves the window, keeping its size and z-order
    /// and never activating it.
    /// </summary>
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;

    /// <summary>
    /// The pointer-sized variants keep the full style value on 64-bit processes.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint GetWindowLongPtrW(nint hwnd, int index);

    [DllImport("user32.dll")]
    private static extern nint SetWindowLongPtrW(nint hwnd, int index, nint value);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(
        nint hwnd,
        nint after,
        int x,
        int y,
        int cx,
        int cy,
        uint flags
    );

    /// <summary>
    /// Used only to pick the monitor the user is working on.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    /// <summary>
    /// Called each time a row is built rather than cached, so the pill always shows the bindings
    /// current at that moment.
    /// </summary>
    private readonly Func<IReadOnlyDictionary<DictationMode, HotkeyBinding>> _keys;
    /// <summary>
    /// May return null; Tick then treats the level as zero, so the bars settle at their minimum
    /// height.
    /// </summary>
    private readonly Func<LiveAudio?> _audio;

    /// The cancel key right now — shown on the listening and working pills.
    public Func<HotkeyBinding?> CancelKey { get; init; } = () => null;

    /// <summary>
    /// 50 ms gives 20 updates a second for the clock and the bar easing.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(50) };
    /// <summary>
    /// A one-shot timer: its handler stops it before running the action, so each After call fires
    /// at most once.
    /// </summary>
    private readonly DispatcherTimer _later = new();
    /// <summary>
    /// The interim card sits in row 1 of Lift, under the pill, and reads the animation setting live
    /// instead of copying it.
    /// </summary>
    private readonly HeardCard _heard = new()
    {
        Margin = new Thickness(0, 6, 0, 0),
        Animate = () => Theme.AnimationsEnabled,
    };
    /// <summary>
    /// Only one follow-up can be pending; After overwrites it, and Begin and Stop clear it.
    /// </summary>
    private Action? _afterLater;
    /// <summary>
    /// _clock and _dot point into the current row only; Begin nulls them so Tick and later
    /// animation calls never touch detached elements.
    /// </summary>
    private TextBlock? _clock;
    private Ellipse? _dot;
    /// <summary>
    /// _listening runs only while recording; _working runs from the first processing status and is
    /// read by ShowPasted for the elapsed time.
    /// </summary>
    private readonly Stopwatch _listening = new();
    private readonly Stopwatch _working = new();
    private readonly List<Rectangle> _bars = [];
    /// <summary>
    /// Null means no live phase, which makes Tick idle and ShowHeard ignore partials.
    /// </summary>
    private DictationStatus? _status;
    /// <summary>
    /// The mode last shown, used when ShowStatus is called without one.
    /// </summary>
    private DictationMode _mode = DictationMode.Clean;
    /// <summary>
    /// Compared by the FadeOut completion handler; a mismatch means a newer state or hide has
    /// happened since the fade began.
    /// </summary>
    private int _generation;

    /// <summary>
    /// Only wires events here; nothing is shown until a Show method runs Reveal.
    /// </summary>
    public OverlayWindow(
        Func<IReadOnlyDictionary<DictationMode, HotkeyBinding>> keys,
        Func<LiveAudio?> audio
    )
    {
        _keys = keys;
        _audio = audio;

        // Must run before any named XAML element such as Lift or Face is touched below.
        InitializeComponent();

        // Adding the card in code places it in the second grid row, below the pill border.
        Grid.SetRow(_heard, 1);
        Lift.Children.Add(_heard);

        // The HWND exists at SourceInitialized but the window is not yet shown, so the styles are
        // in place before the first Show and the window never activates.
        SourceInitialized += (_, _) =>
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Click-through + never-activate + off the alt-tab list + off the taskbar (ToolWindow).
            var exStyle = GetWindowLongPtrW(hwnd, GWL_EXSTYLE);
            // ORs onto the existing bits so the styles WPF set for a borderless, transparent
            // window are kept.
            SetWindowLongPtrW(
                hwnd,
                GWL_EXSTYLE,
                exStyle | WS_EX_NOACTIVATE | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW
            );
        };
        // The content sizes itself (SizeToContent) and changes with every phase, so the pill is
        // re-anchored whenever its size changes.
        SizeChanged += (_, _) => PlaceOnScreen();
        // Tick itself decides what to refresh from _status, so the timer can run unconditionally
        // while a state is live.
        _tick.Tick += (_, _) => Tick();
        // Stopping first makes the timer one-shot even if the action schedules nothing new.
        _later.Tick += (_, _) =>
        {
            _later.Stop();
            // Copying and clearing before invoking lets the action call After to schedule another
            // step without having it wiped afterwards.
            var next = _afterLater;
            _afterLater = null;
            next?.Invoke();
        };

        // The screen reader hears it as a polite live status, never a focus steal.
        AutomationProperties.SetLiveSetting(Face, AutomationLiveSetting.Polite);
    }

    /// Dictation was cancelled by the user: a deliberate stop, not a failure.
    public void ShowCancelled()
    {
        // Begin clears the row and then Stop halts the timers and runner; nulling _status stops
        // the clock and makes ShowHeard ignore late partials.
        var p = Begin();
        Stop();
        _status = null;
        // A null fill makes a hollow ring in the muted ink, with the drawn cross for "×".
        Row.Children.Add(Badge(null, p.Muted, "×"));
        Row.Children.Add(
            Label(Ui.OverlayCancelled, p.Muted, 10, 13)
        );
        Announce(Ui.OverlayCancelled);
        Reveal();
        // After one second the notice fades, unless a newer state replaces it first.
        After(PastedTime, FadeOut);
    }

    /// The interim card under the pill.
    public HeardCard Heard => _heard;

    /// The smallest gaps between the visible row items and the left and right edges of the pill.
    public (double Left, double Right) ContentGaps
    {
        // Both sides start at double.MaxValue, so with no visible row items the result is
        // (MaxValue, MaxValue).
        get
        {
            var left = double.MaxValue;
            var right = double.MaxValue;
            foreach (
                var item in Row.Children.OfType<FrameworkElement>().Where(i => i.Visibility == Visibility.Visible)
            )
            {
                // Positions are in Face coordinates, so the row's own 14 px margin is included.
                // Example: in a 300 px face, an item at X 14 gives left 14, and an item at 250
                // that is 36 wide gives right 300 − 286 = 14.
                var at = item.TranslatePoint(new Point(0, 0), Face);
                left = Math.Min(left, at.X);
                // The minimum picks whichever item ends closest to the right edge, not necessarily
                // the last child.
                right = Math.Min(right, Face.ActualWidth - (at.X + item.ActualWidth));
            }
            return (left, right);
        }
    }

    /// The pill's own rows. Read after SizeToContent has laid the pill out.
    public IReadOnlyList<FrameworkElement> RowItems =>
        Row.Children.OfType<FrameworkElement>().ToList();

    /// A partial to show under the listening pill. Ignored once the pill leaves listening.
    public void ShowHeard(string text)
    {
        // Partials arriving after the pill has moved on, or while it is hidden, are dropped.
        if (_status != DictationStatus.Listening || !IsVisible)
            return;
        // Colours are taken from the theme only when the card first appears; later partials in the
        // same recording keep them.
        if (!_heard.Shown)
        {
            var p = Theme.Current();
            _heard.Background = p.Surface;
            _heard.BorderBrush = p.Border;
            _heard.TextBrush = p.Text;
            _heard.Plain = Theme.HighContrast;
        }
        _heard.Add(text);
    }

    /// The cancel key as a cap, with the localized hint text split around it.
    private void AddCancelHint(Theme.Palette p, double left)
    {
        // With no cancel key bound, no hint text is shown at all.
        if (CancelKey() is not { } key)
            return;
        // The localized text is formatted with a placeholder character and split on it, so the key
        // cap lands wherever the translation puts it. Text before the placeholder becomes lead,
        // text after becomes action; without a placeholder the whole string is lead and action is
        // empty.
        var parts = Ui.OverlayCancelHint("\x01").Split('\x01');
        var lead = parts[0].Trim();
        var action = parts.Length > 1 ? parts[1].Trim() : "";
        // Hint text is dimmed to 70% except in high contrast, where it stays fully opaque.
        var dim = Theme.HighContrast ? 1.0 : 0.7;
        if (lead.Length > 0)
        {
            var t = Label(lead, p.Text, left, 12);
            t.Opacity = dim;
            Row.Children.Add(t);
            // The caller's gap applies only to the first item, so once lead text is shown the cap
            // sits 4 px after it.
            left = 4;
        }
        // The cap colours come from the theme's cancel set rather than a mode's key colours.
        var (capFill, capEdge, capInk) = Theme.CancelCap();
        Row.Children.Add(
            new Border
            {
                Background = capFill,
                BorderBrush = capEdge,
                BorderThickness = new Thickness(0.75),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 1, 5, 1),
                Margin = new Thickness(left, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = key.ToString(),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = capInk,
                },
            }
        );
        // Empty action text adds nothing, so the cap can end the row.
        if (action.Length > 0)
        {
            var t = Label(action, p.Text, 4, 12);
            t.Opacity = dim;
            Row.Children.Add(t);
        }
    }

    // MARK: States

    /// Shows a status with the mode it implies: cleaning reads as Clean, and a verbatim check after Raw
    /// as Verbatim; otherwise the last mode shown.
    public void ShowStatus(DictationStatus status) =>
        ShowStatus(
            status,
            (status, _mode) switch
            {
                (DictationStatus.Cleaning, _) => DictationMode.Clean,
                (DictationStatus.CleaningVerbatim, DictationMode.Raw) => DictationMode.Verbatim,
                _ => _mode,
            }
        );

    /// <summary>
    /// The Listening branch leaves _mode untouched; every other status records the mode for the
    /// next single-argument call.
    /// </summary>
    public void ShowStatus(DictationStatus status, DictationMode mode)
    {
        var p = Begin();
        if (status == DictationStatus.Listening)
        {
            // Entering recording zeroes the working time and restarts the listening clock from
            // 0:00.
            _status = status;
            _working.Reset();
            _listening.Restart();
            Stop();
            BuildListening(p);
            _tick.Start();
            Announce(Ui.Status(status));
        }
        else
        {
            // The working stopwatch restarts only when coming from idle or recording, so moving
            // from Recognizing to Cleaning to CleaningVerbatim keeps one running total.
            if (_status is null or DictationStatus.Listening)
                _working.Restart();
            // _status is set after the check above, because the check depends on the previous
            // value.
            _status = status;
            _mode = mode;
            _listening.Reset();
            // BuildWorking reads _keys again, so the mode cell shows the current binding for that
            // mode.
            BuildWorking(p, status, mode);
            _tick.Start();
            Announce(Ui.Status(status));
        }
        Reveal();
    }

    /// Dictation landed in the field: check, character count, elapsed.
    public void ShowPasted(
        DictationMode mode,
        int characters,
        bool tip,
        string? milestone = null,
        int catLevel = 0
    )
    {
        // Read first, for the elapsed time beside the count.
        var seconds = _working.IsRunning ? _working.Elapsed.TotalSeconds : 0;
        // Begin and Stop clear the row and timers but leave _working running; it is restarted on
        // the next processing phase.
        var p = Begin();
        Stop();
        // The count uses the user's culture, while the elapsed seconds below always use a dot as
        // the decimal separator.
        var count = characters.ToString(System.Globalization.CultureInfo.CurrentCulture);
        // The mode's fill and ink draw a filled disc with a check, since the mark is null.
        Row.Children.Add(Badge(p.Keys[mode].Fill, p.Keys[mode].Ink, null));
        // Zero seconds means no processing phase was timed, and then the text without an elapsed
        // time is used.
        Row.Children.Add(
            Label(
                seconds > 0
                    ? Ui.OverlayPasted(
                        count,
                        seconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                    )
                    : Ui.OverlayPastedSpoken(count),
                p.Text,
                10
            )
        );
        // The spoken form leaves out the elapsed time even when it is on screen.
        Announce(Ui.OverlayPastedSpoken(count));
        Reveal();
        // A milestone wins over the redo tip; with both a milestone and tip set, only the
        // milestone shows, and with neither the pill fades.
        After(
            PastedTime,
            milestone != null ? () => ShowMilestone(milestone, catLevel)
            : tip ? () => ShowRedoTip(mode)
            : FadeOut
        );
    }

    /// <summary>
    /// Replaces the pasted pill one second in; called from the _later follow-up, never from
    /// outside.
    /// </summary>
    private void ShowMilestone(string text, int catLevel)
    {
        var p = Begin();
        Stop();
        // Zero or negative levels fall back to the drawn book mark.
        if (catLevel > 0)
            Row.Children.Add(
                new System.Windows.Controls.Image
                {
                    // The art stops at 15, so higher levels reuse the top one.
                    Source = StatsCatArt.Render(Math.Min(catLevel, StatsCatArt.Levels), 132),
                    Width = 44,
                    Height = 44,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(-6, -10, 0, -8),
                }
            );
        else
            Row.Children.Add(BookMark(p.Text));
        // Medium weight sets the milestone text apart from the other notices.
        Row.Children.Add(Label(text, p.Text, 10, 13, weight: FontWeights.Medium));
        Announce(text);
        Reveal();
        // The fade is scheduled before Clickable(true), and hovering the pill stops that timer.
        After(MilestoneTime, FadeOut);
        // The only interactive thing on this window: click it and the stats window opens (and the
        // HUD goes). The window is click-through — the dictated paste has to land in the app you
        // were using — so this is opt-in per milestone, and Begin() withdraws it.
        if (OpenStats != null)
            Clickable(true);
    }

    // While a milestone is clickable, the click-through bit and the pointer cursor come off and
    // back on.

    public Action? OpenStats { get; init; }
    /// <summary>
    /// Mirrors whether WS_EX_TRANSPARENT is currently off, so Clickable can skip repeated calls.
    /// </summary>
    private bool _clickable;

    /// <summary>
    /// Begin calls this with false on every state change, so clickability never outlives the
    /// milestone that asked for it.
    /// </summary>
    private void Clickable(bool on)
    {
        if (on == _clickable)
            return;
        _clickable = on;
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Before SourceInitialized the handle is zero; then only the cursor changes and the flag
        // is still recorded.
        if (hwnd != 0)
        {
            var ex = GetWindowLongPtrW(hwnd, GWL_EXSTYLE);
            SetWindowLongPtrW(
                hwnd,
                GWL_EXSTYLE,
                on ? ex & ~WS_EX_TRANSPARENT : ex | WS_EX_TRANSPARENT
            );
        }
        // A null cursor returns to the inherited one.
        Pill.Cursor = on ? Cursors.Hand : null;
    }

    // Hovering the milestone holds it; leaving lets it fade after a moment.
    private void Pill_MouseEnter(object sender, MouseEventArgs e)
    {
        // Mouse events only arrive while clickable, but the guard keeps the pending fade intact
        // otherwise; stopping _later leaves _afterLater set but unfired.
        if (_clickable)
            _later.Stop();
    }

    private void Pill_MouseLeave(object sender, MouseEventArgs e)
    {
        // Leaving replaces the hold with a fresh 1.5 s fade.
        if (_clickable)
            After(TimeSpan.FromSeconds(1.5), FadeOut);
    }

    private void Pill_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Only a left-button release on a clickable milestone counts.
        if (!_clickable || e.ChangedButton != MouseButton.Left)
            return;
        // Click-through is restored before the fade so no further clicks land on the fading pill.
        Clickable(false);
        FadeOut();
        // The stats action runs after the fade has started.
        OpenStats?.Invoke();
    }

    /// A small drawn book, the mark for milestones without cat art.
    private static Path BookMark(Brush ink)
    {
        // Drawn at 20 by 20 in the given ink so it matches the badge size used by the other
        // notices.
        return new Path
        {
            Data = Geometry.Parse("M 3,2 H 14 Q 16,2 16,4 V 18 H 5 Q 3,18 3,16 Z M 5,15 H 16 M 6,6 H 13"),
            Stroke = ink,
            StrokeThickness = 1.5,
            StrokeLineJoin = PenLineJoin.Round,
            Width = 20,
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// Nothing was heard: a ring with `?` rather than a failure mark.
    public void ShowNoSpeech()
    {
        // Same shape as the cancelled notice but with a "?" glyph and the normal text colour.
        var p = Begin();
        Stop();
        Row.Children.Add(Badge(null, p.Muted, "?"));
        Row.Children.Add(
            Label(Ui.OverlayNoSpeech, p.Text, 10, 13)
        );
        // The spoken version swaps the visual " · " separator for a comma.
        Announce(Ui.OverlayNoSpeech.Replace(" · ", ", ", StringComparison.Ordinal));
        Reveal();
        // No-speech uses the longer tip hold rather than the one-second pasted hold.
        After(TipTime, FadeOut);
    }

    /// The redo hint after a plain paste: the other mode's redo key, taught right after the moment
    /// it would work. Skipped when that mode has no key or no redo binding.
    private void ShowRedoTip(DictationMode pasted)
    {
        // Raw points to Clean; Clean and Verbatim both point to Raw.
        var other = pasted == DictationMode.Raw ? DictationMode.Clean : DictationMode.Raw;
        // Without a binding for that mode, or with no redo key on it, the pasted pill simply
        // fades.
        if (!_keys().TryGetValue(other, out var key) || key.Redo is not { } confirm)
        {
            FadeOut();
            return;
        }
        var p = Begin();
        Stop();
        Row.Children.Add(
            Label(Ui.RedoTipLead, p.Text, size: 13)
        );
        // The cap uses the other mode's colours so it matches that mode's cap on the listening
        // pill.
        Row.Children.Add(KeyCap(confirm.ToString(), p.Keys[other], 8));
        Row.Children.Add(Label(Ui.RedoTipAction(other), p.Muted, 6, 12));
        // The announcement joins the lead, key and action into one sentence.
        Announce($"{Ui.RedoTipLead} {confirm} {Ui.RedoTipAction(other)}");
        Reveal();
        After(TipTime, FadeOut);
    }

    /// <summary>
    /// Bumping _generation here makes any fade still running skip its own HideStatus.
    /// </summary>
    public void HideStatus()
    {
        _generation++;
        Stop();
        _status = null;
        // Clearing the held animations resets opacity and the lift, so the next Reveal starts the
        // entry animation from scratch.
        StopAnimations();
        // The interim card is emptied, not just collapsed, so the next recording starts with no
        // partials.
        _heard.Reset();
        Hide();
    }

    /// <summary>
    /// Timers and _status are cleared even when the window is already hidden.
    /// </summary>
    public void FadeOut()
    {
        Stop();
        _status = null;
        if (!IsVisible)
            return;
        // With animations off, the pill hides at once instead of fading.
        if (!Theme.AnimationsEnabled)
        {
            HideStatus();
            return;
        }
        // The captured value lets the completion handler tell whether a new state or hide came
        // during the 130 ms fade.
        var generation = ++_generation;
        var anim = new DoubleAnimation(0, Leave)
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
        };
        // If Begin ran meanwhile, the generations differ and the new pill stays; Reveal has
        // already cancelled the fade by clearing the opacity animation.
        anim.Completed += (_, _) =>
        {
            if (generation == _generation)
                HideStatus();
        };
        // The animation holds opacity at 0 until HideStatus clears it.
        BeginAnimation(OpacityProperty, anim);
    }

    // MARK: Content

    private void BuildListening(Theme.Palette p)
    {
        // The dot pulses while recording, or stays static with animations off.
        Row.Children.Add(
            _dot = new Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = p.Recording,
                VerticalAlignment = VerticalAlignment.Center,
            }
        );

        var wave = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(10, 0, 0, 0),
            Height = 20,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // One bar is built per weight, so _bars and BarWeights stay the same length for the Zip
        // calls in Tick.
        _bars.Clear();
        foreach (var _ in BarWeights)
        {
            // Bars start at the minimum 4 px; the 20 px wave height is the maximum, reached by the
            // centre bar at full level: 4 + 16 × 1.0 × 1.0.
            var bar = new Rectangle
            {
                Width = 3,
                Height = 4,
                RadiusX = 1.5,
                RadiusY = 1.5,
                Fill = p.Text,
                Opacity = 0.85,
                Margin = new Thickness(_bars.Count == 0 ? 0 : 2.5, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            _bars.Add(bar);
            wave.Children.Add(bar);
        }
        Row.Children.Add(wave);

        // Tabular digits keep the clock's width steady as it counts.
        _clock = Label("0:00", p.Text, 10, tabular: true);
        Row.Children.Add(_clock);

        // A thin divider separates the live meter from the key legend.
        Row.Children.Add(
            new Rectangle
            {
                Width = 1,
                Height = 16,
                Fill = p.Border,
                Margin = new Thickness(12, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
            }
        );

        // Modes appear in a fixed order; unbound modes are skipped, and whichever is shown first
        // gets no left gap.
        var keys = _keys();
        var first = true;
        foreach (var mode in new[] { DictationMode.Verbatim, DictationMode.Clean, DictationMode.Raw })
        {
            if (!keys.TryGetValue(mode, out var key))
                continue;
            Row.Children.Add(KeyCap(key.ToString(), p.Keys[mode], first ? 0 : 12));
            Row.Children.Add(Label(Ui.ModeName(mode), p.Muted, 5, 12));
            first = false;
        }
        // The cancel hint follows the legend with a 14 px gap.
        AddCancelHint(p, 14);

        // The pulse goes from 1 to 0.3 over 600 ms and back, forever, until Begin or
        // StopAnimations clears it.
        if (Theme.AnimationsEnabled)
        {
            _dot.BeginAnimation(
                OpacityProperty,
                new DoubleAnimation(
                    1,
                    0.3,
                    TimeSpan.FromMilliseconds(600)
                )
                    { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() }
            );
        }
        else
        {
            // A fixed level of 0.5 gives the centre bar 4 + 16 × 1.0 × 0.5 = 12 px and the end
            // bars 4 + 16 × 0.35 × 0.5 = 6.8 px.
            foreach (var (bar, weight) in _bars.Zip(BarWeights, (b, w) => (b, w)))
                bar.Height = 4 + 16 * weight * 0.5; // a fixed mid-level envelope stands in for the waveform
        }
    }

    /// <summary>
    /// Builds the mode cell, the step trail, the elapsed clock, the cancel hint and the runner for
    /// a processing status.
    /// </summary>
    private void BuildWorking(Theme.Palette p, DictationStatus status, DictationMode mode)
    {
        var keyColors = p.Keys[mode];
        var modeCell = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The key cap appears only when the mode is bound; the mode name is always shown.
        if (_keys().TryGetValue(mode, out var key))
            modeCell.Children.Add(KeyCap(key.ToString(), keyColors, 0));
        modeCell.Children.Add(Label(Ui.ModeName(mode), p.Text, 6, 12));
        Row.Children.Add(
            new Border
            {
                Background = keyColors.Tint,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(4, 3, 10, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Child = modeCell,
            }
        );

        // Raw shows only the recognize step; the other modes add where the words go next.
        var steps = new List<string> { Ui.OverlayStepRecognize };
        // The second step is OverlayStepVerbatim in the verbatim check, or for Verbatim outside Cleaning,
        // and OverlayStepClean otherwise. Example: Clean while Cleaning gives [recognize,
        // OverlayStepClean]; any non-Raw mode while CleaningVerbatim gives [recognize,
        // OverlayStepVerbatim].
        if (mode != DictationMode.Raw)
            steps.Add(status == DictationStatus.CleaningVerbatim || (mode == DictationMode.Verbatim && status != DictationStatus.Cleaning) ? Ui.OverlayStepVerbatim : Ui.OverlayStepClean);
        // Recognizing keeps the first step current; later statuses tick it and make the second
        // current. With Raw's single step, Math.Min(1, 0) keeps recognize current in every
        // status.
        var doneCount = status == DictationStatus.Recognizing ? 0 : Math.Min(1, steps.Count - 1);

        for (var i = 0; i < steps.Count; i++)
        {
            if (i > 0)
                Row.Children.Add(Label("›", p.Muted, 7));
            // Steps before doneCount get a check, the step at doneCount is bold in the text
            // colour, and the rest are muted.
            var done = i < doneCount;
            var current = i == doneCount;
            Row.Children.Add(
                Label(
                    done ? $"✓ {steps[i]}" : steps[i],
                    current ? p.Text : p.Muted,
                    i == 0 ? 12 : 7,
                    13,
                    weight: current ? FontWeights.SemiBold : FontWeights.Normal
                )
            );
        }

        // Starts from the stopwatch's current value, so a step change does not reset the shown
        // time.
        _clock = Label(WorkingSeconds(), p.Muted, 16, tabular: true);
        Row.Children.Add(_clock);
        AddCancelHint(p, 14);

        // A moving runner is more motion than reduced motion and high contrast ask for — the
        // static pill already says "working" in words.
        Runner.Fill = keyColors.Fill;
        // The runner shows only when animations are on and high contrast is off; StartRunner does
        // nothing while it is collapsed.
        RunnerTrack.Visibility =
            Theme.AnimationsEnabled && !Theme.HighContrast ? Visibility.Visible : Visibility.Collapsed;
        StartRunner();
    }

    /// A label in the pill's row, vertically centred, optionally with tabular digits.
    private static TextBlock Label(
        string text,
        Brush brush,
        double left = 0,
        double size = 13,
        bool tabular = false,
        FontWeight? weight = null
    )
    {
        // The 1 px bottom margin nudges the text up against the vertical centring.
        var label = new TextBlock
        {
            Text = text,
            Foreground = brush,
            FontSize = size,
            FontWeight = weight ?? FontWeights.Normal,
            Margin = new Thickness(left, 0, 0, 1),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Equal-width digits stop the row from jittering as the clock text changes.
        if (tabular)
            System.Windows.Documents.Typography.SetNumeralAlignment(label, FontNumeralAlignment.Tabular);
        return label;
    }

    /// <summary>
    /// A rounded cap in a mode's fill and ink; left is the gap before it in the row.
    /// </summary>
    private static Border KeyCap(string key, Theme.KeyColors c, double left) =>
        new()
        {
            Background = c.Fill,
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 1, 6, 2),
            Margin = new Thickness(left, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = key,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = c.Ink,
            },
        };

    /// A 20px disc holding a mark: a drawn check when there is no mark, a drawn × for "×", and
    /// any other mark as a glyph. Without a fill the disc is a hollow ring in the ink colour.
    private static Border Badge(Brush? fill, Brush ink, string? mark) =>
        new()
        {
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(10),
            Background = fill,
            BorderBrush = fill == null ? ink : null,
            BorderThickness = new Thickness(fill == null ? 1.5 : 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child =
                mark == null
                    ? new Path
                    {
                        Data = Geometry.Parse("M 5.5,10.2 L 8.6,13.2 L 14.5,7"),
                        Stroke = ink,
                        StrokeThickness = 2,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                        StrokeLineJoin = PenLineJoin.Round,
                    }
                    : mark == "×"
                    ? new Path
                    {
                        Data = Geometry.Parse("M 0,0 L 6,6 M 6,0 L 0,6"),
                        Stroke = ink,
                        StrokeThickness = 1.6,
                        Stretch = Stretch.None,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    }
                    : new TextBlock
                    {
                        Text = mark,
                        Foreground = ink,
                        FontSize = 12,
                        FontWeight = FontWeights.Bold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
        };

    /// <summary>
    /// Runs every 50 ms while _tick is on and updates only the elements of the current row.
    /// </summary>
    private void Tick()
    {
        if (_status == DictationStatus.Listening)
        {
            if (_clock != null)
            {
                var e = _listening.Elapsed;
                // Minutes are whole minutes, seconds wrap at 60: 75.4 s shows "1:15".
                _clock.Text = $"{(int)e.TotalMinutes}:{e.Seconds:00}";
            }
            if (Theme.AnimationsEnabled)
            {
                // Reads the recent level once per tick and applies it to every bar.
                var lvl = _audio()?.RecentLevel() ?? 0.0;
                foreach (var (bar, weight) in _bars.Zip(BarWeights, (b, w) => (b, w)))
                {
                    var target = 4 + 16 * weight * lvl;
                    // Each tick closes 60% of the gap to the target: from 4 toward 20, the height
                    // goes 13.6, then 17.44, then about 19.
                    bar.Height += (target - bar.Height) * 0.6; // ease toward the target level
                }
            }
        }
        else if (_status != null && _clock != null)
        {
            // Processing phases show elapsed seconds instead of a minutes clock.
            _clock.Text = WorkingSeconds();
        }
    }

    /// <summary>
    /// Always one decimal with a dot: 3.14 s gives "3.1", passed into the localized seconds text.
    /// </summary>
    private string WorkingSeconds() =>
        Ui.OverlaySeconds(
            _working.Elapsed.TotalSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
        );

    /// <summary>
    /// There is a single slot, so a second call replaces the pending action and delay.
    /// </summary>
    private void After(TimeSpan delay, Action next)
    {
        _afterLater = next;
        _later.Interval = delay;
        _later.Start();
    }

    /// <summary>
    /// Halts the tick, the pending follow-up and the runner; the stopwatches keep their values.
    /// </summary>
    private void Stop()
    {
        _tick.Stop();
        _later.Stop();
        _afterLater = null;
        RunnerTrack.Visibility = Visibility.Collapsed;
        RunnerMove.BeginAnimation(TranslateTransform.XProperty, null);
    }

    /// A slow back-and-forth sweep along the track in the mode color, clipped to the pill.
    private void StartRunner()
    {
        // Clearing first keeps a restart from stacking on a running sweep, and it leaves the
        // runner still when the track is hidden.
        RunnerMove.BeginAnimation(TranslateTransform.XProperty, null);
        if (RunnerTrack.Visibility != Visibility.Visible)
            return;
        // Widths under 120 are raised to 120. Example: a 300 px face gives an 84 px runner that
        // travels 0 to 216 in 650 ms and back.
        var width = Math.Max(Face.ActualWidth, 120);
        Runner.Width = width * 0.28;
        RunnerMove.BeginAnimation(
            TranslateTransform.XProperty,
            new DoubleAnimation(0, width - Runner.Width, TimeSpan.FromMilliseconds(650))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            }
        );
    }

    /// <summary>
    /// Recomputed on every size change because the pill resizes with each phase.
    /// </summary>
    private void Face_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The 22 px radius matches the Pill border's corners, so the runner and row are clipped to
        // the rounded shape.
        Face.Clip = new RectangleGeometry(new Rect(e.NewSize), 22, 22); // pill corners
        // The sweep distance depends on the width, so the runner is restarted when the width
        // changes.
        if (e.WidthChanged && RunnerTrack.Visibility == Visibility.Visible)
            StartRunner();
    }

    /// <summary>
    /// Every state change goes through here first; it returns the current palette so theme changes
    /// apply at the next state.
    /// </summary>
    private Theme.Palette Begin()
    {
        // Restoring click-through first means a milestone cannot stay clickable under a new state.
        Clickable(false);
        _heard.Collapse();
        // Bumping the generation cancels any fade still in flight for the previous state.
        _generation++;
        _later.Stop();
        _afterLater = null;
        var palette = Theme.Current();
        Pill.Background = palette.Surface;
        Pill.BorderBrush = palette.Border;
        Shadow.Color = palette.Shadow;
        Shadow.Opacity = palette.ShadowOpacity;
        // High contrast drops the drop shadow entirely.
        Pill.Effect = Theme.HighContrast ? null : Shadow;
        // The listening dot's pulse is cleared before the reference is dropped.
        _dot?.BeginAnimation(OpacityProperty, null);
        _dot = null;
        _clock = null;
        _bars.Clear();
        Row.Children.Clear();
        return palette;
    }

    /// <summary>
    /// Shows a hidden pill with the entry animation, or cross-fades the row of a pill already
    /// showing; both paths then reposition it.
    /// </summary>
    private void Reveal()
    {
        var animate = Theme.AnimationsEnabled;
        // Clearing the opacity animation cancels a running fade-out, so a new state shown mid-fade
        // stays visible.
        BeginAnimation(OpacityProperty, null);
        if (!IsVisible)
        {
            // Placed right after Show, once the window is visible and laid out.
            Opacity = animate ? 0 : 1;
            // Show comes before PlaceOnScreen because PlaceOnScreen returns early while the window
            // is hidden.
            Show();
            PlaceOnScreen();
            if (animate)
            {
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                BeginAnimation(
                    OpacityProperty,
                    new DoubleAnimation(0, 1, Appear) { EasingFunction = ease }
                );
                // The pill drops 6 px into place while scaling from 96%, around the top-centre
                // origin set in XAML.
                LiftMove.BeginAnimation(
                    TranslateTransform.YProperty,
                    new DoubleAnimation(-6, 0, Appear) { EasingFunction = ease }
                );
                LiftScale.BeginAnimation(
                    ScaleTransform.ScaleXProperty,
                    new DoubleAnimation(0.96, 1.0, Appear) { EasingFunction = ease }
                );
                LiftScale.BeginAnimation(
                    ScaleTransform.ScaleYProperty,
                    new DoubleAnimation(0.96, 1.0, Appear) { EasingFunction = ease }
                );
            }
        }
        else
        {
            // Restores full opacity after any cleared fade.
            Opacity = 1;
            // Cross-fade only while already showing.
            if (animate)
                Row.BeginAnimation(
                    OpacityProperty,
                    new DoubleAnimation(0.4, 1, TimeSpan.FromMilliseconds(150))
                );
            // The new content may have a new width, so the pill is re-centred here as well as from
            // SizeChanged.
            PlaceOnScreen();
        }
    }

    /// <summary>
    /// Clearing each animation removes its held value, so opacity, lift and scale go back to their
    /// base values.
    /// </summary>
    private void StopAnimations()
    {
        BeginAnimation(OpacityProperty, null);
        Row.BeginAnimation(OpacityProperty, null);
        LiftMove.BeginAnimation(TranslateTransform.YProperty, null);
        LiftScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        LiftScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        _dot?.BeginAnimation(OpacityProperty, null);
    }

    // Sets the face's accessible name and, when a client is listening, raises a live region
    // change on its peer so screen readers read it without the window taking focus.
    private void Announce(string text)
    {
        // The name is always set, so a screen reader that asks for it later still gets the current
        // text.
        AutomationProperties.SetName(Face, text);
        // Building a peer and raising the event is skipped when no automation client listens.
        if (!AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
            return;
        // Reuses the existing peer, or creates one for Face.
        var peer = UIElementAutomationPeer.FromElement(Face) ?? UIElementAutomationPeer.CreatePeerForElement(Face);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    /// Centred horizontally, a small margin below the top of the work area of the screen behind
    /// the foreground window, which is the screen you're dictating on.
    private void PlaceOnScreen()
    {
        // Only a shown window is placed.
        if (!IsVisible)
            return;
        // The overlay never activates, so the foreground window stays the app being dictated into
        // and picks its monitor; with none, the primary screen is used.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var fg = GetForegroundWindow();
        var work = (
            fg != 0
                ? System.Windows.Forms.Screen.FromHandle(fg)
                : System.Windows.Forms.Screen.PrimaryScreen!
        )
            .WorkingArea;

        var dpi = VisualTreeHelper.GetDpi(this);
        // WPF sizes are in device-independent units and SetWindowPos takes physical pixels.
        // Example: 300 DIP at 150% is 450 px, and on a 1920 px work area starting at 0, x = (1920
        // − 450) / 2 = 735 with integer division.
        var widthPx = (int)Math.Round(ActualWidth * dpi.DpiScaleX);
        var x = work.Left + (work.Width - widthPx) / 2;
        // The offset is 2 DIP scaled to pixels; the Pill's 16 px XAML margin adds transparent
        // space above the visible pill.
        var y = work.Top + (int)Math.Round(2 * dpi.DpiScaleX);
        // The zero size and null insert-after handle are ignored because of SWP_NOSIZE and
        // SWP_NOZORDER.
        SetWindowPos(hwnd, 0, x, y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
    }
}
