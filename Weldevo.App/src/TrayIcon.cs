/*
 * Keeps a notification-area icon in step with the dictation state. RenderIcons rasterizes frames
 * for every TrayState. The State, Paused and ExtraTip setters all go through Refresh, which
 * rewrites the menu labels and tooltip and then calls ShowFrame to pick the frame set and start or
 * stop the animation timer. The constructor binds menu rows and clicks to the caller's callbacks,
 * so this class never changes app state itself. Notices first try a direct Shell_NotifyIcon call
 * carrying their own picture, then fall back to the WinForms balloon.
 */
using System.Runtime.InteropServices;
using Weldevo.Core.Pipeline;
using WF = System.Windows.Forms;

namespace Weldevo.App;

/// Notification-area icon: shows the same dictation state the app shows, so tray and
/// app never disagree. The animation frames are rasterized as icons per theme.
public sealed class TrayIcon : IDisposable
{
    /// The mode rows of the tray menu, in the order they are listed.
    private static readonly DictationMode[] RedoOrder =
        [DictationMode.Clean, DictationMode.Raw, DictationMode.Verbatim];

    /// <summary>
    /// Shell_NotifyIcon message and flag values for ShowWithCat; NimModify updates the icon
    /// WinForms already added instead of adding a second one.
    /// </summary>
    private const int NimModify = 1;
    private const int NifInfo = 0x10;
    private const int NiifUser = 4;
    private const int NiifLargeIcon = 0x20;

    private readonly WF.NotifyIcon _icon = new();
    /// Frames per published state (several only while animations are on).
    private readonly Dictionary<TrayState, System.Drawing.Icon[]> _frames = new();
    /// <summary>
    /// About 15 ticks a second, and it runs only while the shown state has more than one frame,
    /// since ShowFrame starts and stops it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new()
    { Interval = TimeSpan.FromSeconds(1.0 / IconArt.Fps) };

    /// <summary>
    /// One item per redo mode, keyed by mode so Refresh can relabel each row and the constructor
    /// can bind each click to its own mode.
    /// </summary>
    private readonly Dictionary<DictationMode, WF.ToolStripMenuItem> _redo =
        RedoOrder.ToDictionary(m => m, _ => new WF.ToolStripMenuItem());
    /// <summary>
    /// Called on every Refresh; a null result shows no shortcut text beside that mode.
    /// </summary>
    private readonly Func<DictationMode, string?> _redoKey;
    private readonly WF.ToolStripMenuItem _welcome = new();
    private readonly WF.ToolStripMenuItem _versions = new();
    private readonly WF.ToolStripMenuItem _stats = new();
    private readonly WF.ToolStripMenuItem _settings = new();
    private readonly WF.ToolStripMenuItem _logs = new();
    private readonly WF.ToolStripMenuItem _exit = new();
    private readonly WF.ToolStripMenuItem _update = new() { Visible = false };
    private readonly WF.ToolStripMenuItem _pause = new();
    /// <summary>
    /// Set to the system double-click time, so a pending single click fires only once a
    /// double-click can no longer follow.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _clickTimer = new()
    { Interval = TimeSpan.FromMilliseconds(WF.SystemInformation.DoubleClickTime) };

    private bool _paused;
    /// Latest advertised version; non-null exactly when the item is visible.
    private string? _updateVersion;
    private TrayState _state;
    private int _frame;
    /// <summary>
    /// Handler for the current balloon; it is cleared on click or close, so it runs at most once.
    /// </summary>
    private Action? _balloonClick;
    private const string DevSuffix = "";
    private Action? _updateClick;
    private string? _extraTip;
    /// <summary>
    /// Balloon icon handles are created on demand, one per sign, and kept until Dispose destroys
    /// them.
    /// </summary>
    private readonly Dictionary<NoticeSign, nint> _signIcons = new();

