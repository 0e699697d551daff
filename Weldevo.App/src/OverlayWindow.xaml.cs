using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Weldevo.Core.Pipeline;
using Weldevo.Windows;
using Microsoft.Win32;
using Theme = Weldevo.App.Theme;


namespace Weldevo.App;

/// <summary>
/// The floating status indicator, which is what tells the user the app is
/// alive during a dictation.
///
/// It must never take focus. Focus is the target app's, and the whole point
/// of the indicator is that dictation still lands there. WS_EX_NOACTIVATE
/// and WS_EX_TRANSPARENT keep it a passive overlay; without them the first
/// indicator would steal the caret and the paste would go into the pill.
/// </summary>
public partial class OverlayWindow : Window
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    private const uint SWP_NOSIZE = 0x1, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10;

    /// <summary>The tip card that teaches the key to re-run what was just
    /// pasted reads longer than the indicator's one-word status, so it holds
    /// for longer instead of vanishing before it is read.</summary>
    private static readonly TimeSpan TipTime = TimeSpan.FromSeconds(3);
    private readonly DispatcherTimer _tipTimer = new() { Interval = TipTime };
    private readonly Func<IReadOnlyDictionary<DictationMode, HotkeyBinding>> _keys;

    public OverlayWindow(Func<IReadOnlyDictionary<DictationMode, HotkeyBinding>> keys)
    {
        _keys = keys;
        InitializeComponent();
        SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(this).Handle;
            SetWindowLongPtrW(h, GWL_EXSTYLE,
                GetWindowLongPtrW(h, GWL_EXSTYLE)
                | WS_EX_NOACTIVATE | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW);
        };
        // Re-centred whenever the autosized width changes, since the centred x
        // depends on ActualWidth.
        SizeChanged += (_, _) => PlaceOnScreen();
    }

    /// <param name="status">The dictation step to show.</param>
    public void ShowStatus(DictationStatus status)
    {
        // A success tip is on a 3-second timer. If dictation starts inside that
        // window the indicator is supposed to take over, and the timer must not
        // fire a second later and yank the pill away mid-recording.
        _tipTimer.Stop();
        var wasVisible = IsVisible;
        ApplyTheme();
        StatusText.Text = Ui.Status(status);

        var recording = status == DictationStatus.Recording;
        RecordDot.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        Spinner.Visibility = recording ? Visibility.Collapsed : Visibility.Visible;

        Hint.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
        if (recording) BuildHint();

        Animate(recording);

        if (wasVisible)
        {
            BeginAnimation(OpacityProperty, null);
            Opacity = 1;
            return;
        }

        Opacity = Theme.AnimationsEnabled ? 0 : 1;
        Show();
        PlaceOnScreen();

        if (Theme.AnimationsEnabled)
            BeginAnimation(OpacityProperty,
                new DoubleAnimation(1, TimeSpan.FromMilliseconds(120)));
    }

    /// <summary>
    /// Right after a dictation is pasted, shows the key that redoes it in the
    /// other cleanup style.
    ///
    /// It lives in THIS window, not as a second one, because the app that just
    /// received the paste still has focus and the indicator's whole contract is
    /// that it never takes focus. A second topmost window would be the
    /// foreground one and could swallow the tap aimed at the app being
    /// dictated into.
    ///
    /// A mode with no key bound, or a key with no redo gesture, shows nothing:
    /// with nothing to press there is nothing to teach.
    /// </summary>
    public void ShowRedoTip(DictationMode pasted)
    {
        // The tip offers the other style's key: after a colloquial paste it
        // teaches the formal key, after anything else the colloquial one.
        var stayKey = pasted == DictationMode.Colloquial ? DictationMode.Formal : DictationMode.Colloquial;
        if (!_keys().TryGetValue(stayKey, out var binding) || binding.Redo is not { } redo)
        {
            HideStatus();
            return;
        }

        ApplyTheme();
        var p = (Theme.Palette)Hint.Tag;

        // The body animation (rotation/pulse) and the element fades would
        // otherwise fight this tip for the two children.
        BeginAnimation(OpacityProperty, null);
        RecordDot.BeginAnimation(UIElement.OpacityProperty, null);
        SpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        RecordDot.Visibility = Visibility.Collapsed;
        Spinner.Visibility = Visibility.Collapsed;

        StatusText.Text = Ui.RedoTipLead;
        Hint.Visibility = Visibility.Visible;
        Hint.Children.Clear();
        Hint.Children.Add(KeyCap(redo.ToString(), p, first: true));
        Hint.Children.Add(new TextBlock
        {
            Text = Ui.RedoTipAction(stayKey),
            FontSize = 12,
            Foreground = p.Muted,
            VerticalAlignment = VerticalAlignment.Center,
        });

        Opacity = 1;
        if (!IsVisible) Show();
        PlaceOnScreen();   // the pill changed width, so the centred x moved

        _tipTimer.Tick -= TipDone;
        _tipTimer.Tick += TipDone;
        _tipTimer.Start();
    }

    private void TipDone(object? sender, EventArgs e)
    {
        _tipTimer.Stop();
        if (!Theme.AnimationsEnabled)
        {
            HideStatus();
            return;
        }
        // Fades out, then hides only if no new tip was started meanwhile and
        // the pill is still faded out.
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(200));
        fade.Completed += (_, _) =>
        {
            if (!_tipTimer.IsEnabled && Opacity < 0.05) HideStatus();
        };
        BeginAnimation(OpacityProperty, fade);
    }

    private static Border KeyCap(string key, Theme.Palette p, bool first) => new()
    {
        BorderBrush = p.KeyBorder,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(5, 0, 5, 1),
        Margin = new Thickness(first ? 0 : 12, 0, 5, 0),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = key,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = p.Text,
        },
    };

    public void HideStatus()
    {
        _tipTimer.Stop();
        // Cancels whatever animation is running FIRST. A hidden window will not
        // always retain animation state, so without this the next ShowStatus
        // could still be dragged to 100 % by a finished animation's held value.
        BeginAnimation(OpacityProperty, null);
        RecordDot.BeginAnimation(UIElement.OpacityProperty, null);
        SpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        Hide();
    }

    private void ApplyTheme()
    {
        var p = Theme.Current();
        Pill.Background = p.Surface;
        Pill.BorderBrush = p.Border;
        StatusText.Foreground = p.Text;
        RecordDot.Fill = p.Recording;
        Spinner.Stroke = p.Working;
        Shadow.Opacity = Theme.HighContrast ? 0 : 0.28;
        Hint.Tag = p;   // BuildHint reads this instead of re-querying the theme
    }

    private void BuildHint()
    {
        var p = (Theme.Palette)Hint.Tag;

        Hint.Children.Clear();
        var keys = _keys();
        foreach (var mode in new[] { DictationMode.Verbatim, DictationMode.Formal, DictationMode.Colloquial })
        {
            if (!keys.TryGetValue(mode, out var h)) continue;
            Hint.Children.Add(KeyCap(h.ToString(), p, Hint.Children.Count == 0));
            Hint.Children.Add(new TextBlock
            {
                Text = Ui.ModeName(mode),
                FontSize = 12,
                Foreground = p.Muted,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
    }

    /// <summary>
    /// The recording dot pulses and the working spinner rotates. Both are
    /// cancelled on reduced motion rather than merely frozen, so neither can
    /// be left half way through when animations are switched back on.
    /// </summary>
    private void Animate(bool listening)
    {
        RecordDot.BeginAnimation(UIElement.OpacityProperty, null);
        SpinnerRotation.BeginAnimation(RotateTransform.AngleProperty, null);

        if (!Theme.AnimationsEnabled) return;

        if (listening)
        {
            RecordDot.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(1, 0.35, TimeSpan.FromMilliseconds(900))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase(),
                });
        }
        else
        {
            SpinnerRotation.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1))
                {
                    RepeatBehavior = RepeatBehavior.Forever,
                });
        }
    }

    /// <summary>
    /// Centred on the top edge of the work area of the monitor holding the
    /// focused window, which is where the user is looking while dictating.
    ///
    /// It follows the foreground window rather than always using the primary
    /// monitor: with a second monitor attached, the primary one is very often
    /// empty while the dictation is happening next to the cursor, so a fixed
    /// position would put the indicator somewhere the user is not looking.
    /// Called each time the indicator appears or changes size, so dragging the
    /// target window to another monitor moves the indicator with it.
    /// </summary>
    private void PlaceOnScreen()
    {
        if (!IsVisible) return;

        var h = new WindowInteropHelper(this).Handle;
        var fg = GetForegroundWindow();
        var screen = fg != 0
            ? System.Windows.Forms.Screen.FromHandle(fg)
            : System.Windows.Forms.Screen.PrimaryScreen!;

        // WorkingArea, not Bounds: the pill must clear the taskbar.
        var area = screen.WorkingArea;

        var dpi = VisualTreeHelper.GetDpi(this);
        var width = (int)Math.Round(ActualWidth * dpi.DpiScaleX);
        var x = area.Left + (area.Width - width) / 2;
        var y = area.Top + (int)Math.Round(4 * dpi.DpiScaleX);

        SetWindowPos(h, 0, x, y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
    }

    /// <summary>GetWindowLongPtr is Long on 32-bit and a different symbol on
    /// 64-bit, so the wrong one silently truncates the style word there.</summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtrW(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtrW(nint hWnd, int nIndex, nint value);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hWnd, nint after,
        int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
}
