/*
 * Shows the app in the notification area with a context menu, a tooltip and an icon for the
 * current TrayState. The icon animates when a state has more than one rendered frame. The
 * constructor connects menu items to the caller's actions and renders the frames for every state
 * before Refresh sets the texts and shows a frame. Setting State resets the frame index and
 * refreshes. The dispatcher timer then moves through the frames via NextFrame, and ShowFrame keeps
 * it running only for multi-frame states. ThemeChanged re-renders the frames, and Dispose hides
 * the icon and destroys the native icon handles.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Threading;
using Weldevo.Core.Pipeline;
using Drawing = System.Drawing;

namespace Weldevo.App;

public sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// Sets the order of the redo entries at the top of the menu; _redo holds one item per mode
    /// listed here.
    /// </summary>
    static readonly DictationMode[] RedoOrder =
        [DictationMode.Transcribe, DictationMode.Youtube, DictationMode.PlainText];

    readonly Func<DictationMode, string?> _redoKey;
    readonly NotifyIcon _icon = new();
    readonly Dictionary<TrayState, Icon[]> _frames = [];
    /// <summary>
    /// 2/30 of a second is about 66.7 ms, roughly 15 frames per second.
    /// </summary>
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2.0 / 30) };
    readonly Dictionary<DictationMode, ToolStripMenuItem> _redo =
        RedoOrder.ToDictionary(m => m, _ => new ToolStripMenuItem());
    readonly ToolStripMenuItem _welcome = new(), _versions = new(), _settings = new();
    readonly ToolStripMenuItem _logs = new(), _exit = new();

    TrayState _state;
    int _frame;
    /// <summary>
    /// The click action for the most recent balloon. Each Notify replaces it, and a click or close
    /// clears it, so an action never outlives its balloon.
    /// </summary>
    Action? _balloonClick;

    public TrayIcon(
        Action<DictationMode> redo,
        Func<DictationMode, string?> redoKey,
        Action welcome,
        Action versions,
        Action settings,
        Action openLogs,
        Action exit)
    {
        _redoKey = redoKey;

        foreach (var (mode, item) in _redo)
        {
            var chosen = mode;
            item.Click += (_, _) => redo(chosen);
        }
        _welcome.Click += (_, _) => welcome();
        _versions.Click += (_, _) => versions();
        _settings.Click += (_, _) => settings();
        _logs.Click += (_, _) => openLogs();
        _exit.Click += (_, _) => exit();

        var menu = new ContextMenuStrip();
        menu.Items.AddRange(
            [.. RedoOrder.Select(m => _redo[m]),
             new ToolStripSeparator(),
             _welcome,
             _versions,
             _settings,
             _logs,
             new ToolStripSeparator(),
             _exit]);

        _icon.ContextMenuStrip = menu;
        _icon.DoubleClick += (_, _) => settings();
        // The field is cleared before the action runs, so an action that calls Notify keeps the
        // new balloon's action instead of having it wiped.
        _icon.BalloonTipClicked += (_, _) =>
        {
            var action = _balloonClick;
            _balloonClick = null;

            action?.Invoke();
        };
        _icon.BalloonTipClosed += (_, _) => _balloonClick = null;
        _timer.Tick += (_, _) => NextFrame();

        // RenderIcons must run before Refresh, because ShowFrame looks up _frames[_state] and
        // would throw on an empty dictionary.
        RenderIcons();
        Refresh();
        _icon.Visible = true;
    }

    public TrayState State
    {
        get => _state;

        set
        {
            // Setting the same state does nothing, so a running animation is not restarted from
            // frame 0.
            if (_state == value)
                return;

            _state = value;
            _frame = 0;
            Refresh();
        }
    }

    /// <summary>The menu, the tooltip: as the user has set the languages since.</summary>
    public void Refresh()
    {
        foreach (var (mode, item) in _redo)
        {
            item.Text = Ui.MenuRedo(mode);
            item.ShortcutKeyDisplayString = _redoKey(mode) ?? "";
        }

        _welcome.Text = Ui.Text("MenuWelcome");
        _versions.Text = Ui.Text("MenuVersions");
        _settings.Text = Ui.MenuSettings;
        _logs.Text = Ui.MenuOpenLogs;
        _exit.Text = Ui.MenuExit;

        // Error and every other state map to the Idle phase; the error flag is passed to Ui.Phase
        // separately.
        var phase = _state switch
        {
            TrayState.Listening => DictationPhase.Listening,
            TrayState.Processing => DictationPhase.Transcribing,
            _ => DictationPhase.Idle,
        };

        var title = $"{Ui.AppName} — {Ui.Phase(phase, _state == TrayState.Error)}";
        // Longer titles are cut to their first 63 characters; a 70-character title keeps
        // characters 0 to 62.
        _icon.Text = title.Length > 63 ? title[..63] : title;

        ShowFrame();
    }

    /// <summary>The taskbar's colour moved: re-render the glyph in it.</summary>
    public void ThemeChanged()
    {
        RenderIcons();
        Refresh();
    }

    /// <summary>A short balloon message; the optional action runs when it is clicked.</summary>
    public void Notify(Ui.Notice notice, Action? onClick = null)
    {
        _balloonClick = onClick;
        // The balloon is given 8000 ms. WinForms rejects an empty balloon text, so a blank body
        // becomes a single space.
        _icon.ShowBalloonTip(
            8000,
            notice.Title,
            string.IsNullOrWhiteSpace(notice.Body) ? " " : notice.Body,
            notice.IsError ? ToolTipIcon.Error : ToolTipIcon.Info);
    }

    void ShowFrame()
    {
        var frames = _frames[_state];
        // The modulo wraps the index and also guards against a frame count that shrank after
        // re-rendering; with 4 frames, index 4 becomes 0.
        _frame %= frames.Length;
        _icon.Icon = frames[_frame];

        if (frames.Length > 1)
            _timer.Start();
        else
            _timer.Stop();
    }

    void NextFrame()
    {
        _frame++;
        ShowFrame();
    }

    void RenderIcons()
    {
        // The old handles are released first, so re-rendering on each theme change does not leak
        // icons.
        ReleaseIcons();

        var size = SystemInformation.SmallIconSize.Width;
        var ink = Theme.HighContrast
            ? TrayInk.HighContrast(SystemColors.WindowText, SystemColors.Highlight)
            : Theme.TaskbarUsesLightTheme ? TrayInk.LightTaskbar : TrayInk.DarkTaskbar;
        var animate = Theme.AnimationsEnabled;

        foreach (var state in Enum.GetValues<TrayState>())
        {
            // A single-frame state passes null instead of index 0 as the frame argument.
            var count = IconArt.FrameCount(state, animate);
            var icons = new Icon[count];

            for (var i = 0; i < count; i++)
            {
                using var bitmap = IconArt.Tray(state, size, ink, count > 1 ? i : null);
                // Icon.FromHandle does not own the HICON that GetHicon creates, so ReleaseIcons
                // frees it with DestroyIcon. The bitmap can be disposed at once because the handle
                // is separate from it.
                icons[i] = Icon.FromHandle(bitmap.GetHicon());
            }

            _frames[state] = icons;
        }
    }

    void ReleaseIcons()
    {
        foreach (var icon in _frames.Values.SelectMany(f => f))
        {
            DestroyIcon(icon.Handle);
            icon.Dispose();
        }

        _frames.Clear();
    }

    public void Dispose()
    {
        // The timer stops first, so a Tick cannot reach ShowFrame after ReleaseIcons has emptied
        // _frames.
        _timer.Stop();
        _icon.Visible = false;
        _icon.Dispose();
        ReleaseIcons();
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);
}