    public TrayIcon(Action<DictationMode> redo, Func<DictationMode, string?> redoKey, Action welcome,
        Action versions, Action stats, Action settings, Action openLogs, Action exit,
        Action togglePause)
    {
        _redoKey = redoKey;
        // Each lambda captures its own mode, so every row redoes the mode it is labelled with.
        foreach (var (mode, item) in _redo)
            item.Click += (_, _) => redo(mode);
        _welcome.Click += (_, _) => welcome();
        _versions.Click += (_, _) => versions();
        _stats.Click += (_, _) => stats();
        _settings.Click += (_, _) => settings();
        _logs.Click += (_, _) => openLogs();
        _exit.Click += (_, _) => exit();
        _update.Click += (_, _) => _updateClick?.Invoke();
        _pause.Click += (_, _) => togglePause();
        // The timer stops itself first, so one pending click toggles pause once rather than on
        // every tick.
        _clickTimer.Tick += (_, _) => { _clickTimer.Stop(); togglePause(); };  // single click → pause

        var menu = new WF.ContextMenuStrip();
        // Menu order: the redo rows in RedoOrder, then pause, then the update row (hidden until
        // ShowUpdate), the window entries, and exit last, with separators between the groups.
        menu.Items.AddRange(RedoOrder.Select(m => _redo[m])
            .Concat<WF.ToolStripItem>(
            [
                new WF.ToolStripSeparator(),
                _pause, new WF.ToolStripSeparator(),
                _update,
                _welcome, _versions, _stats, _settings, _logs,
                new WF.ToolStripSeparator(),
                _exit,
            ]).ToArray());
        _icon.ContextMenuStrip = menu;
        // Single left-click is the tray's pause idiom — deferred past the double-click
        // window so "open settings" (double) never also pauses.
        _icon.MouseClick += (_, e) =>
        {
            // Stopping before starting restarts the wait, so rapid clicks still give at most one
            // toggle.
            if (e.Button == WF.MouseButtons.Left) { _clickTimer.Stop(); _clickTimer.Start(); }
        };
        // Cancels the pending single-click toggle, so a double-click only opens settings.
        _icon.DoubleClick += (_, _) => { _clickTimer.Stop(); settings(); };
        // The handler is taken and the field cleared before invoking, so a handler that shows
        // another notice keeps that new notice's handler.
        _icon.BalloonTipClicked += (_, _) => { var c = _balloonClick; _balloonClick = null; c?.Invoke(); };
        _icon.BalloonTipClosed += (_, _) => _balloonClick = null;
        _timer.Tick += (_, _) => NextFrame();
        // Frames must exist before Refresh, because ShowFrame looks up _frames for the shown
        // state.
        RenderIcons();
        Refresh();
        _icon.Visible = true;
    }

    public TrayState State
    {
        get => _state;
        set
        {
            // A repeated assignment of the same state is ignored, so it doesn't restart the
            // animation from frame 0.
            if (_state == value) return;
            _state = value;
            _frame = 0;
            Refresh();
        }
    }

    public bool Paused
    {
        get => _paused;
        // Unlike State, this always refreshes, which also updates the pause check mark.
        set { _paused = value; _frame = 0; Refresh(); }
    }

    /// What the icon shows: the real state, except a *paused* enabled tray reads as asleep
    /// (and loses its animation — nothing is happening).
    private TrayState Shown =>
        _paused && _state is TrayState.Idle or TrayState.Error ? TrayState.Paused : _state;

    public void ShowUpdate(string? version, Action? open = null)
    {
        _updateVersion = version;
        _update.Visible = version is not null;
        _updateClick = open;
        Refresh();
    }

    /// <summary>
    /// Rebuilds every menu label and the tooltip on each call, so text and shortcut changes appear
    /// after any Refresh. Listening and Processing map to their phases and every other state to
    /// Idle, with Error passed as a separate flag.
    /// </summary>
    public void Refresh()
    {
        // The update label is written only once a version is known; before that the row stays
        // hidden.
        if (_updateVersion is not null)
            _update.Text = Ui.Text("MenuUpdate", _updateVersion);
        foreach (var (mode, item) in _redo)
        {
            item.Text = Ui.MenuRedo(mode);
            item.ShortcutKeyDisplayString = _redoKey(mode) ?? "";
        }
        _welcome.Text = Ui.Text("MenuWelcome");
        _versions.Text = Ui.Text("MenuVersions");
        _stats.Text = Ui.Text("MenuStats");
        _settings.Text = Ui.MenuSettings;
        _logs.Text = Ui.MenuOpenLogs;
        _exit.Text = Ui.MenuExit;
        _pause.Text = Ui.Text("MenuPauseHotkeys");
        _pause.Checked = _paused;
        var phase = _state == TrayState.Listening
            ? DictationPhase.Listening
            : _state == TrayState.Processing
                ? DictationPhase.Processing
                : DictationPhase.Idle;
        var status = Ui.AppName + " — " +
            (Shown == TrayState.Paused
                ? Ui.Text("TrayPausedTip")
                : Ui.Phase(phase, _state == TrayState.Error));
        _icon.Text = FitTip(status, _extraTip);   // a line under the status, when there is one
        ShowFrame();
    }

    /// A short line under the status in the tray tooltip. The tooltip is capped at 63
    /// characters; when the extra line alone is too long, the cap keeps its **end**.
    public string? ExtraTip
    {
        get => _extraTip;
        set { if (_extraTip == value) return; _extraTip = value; Refresh(); }
    }

    /// <summary>
    /// Trims the status before the extra line. Example: a 70-character status with a 10-character
    /// tail becomes the first 53 status characters plus the tail, 63 in all. A tail of 63 or more
    /// keeps its last 63 characters and drops the status. With no extra line, the status is cut at
    /// 63.
    /// </summary>
    public static string FitTip(string status, string? extra)
    {
        const int max = 63;
        if (string.IsNullOrEmpty(extra))
            return status.Length <= max ? status : status[..max];
        var tail = " · " + extra;
        return tail.Length >= max
            ? tail[^max..]
            : (status + tail).Length <= max ? status + tail : status[..(max - tail.Length)] + tail;
    }

    /// <summary>
    /// Re-renders before refreshing so that ShowFrame picks from the new ink's frames; RenderIcons
    /// releases the old handles itself.
    /// </summary>
    public void ThemeChanged()
    {
        RenderIcons();
        Refresh();
    }

    /// A Windows balloon toast; `onClick` runs when it's clicked.
    public void Notify(Ui.Notice notice, Action? onClick = null)
    {
        // A new notice replaces any handler still pending from an earlier balloon.
        _balloonClick = onClick;
        // A body that is empty or only whitespace becomes a single space, because WinForms'
        // ShowBalloonTip rejects empty text.
        var body = string.IsNullOrWhiteSpace(notice.Body) ? " " : notice.Body;
        // The toast carries the notice's own picture. When that route isn't available
        // (a failed call) WinForms' balloon runs unchanged: same words, the stock error
        // or info icon.
        if (!ShowWithCat(notice.Title, body, notice.Sign))
            _icon.ShowBalloonTip(8000, notice.Title, body,
                notice.IsError ? WF.ToolTipIcon.Error : WF.ToolTipIcon.Info);
    }

    /// The `Shell_NotifyIcon(NIM_MODIFY, NIF_INFO)` request with hBalloonIcon pointed at
    /// the notice's picture (hBalloonIcon takes priority over the status-area icon).
    private bool ShowWithCat(string title, string body, NoticeSign sign)
    {
        try
        {
            // Reads NotifyIcon's private window and icon id by reflection. If either field is
            // absent or the window has no handle yet, this returns false and Notify uses the stock
            // balloon.
            var bindFlags = System.Reflection.BindingFlags.Instance |
                            System.Reflection.BindingFlags.NonPublic;
            var window = typeof(WF.NotifyIcon).GetField("_window", bindFlags)
                ?.GetValue(_icon) as WF.NativeWindow;
            if (window is null || window.Handle == nint.Zero) return false;
            if (typeof(WF.NotifyIcon).GetField("_id", bindFlags)?.GetValue(_icon) is not uint id)
                return false;
            if (!_signIcons.TryGetValue(sign, out var hIcon))
                // Drawn at twice the system icon size (at least 64 px) and cached per sign.
                _signIcons[sign] = hIcon = NoticeArt.Hicon(sign,
                    Math.Max(64, WF.SystemInformation.IconSize.Width * 2));
            // Only NIF_INFO is sent, with the same window and id, so the existing icon keeps its
            // picture and tooltip and gains the balloon. Body and title are cut one short of their
            // buffers to leave room for the terminating null.
            var data = new NotifyIconData
            {
                cbSize = Marshal.SizeOf<NotifyIconData>(),
                hWnd = window.Handle,
                uID = id,
                uFlags = NifInfo,
                szInfo = body.Length > 255 ? body[..255] : body,        // szInfo[256]
                szInfoTitle = title.Length > 63 ? title[..63] : title,  // szInfoTitle[64]
                uTimeoutOrVersion = 8000,
                dwInfoFlags = NiifUser | NiifLargeIcon,                 // the doc's user-icon flags
                hBalloonIcon = hIcon,
            };
            // A false return, like any exception below, sends Notify to the WinForms balloon.
            return Shell_NotifyIcon(NimModify, ref data);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void ShowFrame()
    {
        // RenderIcons fills an entry for every TrayState, so it must run before this lookup.
        var frames = _frames[Shown];
        // Wraps the counter: with 8 frames, an index of 8 becomes 0, and a one-frame state always
        // shows index 0. It also keeps an old index in range after a theme change alters the frame
        // count.
        _frame %= frames.Length;
        _icon.Icon = frames[_frame];
        if (frames.Length > 1) _timer.Start();
        else _timer.Stop();
    }

    private void NextFrame()
    {
        _frame++;
        ShowFrame();
    }

    /// Rasterizes every state's frames at the small-icon size, inked for the taskbar's
    /// theme, or with the live palette under High Contrast.
    private void RenderIcons()
    {
        // Old handles are freed before new ones replace them, so repeated theme changes don't pile
        // up icon handles.
        ReleaseIcons();
        var size = WF.SystemInformation.SmallIconSize.Width;
        var ink = Theme.HighContrast ? TrayInk.HighContrast(
                System.Drawing.SystemColors.WindowText, System.Drawing.SystemColors.Highlight)
            : Theme.TaskbarUsesLightTheme ? TrayInk.LightTaskbar : TrayInk.DarkTaskbar;
        // The animation setting goes to IconArt.FrameCount. A state given one frame is drawn with
        // a null frame index; several frames get indexes 0 to count-1.
        var animate = Theme.AnimationsEnabled;
        foreach (var state in Enum.GetValues<TrayState>())
        {
            var count = IconArt.FrameCount(state, animate);
            var icons = new System.Drawing.Icon[count];
            for (var f = 0; f < count; f++)
            {
                // The bitmap is disposed right after GetHicon, since the icon handle is a separate
                // GDI+ copy.
                using var bmp = IconArt.Tray(state, size, ink,
                    count > 1 ? f : default(int?));
                // FromHandle doesn't own the handle; ReleaseIcons frees it with DestroyIcon.
                icons[f] = System.Drawing.Icon.FromHandle(bmp.GetHicon());
            }
            _frames[state] = icons;
        }
    }

    private void ReleaseIcons()
    {
        foreach (var icon in _frames.Values.SelectMany(f => f))
        {
            DestroyIcon(icon.Handle);
            icon.Dispose();
        }
        // Clearing leaves no Icon in the dictionary that points at a destroyed handle.
        _frames.Clear();
    }

    public void Dispose()
    {
        // Timers stop first so no tick sets a frame after its handle is gone. The icon is hidden
        // and disposed before ReleaseIcons, so it no longer shows those handles.
        _timer.Stop();
        _clickTimer.Stop();
        _icon.Visible = false;
        _icon.Dispose();
        ReleaseIcons();
        foreach (var hIcon in _signIcons.Values) DestroyIcon(hIcon);
        _signIcons.Clear();
    }

    /// <summary>
    /// Wide-character entry point, to match the Unicode struct layout.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int dwMessage, ref NotifyIconData data);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint hIcon);

    /// NOTIFYICONDATAW up to hBalloonIcon; `cbSize` is the struct's own marshaled size,
    /// which selects the balloon-icon layout.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public int cbSize;
        public nint hWnd;
        public uint uID;
        public int uFlags;
        public int uCallbackMessage;
        public nint hIcon;
        /// <summary>
        /// The ByValTStr sizes match NOTIFYICONDATAW's fixed character arrays: 128 for the tip, 256
        /// for the info text and 64 for the title.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public int dwState;
        public int dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        /// <summary>
        /// A union in the native struct; for NIF_INFO requests it holds the balloon timeout in
        /// milliseconds.
        /// </summary>
        public int uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public int dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }
}
