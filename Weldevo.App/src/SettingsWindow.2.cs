/*
 * Code-behind for a seven-page settings window that reads and writes one shared settings object
 * through a host, saving and logging after each user change. The constructor fills every page
 * while `_loading` is set, so the selection and check handlers skip saving during those
 * programmatic fills; `RefreshTexts` then labels everything, and choosing a navigation entry shows
 * its page and starts that page's work. Hotkey capture suspends the host's global hotkeys until
 * the capture finishes or is cancelled. The microphone test moves peaks from an audio callback to
 * a 50 ms UI timer. Model re-verification runs under a cancellable token held in `_verify`, and
 * while that runs, download-driven repaints are held back.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Weldevo.Core.Config;
using Weldevo.Core.Models;
using Weldevo.Core.Pipeline;
using Weldevo.Core.Text;
using Weldevo.Windows;
using Key = System.Windows.Input.Key;
using ModifierKeys = System.Windows.Input.ModifierKeys;

namespace Weldevo.App;

/// <summary>
/// The settings window. Each page is a card list in the manner of Windows' own Settings app; it
/// reopens on the page last shown and retranslates itself live when the language changes.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// The order here fixes the order of the hotkey cards and of every loop over modes, including
    /// which clash `FinishCapture` reports.
    /// </summary>
    private static readonly DictationMode[] Modes = [DictationMode.Verbatim, DictationMode.Clean, DictationMode.Raw];

    /// <summary>Orthographies to choose from; null is the first entry, following the interface language.</summary>
    private static readonly ChineseScript?[] Scripts = [null, ChineseScript.Simplified, ChineseScript.Traditional, ChineseScript.TaiwanTraditional, ChineseScript.HongKongTraditional];

    /// <summary>Kept-audio size choices, in clips.</summary>
    private static readonly int[] KeepCounts = [5, 10, 20, 50, 100, 200];

    /// <summary>The comma, but also the separators people actually type when listing names.</summary>
    private static readonly char[] WordSeparators = [',', '，', '、', ';', '；', '\n', '\r', '\t'];

    /// <summary>
    /// Each entry's index is its index in `LanguageBox`. The null file means "follow Windows", and
    /// its empty name is replaced by `RefreshTexts` with translated text; the other names stay in
    /// their own language.
    /// </summary>
    private static readonly (string? File, string Name)[] Languages = [(null, ""), ("zh-Hans", "简体中文"), ("zh-Hant", "繁體中文"), ("ja", "日本語"), ("en", "English")];

    /// <summary>The page kept across opens of the one instance, so "Settings" reopens where you left off.</summary>
    private static int s_lastPage;

    /// <summary>The page a next opening starts on (0 general, 1 hotkeys, 2 microphone, 3 vocabulary,
    /// 4 models, 5 recordings, 6 about).</summary>
    internal static int StartPage
    {
        // The page is static, so it is shared by every instance. Out-of-range requests are pinned
        // to a real page, for example 9 becomes 6 and -1 becomes 0.
        set => s_lastPage = Math.Clamp(value, 0, 6);
    }

    /// <summary>
    /// Every read and write of settings, the save, logging, hotkey registration and model
    /// operations go through this host.
    /// </summary>
    private readonly ISettingsHost _host;
    /// <summary>
    /// Indexed the same way as `Nav`, so a navigation index is also a page index.
    /// </summary>
    private readonly FrameworkElement[] _pages;
    /// <summary>
    /// Filled by `BuildHotkeyRows` and indexed without checks by `RefreshTexts`, `ShowHotkey` and
    /// capture code, so the rows must exist before any of those run.
    /// </summary>
    private readonly Dictionary<DictationMode, HotkeyRow> _hotkeyRows = [];
    /// <summary>
    /// Keyed by model spec key; `BuildModelRows` writes an entry for each spec in the current list.
    /// </summary>
    private readonly Dictionary<string, ModelRow> _modelRows = [];
    /// <summary>Model files whose last re-verify failed; they show as a mismatch until a re-verify
    /// of the same file passes.</summary>
    private readonly HashSet<string> _mismatched = [];
    /// <summary>
    /// A `DispatcherTimer`, so `MeterTick` runs on the UI thread; it runs only between `StartMeter`
    /// and `StopMeter`.
    /// </summary>
    private readonly DispatcherTimer _meterTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    /// <summary>
    /// Non-null while a row waits for a key press. `BeginCapture` suspends the host's hotkeys when
    /// it sets this value.
    /// </summary>
    private DictationMode? _capturing;
    /// <summary>
    /// True while the window fills controls itself, so handlers that would save settings return
    /// early. It starts true for the constructor.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// The amount offered when keeping is switched back on. It survives a "keep none" setting,
    /// which stores 0 in the settings.
    /// </summary>
    private int _keepCount = 20;
    private MicrophoneLevelMeter? _meter;
    /// <summary>
    /// The loudest level heard since the last timer tick. The audio callback writes it and
    /// `MeterTick` reads and resets it.
    /// </summary>
    private float _peak;
    /// <summary>
    /// The level shown on the bar, which falls gradually rather than jumping down.
    /// </summary>
    private double _bar;
    /// <summary>
    /// Set on the first tick loud enough to count as speech; it clears the "too quiet" note and
    /// stays set until the next start.
    /// </summary>
    private bool _heard;
    private DateTime _meterStarted;
    /// <summary>
    /// Non-null only while a re-verify runs. Other code checks it to avoid repainting model cards
    /// under that run.
    /// </summary>
    private CancellationTokenSource? _verify;
    /// <summary>
    /// Null until the background probe in `AssessAsync` succeeds.
    /// </summary>
    private HardwareAssessment? _hardware;
    /// <summary>The model whose row currently shows its two-step "Delete size?" prompt; a question the
    /// window was closed under must not be found still pending, so it lives here, not in its controls.</summary>
    private string? _confirmDelete;

    /// <summary>
    /// Order matters: `InitializeComponent` must create the controls before `_pages` refers to
    /// them, the rows must be built before `RefreshTexts` labels them, and the navigation index is
    /// set last so that its handler finds every page filled.
    /// </summary>
    internal SettingsWindow(ISettingsHost host)
    {
        _host = host;
        InitializeComponent();
        _pages = [PageGeneral, PageHotkeys, PageMicrophone, PageVocabulary, PageModels, PageRecordings, PageAbout];
        Icon = ProgramIcon();
        AppIcon.Source = ProgramImage(64);
        AboutIcon.Source = ProgramImage(128);
        // Decided once at open: the notices card appears only if the licenses folder exists then.
        NoticesCard.Visibility = Directory.Exists(_host.Paths.LicensesDir) ? Visibility.Visible : Visibility.Collapsed;

        PreviewKeyDown += CaptureKey;   // Preview, so it sees the key before the focused button takes Space
        Deactivated += (_, _) => CancelCapture(); // switching apps or opening a dialog cancels, never a trap
        Closed += OnClosed;
        _meterTimer.Tick += MeterTick;
        // `Loc.Instance` outlives the window, so `OnClosed` removes this handler again.
        Loc.Instance.PropertyChanged += OnLanguageChanged;
        FillGeneral();
        BuildHotkeyRows();
        RefreshVocabulary();
        BuildModelRows();
        FillResidency();
        FillRecordings();
        RefreshTexts();
        _loading = false;
        // Selecting the remembered entry runs `Nav_SelectionChanged`, which shows that page and
        // starts its page-specific work.
        Nav.SelectedIndex = s_lastPage;
        _host.Downloads.Changed += DownloadChanged;
        // Not awaited. A failing hardware probe is caught and logged inside `AssessAsync`.
        _ = AssessAsync();
    }

    private void Nav_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A selected index of -1, meaning nothing is selected, shows the first page.
        var page = Math.Max(0, Nav.SelectedIndex);
        s_lastPage = page;
        for (var i = 0; i < _pages.Length; i++) _pages[i].Visibility = i == page ? Visibility.Visible : Visibility.Collapsed;
        var shown = _pages[page];
        // Leaving the hotkeys page ends a pending capture, so the host's hotkeys are never left
        // suspended behind a hidden page.
        if (shown != PageHotkeys) CancelCapture();
        // The device list is reread on each visit, and leaving the page releases the microphone.
        if (shown == PageMicrophone) LoadDevices(); else StopMeter();
        // Skipped during a re-verify so that its per-file progress chips are not overwritten.
        if (shown == PageModels && _verify == null) RefreshModelStatuses();
    }

    /// <summary>
    /// Any property change on `Loc.Instance` triggers a full retranslation.
    /// </summary>
    private void OnLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => RefreshTexts();

    // The one path that retranslates the window: startup and the language box both land here.
    private void RefreshTexts()
    {
        AppNameText.Text = Ui.AppName;
        AboutName.Text = Ui.AppName;
        AboutVersion.Text = Ui.Text("AboutVersion", typeof(SettingsWindow).Assembly.GetName().Version?.ToString(3) ?? "?");

        // Only the "follow" entry is translated; each language's own name stays as written.
        if (LanguageBox.Items.Count > 0) ((ComboBoxItem)LanguageBox.Items[0]).Content = Ui.Text("FollowWindows");
        FillScript();

        foreach (var mode in Modes)
        {
            // An error already showing is passed back in, so relabelling keeps it; its wording
            // stays in the language it was written in.
            ShowHotkey(mode, _hotkeyRows[mode].Error.Visibility == Visibility.Visible ? _hotkeyRows[mode].Error.Text : null);
            _hotkeyRows[mode].Name.Text = Ui.ModeName(mode);
            _hotkeyRows[mode].Desc.Text = Ui.Text(DescKey(mode));
            _hotkeyRows[mode].Change.Content = Ui.Text("Change");
            AutomationProperties.SetName(_hotkeyRows[mode].Change, Ui.Text("Change") + " " + Ui.ModeName(mode));
        }
        // The label follows the meter state: "stop" while a meter exists, "start" otherwise.
        MicTestButton.Content = Ui.Text(_meter == null ? "MicTestStart" : "MicTestStop");
        // "Follow Windows" and the device list repeat the same default name; keep them readable apart.
        if (MicBox.Items.Count > 0 && MicBox.Items[0] is ComboBoxItem micDefault)
        {
            var name = WasapiRecorder.DefaultDeviceName();
            micDefault.Content = name == null ? Ui.Text("FollowWindows") : Ui.Text("MicDefault", name);
        }
        RefreshVocabulary();
        foreach (var spec in _host.Models.Specs) _modelRows[spec.Key].Name.Text = ModelName(spec);
        // Statuses are repainted only when no re-verify is running, as in `Nav_SelectionChanged`.
        if (_verify == null) RefreshModelStatuses();
        // The right-size advice and its model names follow the interface language too.
        BuildCleanupChoices();
        // The amount list is rebuilt because each item's text is translated.
        FillKeepCounts();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Handlers on longer-lived objects are removed first, so no later language or download
        // event reaches controls on a closed window.
        Loc.Instance.PropertyChanged -= OnLanguageChanged;
        _host.Downloads.Changed -= DownloadChanged;
        // Returns the host's hotkeys if the window closed in the middle of a capture.
        CancelCapture();
        StopMeter();
        // An ongoing re-verify stops at its next cancellation check; `Reverify_Click` checks
        // `IsLoaded` before touching controls after that.
        _verify?.Cancel();
    }

    /// <summary>Shows <paramref name="text"/>, or collapses the label for null/empty.</summary>
    private static void Show(TextBlock block, string? text)
    {
        // For example, `Show(label, "x")` shows "x", while `Show(label, "")` and `Show(label,
        // null)` both clear and collapse the label.
        block.Text = text ?? "";
        block.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OpenFolder(string path)
    {
        try
        {
            // Creates the folder if needed, so the shell always has an existing folder to open.
            Directory.CreateDirectory(path);
            // `UseShellExecute` hands the path to the shell, which opens it as a folder.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // Failures are only logged; the user sees nothing happen.
            _host.Log("open " + path + ": " + ex.Message);
        }
    }

    /// <summary>One size of the program mark, handed over as a frozen bitmap.</summary>
    internal static BitmapSource ProgramImage(int size)
    {
        // The art comes as a `System.Drawing` bitmap, so it is encoded to PNG in memory and
        // decoded again as a WPF image.
        using var bitmap = IconArt.Program(size);
        using var png = new MemoryStream();
        bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        png.Position = 0;
        var image = new BitmapImage();
        image.BeginInit();
        // `OnLoad` reads the whole stream during `EndInit`, so the stream can be disposed when the
        // method returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = png;
        image.EndInit();
        // Freezing makes the image read-only, so it can be shared and used from other threads.
        image.Freeze();
        return image;
    }

    /// <summary>The one taskbar/alt-tab icon: a frame per size, so each smaller rendering comes
    /// straight from its matching frame rather than being scaled down from another size.</summary>
    internal static BitmapFrame ProgramIcon()
    {
        var ico = new MemoryStream();
        // Writes one icon frame per size in `ProgramIconSizes` into memory, then rewinds the
        // stream for the decoder.
        IconArt.WriteIco(ico, IconArt.ProgramIconSizes);
        ico.Position = 0;
        return BitmapFrame.Create(ico, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
    }

    // ---------------------------------------------------------------- General

    private void FillGeneral()
    {
        // Items are tagged with the value to store: a language file name, or null for following
        // Windows.
        LanguageBox.Items.Clear();
        foreach (var (file, name) in Languages)
        {
            LanguageBox.Items.Add(new ComboBoxItem { Content = name, Tag = file });
        }
        // A saved language that is not in the list gives -1 from `FindIndex`, which becomes 0, the
        // "follow Windows" entry.
        LanguageBox.SelectedIndex = Math.Max(0, Array.FindIndex(Languages, l => l.File == _host.Settings.Language));
        // Read from the autostart setting itself, not from the settings object.
        AutostartBox.IsChecked = Autostart.IsEnabled;
        DigitsBox.IsChecked = _host.Settings.ArabicNumerals;
        DataPath.Text = _host.Paths.DataDir;
    }

    /// <summary>
    /// Only the three Traditional variants have their own text; Simplified, like any other value,
    /// gets the "as recognized" wording.
    /// </summary>
    private static string ScriptName(ChineseScript script) => script switch
    {
        ChineseScript.Traditional => Ui.Text("ScriptTraditional"),
        ChineseScript.TaiwanTraditional => Ui.Text("ScriptTaiwan"),
        ChineseScript.HongKongTraditional => Ui.Text("ScriptHongKong"),
        _ => Ui.Text("ScriptAsRecognized"),
    };

    private void FillScript()
    {
        // The previous flag is saved and restored, so this works both at startup (flag already
        // set) and from `RefreshTexts` at run time, without clearing the flag for the caller.
        var loading = _loading;
        _loading = true;
        ScriptBox.Items.Clear();
        // The first row follows the interface language and says which script that gives.
        foreach (var script in Scripts)
        {
            // The null row tells which script following the language would give, by resolving a
            // fresh default `AppSettings` through `App.EffectiveChineseOutput`.
            var name = script is { } chosen ? ScriptName(chosen) : Ui.Text("ScriptFollow", ScriptName(App.EffectiveChineseOutput(new AppSettings())));
            ScriptBox.Items.Add(new ComboBoxItem { Content = name, Tag = script });
        }
        // A null setting finds the first entry, because `Scripts[0]` is null; a value outside the
        // array leaves nothing selected.
        ScriptBox.SelectedIndex = Array.IndexOf(Scripts, _host.Settings.ChineseOutput);
        _loading = loading;
    }

    private void ScriptBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || ScriptBox.SelectedItem is not ComboBoxItem item) return;
        // The tag holds a boxed nullable script, and the null tag of the first row unboxes to
        // "follow".
        _host.Settings.ChineseOutput = (ChineseScript?)item.Tag;
        _host.Save();
        _host.Log("中文输出: " + (_host.Settings.ChineseOutput?.ToString() ?? "follow interface"));
    }

    private void LanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || LanguageBox.SelectedItem is not ComboBoxItem item) return;
        // A null tag stores "follow Windows".
        _host.Settings.Language = (string?)item.Tag;
        _host.Save();
        // The window retranslates only when `Loc.Instance` raises `PropertyChanged`; this handler
        // itself changes no text.
        _host.LanguageChanged();
    }

    private void AutostartBox_Click(object sender, RoutedEventArgs e)
    {
        // The intended state is taken before trying, so a failure can put the box back to its
        // opposite.
        var want = AutostartBox.IsChecked == true;
        try
        {
            // D2: toggled, not asked. A failure to set it is a visible note, never a silent loss.
            Autostart.Set(want);
            Show(AutostartError, null);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            _host.Log("autostart: " + ex.Message);
            // Puts the box back to the state that actually holds.
            AutostartBox.IsChecked = !want;
            Show(AutostartError, Ui.Text("AutostartFailed"));
        }
    }

    private void DigitsBox_Click(object sender, RoutedEventArgs e)
    {
        // The next dictation uses it.
        _host.Settings.ArabicNumerals = DigitsBox.IsChecked == true;
        _host.Save();
        _host.Log($"数字写成阿拉伯数字: {_host.Settings.ArabicNumerals}");
    }

    private void OpenData_Click(object sender, RoutedEventArgs e) => OpenFolder(_host.Paths.DataDir);

    // ---------------------------------------------------------------- Hotkeys

    private static string DescKey(DictationMode mode) =>
        mode == DictationMode.Verbatim ? "ModeVerbatimDesc" : mode == DictationMode.Clean ? "ModeCleanDesc" : "ModeRawDesc";

    /// <summary>
    /// The three binding rows, built once in code: each row holds named labels this window rewrites
    /// when the language changes, so generating them avoids a second near-identical block of xaml per
    /// row, and the row actions stay attached where the row is built.
    /// </summary>
    private void BuildHotkeyRows()
    {
        HotkeyRows.Children.Clear();
        foreach (var mode in Modes)
        {
            // A divider goes before every row but the first, so dividers appear only between rows.
            if (HotkeyRows.Children.Count > 0)
            {
                var divider = new Border { Height = 1 };
                divider.SetResourceReference(Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
                HotkeyRows.Children.Add(divider);
            }
            // Column 0 takes the remaining width for the texts, column 1 holds the key cap and
            // column 2 the button; row 1 carries the error line across all three columns.
            var grid = new Grid { Margin = new Thickness(20, 14, 20, 14) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Only the styles are set here; the texts are filled in later by `ShowHotkey` and
            // `RefreshTexts`.
            var name = new TextBlock { Style = (Style)FindResource("CardTitle") };
            var desc = new TextBlock { Style = (Style)FindResource("CardDesc") };
            var redo = new TextBlock
            {
                Style = (Style)FindResource("CardDesc"),
                Margin = new Thickness(0, 2, 0, 0),
            };
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(name);
            text.Children.Add(desc);
            text.Children.Add(redo);
            grid.Children.Add(text);
            var key = new TextBlock
            {
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            key.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
            var cap = new Border
            {
                Child = key,
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(1, 1, 1, 2), // bottom edge 2px, like a key cap resting
                Padding = new Thickness(10, 3, 10, 3),
                MinWidth = 52,
                Margin = new Thickness(16, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            cap.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
            cap.SetResourceReference(Border.BackgroundProperty, "ControlFillColorDefaultBrush");
            Grid.SetColumn(cap, 1);
            grid.Children.Add(cap);
            var change = new Button { MinWidth = 88, VerticalAlignment = VerticalAlignment.Center };
            // Each loop pass has its own `mode` variable, so each button starts a capture for its
            // own row.
            change.Click += (_, _) => BeginCapture(mode);
            Grid.SetColumn(change, 2);
            grid.Children.Add(change);
            var problem = new TextBlock
            {
                Style = (Style)FindResource("ErrorText"),
                Visibility = Visibility.Collapsed,
            };
            // Assertive, so a screen reader announces a refused key as soon as it appears.
            AutomationProperties.SetLiveSetting(problem, AutomationLiveSetting.Assertive);
            Grid.SetRow(problem, 1);
            Grid.SetColumnSpan(problem, 3);
            grid.Children.Add(problem);
            HotkeyRows.Children.Add(grid);
            // The controls are kept so that later relabelling and capture can change them without
            // searching the tree.
            _hotkeyRows[mode] = new HotkeyRow(name, desc, redo, cap, key, change, problem);
        }
        // Shows which bindings the host could not register before the window opened.
        foreach (var mode in Modes) ShowHotkey(mode, _host.HotkeyFailures.ContainsKey(mode)
            ? Ui.Text("KeyTaken", Binding(mode)) : null);
    }

    /// <summary>
    /// Read from settings on every call, so it reflects the latest saved map after `ApplyHotkeys`.
    /// </summary>
    private HotkeyBinding Binding(DictationMode mode) => _host.Settings.Hotkeys[mode].ToBinding();

    private void ShowHotkey(DictationMode mode, string? error)
    {
        var row = _hotkeyRows[mode];
        // Each redraw puts back the stored binding, which also replaces the "press a new key"
        // prompt.
        row.Key.Text = Binding(mode).ToString();
        // Three wordings: none when there is no redo key, a Raw-specific line, or a line naming
        // the mode.
        row.Redo.Text = Binding(mode).Redo is { } redoKey
            ? mode == DictationMode.Raw ? Ui.Text("RedoLineRaw", redoKey) : Ui.Text("RedoLine", redoKey, Ui.ModeName(mode))
            : Ui.Text("RedoNone");
        // Resets the accent border that `BeginCapture` set.
        row.Cap.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
        AutomationProperties.SetHelpText(row.Change, Binding(mode).ToString());
        Show(row.Error, error);
    }

    private void BeginCapture(DictationMode mode)
    {
        // Ends any other row's capture first, so each suspend is matched by exactly one resume.
        CancelCapture();
        _capturing = mode;
        // The global hotkeys are suspended while capturing, so the key being captured can't also
        // fire a dictation; they come back when the capture ends.
        _host.SuspendHotkeys();
        var row = _hotkeyRows[mode];
        row.Key.Text = Ui.Text("PressNewKey");
        row.Cap.SetResourceReference(Border.BorderBrushProperty, "AccentFillColorDefaultBrush");
        Show(row.Error, null);
        HotkeyStatus.Text = Ui.Text("CaptureHint");
    }

    private void CancelCapture()
    {
        // Returns at once when no capture is open, so the page switch, deactivation, close and
        // restore paths can all call it unconditionally.
        if (_capturing is not { } mode) return;
        _capturing = null;
        _host.ResumeHotkeys();
        ShowHotkey(mode, null);
        HotkeyStatus.Text = "";
    }

    private void CaptureKey(object sender, KeyEventArgs e)
    {
        if (_capturing is not { } mode) return;
        // Every key is swallowed during a capture, including Tab, Space and Enter, so focus does
        // not move and the focused button does not fire.
        e.Handled = true;
        // Takes the real key from its wrapper: with Alt held, F arrives as `Key.System` with
        // `SystemKey` set to F; IME and dead-key presses carry theirs in the matching properties.
        var key = e.Key == Key.System ? e.SystemKey : e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key == Key.DeadCharProcessed ? e.DeadCharProcessedKey : e.Key;
        // The modifiers are read from the keyboard state at the time of the press, not from the
        // key itself.
        var modifiers = Modifiers(Keyboard.Modifiers);
        // A modifier alone never completes a binding; the capture keeps waiting for a main key.
        if (key is Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
        {
            // Holding modifiers waits for the main key; a modifier-only note keeps the wait visible.
            var partial = new HotkeyBinding(modifiers, 0x87).ToString();
            _hotkeyRows[mode].Key.Text = partial[..partial.LastIndexOf('+')] + "+…";
        }
        else if (key == Key.Escape && modifiers == HotkeyModifiers.None) CancelCapture();
        else FinishCapture(mode, new HotkeyBinding(modifiers, (uint)KeyInterop.VirtualKeyFromKey(key)));
    }

    private static HotkeyModifiers Modifiers(ModifierKeys keys)
    {
        // Each WPF modifier flag maps to its own `HotkeyModifiers` flag; any other flags are
        // dropped.
        var result = HotkeyModifiers.None;
        if (keys.HasFlag(ModifierKeys.Control)) result |= HotkeyModifiers.Control;
        if (keys.HasFlag(ModifierKeys.Shift)) result |= HotkeyModifiers.Shift;
        if (keys.HasFlag(ModifierKeys.Alt)) result |= HotkeyModifiers.Alt;
        if (keys.HasFlag(ModifierKeys.Windows)) result |= HotkeyModifiers.Win;
        return result;
    }

    private void FinishCapture(DictationMode mode, HotkeyBinding key)
    {
        // The capture state ends here, but the hotkeys resume only later: directly on the
        // early-return path, or through the host in `ApplyHotkeys`.
        _capturing = null;
        HotkeyStatus.Text = "";
        // Checks that do not depend on other modes come first. Only a key that passes them is
        // compared with the other modes.
        string? problem = key.Check() switch
        {
            HotkeyProblem.NeedsModifier => Ui.Text("KeyNeedsModifier"),
            HotkeyProblem.Refused => Ui.Text("KeyNotAllowed"),
            _ => null,
        };
        // Distinct bindings, so a redo can never fire a mode's own hotkey.
        if (problem == null)
        {
            // The new key equals another mode's own key. This loop assigns rather than using
            // `??=`, so with several matches the last mode in `Modes` is named.
            foreach (var other in Modes.Where(m => m != mode && Binding(m) == key)) problem = Ui.Text("KeyInUseByMode", key, Ui.ModeName(other));
            // The new key is another mode's redo key; the first such match is kept only if nothing
            // was found before.
            foreach (var owner in Modes.Where(m => m != mode && Binding(m).Redo == key)) problem ??= Ui.Text("KeyIsRedoOf", key, Ui.ModeName(owner));
            // The new key's own redo would equal another mode's key. For example, if Clean is
            // bound to the key that the new Verbatim key's redo produces, that redo would fire
            // Clean.
            foreach (var owner in Modes.Where(m => m != mode && key.Redo is { } redo && Binding(m) == redo)) problem ??= Ui.Text("KeyRedoClash", key, Ui.ModeName(owner));
        }

        // A refused key, or a key equal to the current binding, only resumes the hotkeys and
        // redraws the row; nothing is registered or saved.
        if (problem != null || Binding(mode) == key)
        {
            _host.ResumeHotkeys();
            ShowHotkey(mode, problem);
            return;
        }
        // A copy of the saved map with just this mode replaced is registered, and only this mode
        // is marked as the user's request.
        ApplyHotkeys(new Dictionary<DictationMode, HotkeySetting>(_host.Settings.Hotkeys) { [mode] = HotkeySetting.From(key) }, [mode]);
        // Asked for, registered, no field of its own: the quiet line is the confirmation.
        if (_hotkeyRows[mode].Error.Visibility != Visibility.Visible)
        {
            HotkeyStatus.Text = Ui.Text("KeyChanged", Ui.ModeName(mode), key);
        }
    }

    /// <summary>
    /// Hands a hotkey map to the host for registration and shows the result in the fields.
    /// <paramref name="changed"/> marks which rows the user was in the middle of asking for.
    /// </summary>
    private void ApplyHotkeys(Dictionary<DictationMode, HotkeySetting> next, IReadOnlyCollection<DictationMode> changed)
    {
        // The host reports overall success and the modes that could not be registered.
        var (ok, failed) = _host.TryHotkeys(next, changed);
        // Every row is redrawn, so a failure on any mode shows on that mode's row, naming the
        // binding that was attempted.
        foreach (var mode in Modes) ShowHotkey(mode, failed.ContainsKey(mode) ? Ui.Text("KeyTaken", next[mode].ToBinding()) : null);
        if (ok) return;
        // On failure the status line is cleared, so no "changed" text remains next to an error.
        HotkeyStatus.Text = "";
    }

    /// <summary>Puts all three hotkeys back to the defaults.</summary>
    private void RestoreHotkeys_Click(object sender, RoutedEventArgs e)
    {
        CancelCapture(); // any capture in progress ends first
        // The default bindings are turned into the same setting type the host registers.
        var next = HotkeyBinding.Defaults.ToDictionary(kv => kv.Key, kv => HotkeySetting.From(kv.Value));
        // Only modes whose current binding differs from its default count as changed, so each
        // changed row is marked as asked for.
        var changed = Modes.Where(m => Binding(m) != next[m].ToBinding()).ToList();
        if (changed.Count == 0) return; // already at the defaults
        ApplyHotkeys(next, changed);
        // A successful restore clears the status line; it writes no confirmation.
        HotkeyStatus.Text = "";
    }

    // ---------------------------------------------------------------- Microphone

    private void LoadDevices()
    {
        // Rebuilding and reselecting `MicBox` would otherwise save a microphone choice; the
        // `finally` clears the flag even if listing throws.
        _loading = true;
        try
        {
            IReadOnlyList<AudioInputDevice> devices;
            // A COM failure while listing is logged, and the list is treated as empty.
            try { devices = WasapiRecorder.ListDevices(); }
            catch (COMException ex) { _host.Log("list microphones: " + ex.Message); devices = []; }
            MicBox.Items.Clear();
            var defaultName = WasapiRecorder.DefaultDeviceName();
            // The first entry has no tag, so choosing it stores a null microphone id.
            MicBox.Items.Add(new ComboBoxItem { Content = defaultName == null ? Ui.Text("FollowWindows") : Ui.Text("MicDefault", defaultName) });
            foreach (var device in devices) MicBox.Items.Add(new ComboBoxItem { Content = device.Name, Tag = device.Id });
            var selected = devices.ToList().FindIndex(d => d.Id == _host.Settings.MicrophoneId);
            // `FindIndex` is offset by one for the default entry. A saved id that matches the
            // second device gives index 2, and a null or missing id gives -1, which selects the
            // default entry (0).
            MicBox.SelectedIndex = selected + 1;
            // With no devices the box and the test are disabled and a note explains why.
            var any = devices.Count > 0;
            MicBox.IsEnabled = any;
            MicTestButton.IsEnabled = any;
            Show(MicError, any ? null : Ui.Text("MicNone"));
        }
        finally { _loading = false; }
    }

    private void MicBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || MicBox.SelectedItem is not ComboBoxItem item) return;
        // The tag is the device id, or null for the default entry.
        _host.Settings.MicrophoneId = (string?)item.Tag;
        _host.Save();
        // A running test restarts, so it listens to the newly chosen device.
        if (_meter != null) { StopMeter(); StartMeter(); }
    }

    private void MicTest_Click(object sender, RoutedEventArgs e)
    {
        // The same button starts and stops the meter.
        if (_meter == null) StartMeter(); else { StopMeter(); }
    }

    private void StartMeter()
    {
        try { _meter = MicrophoneLevelMeter.Start(_host.Settings.MicrophoneId); }
        catch (RecorderException ex)
        {
            // The recorder failure is mapped to the matching dictation error, so the note uses the
            // same title and body text as a failed dictation.
            var issue = Ui.For(new DictationError(
                ex.Failure == RecorderFailure.NotFound ? ErrorKind.MicrophoneNamed
                : ex.Failure == RecorderFailure.NoAccess ? ErrorKind.NoMicrophoneAccess
                : ErrorKind.NoMicrophone, null, null, ex.Message));
            MicTestNote.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
            Show(MicTestNote, (issue.Title + "  " + issue.Body).Trim());
            // On failure `_meter` stays null, so the button still offers to start and the timer
            // never runs.
            return;
        }
        // The audio callback keeps the loudest peak since the last tick.
        _meter.Level += v =>
        {
            float current;
            do { current = Volatile.Read(ref _peak); } while (v > current && Interlocked.CompareExchange(ref _peak, v, current) != current);
        };
        // Each start begins from an empty bar, nothing heard, and a fresh clock for the
        // five-second quiet note.
        _bar = 0;
        _heard = false;
        _meterStarted = DateTime.UtcNow;
        MicTestNote.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        Show(MicTestNote, null);
        MicTestButton.Content = Ui.Text("MicTestStop");
        // The timer starts only after the callback is attached and the state is reset.
        _meterTimer.Start();
    }

    private void StopMeter()
    {
        // Stopping the timer first means no tick reads a disposed meter; calling this twice is
        // harmless because of the null check.
        _meterTimer.Stop();
        _meter?.Dispose();
        _meter = null;
        MicLevel.Value = 0;
        MicTestButton.Content = Ui.Text("MicTestStart");
    }

    private void MeterTick(object? sender, EventArgs e)
    {
        // `Exchange` takes the peak and zeroes it in one step, so a level arriving meanwhile is
        // kept for the next tick.
        var bar = MicrophoneLevelMeter.ToBar(Interlocked.Exchange(ref _peak, 0));
        // With ticks 50 ms apart, a bar at 1.0 with no new sound takes 20 ticks, about one second,
        // to fall to zero.
        _bar = Math.Max(bar, _bar - 0.05); // the bar falls back down between clips
        MicLevel.Value = _bar;
        // A tick over 0.4 counts as heard and removes any quiet note. Otherwise, after five
        // seconds without such a tick, the quiet note shows and stays until a loud tick arrives.
        if (bar > 0.4) { _heard = true; Show(MicTestNote, null); }
        else if (!_heard && DateTime.UtcNow - _meterStarted > TimeSpan.FromSeconds(5))
        {
            Show(MicTestNote, Ui.Text("MicQuiet"));
        }
    }

    // ---------------------------------------------------------------- Vocabulary

    private void RefreshVocabulary(string? focusNear = null)
    {
        // All chips are rebuilt from the settings list on every call. A null `focusNear` leaves
        // focus alone; any other value focuses the first chip with exactly that word, or the input
        // box when no chip matches.
        var words = _host.Settings.Vocabulary;
        VocabCount.Text = words.Count == 0 ? Ui.Text("VocabEmpty") : Ui.Text("VocabCount", words.Count);
        // The presets button is disabled once every preset is already in the list, compared
        // case-insensitively.
        VocabPresetsButton.IsEnabled = MissingPresets().Count > 0;
        VocabChips.Children.Clear();
        Button? focusTarget = null;
        for (var i = 0; i < words.Count; i++)
        {
            var word = words[i];
            var text = new TextBlock { Text = word, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
            var remove = new Button
            {
                Content = new TextBlock { Text = "\uE711", FontFamily = (FontFamily)FindResource("IconFont"), FontSize = 10 },
                Padding = new Thickness(7),
                MinWidth = 24,
                MinHeight = 24,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                ToolTip = Ui.Text("VocabRemove", word),
            };
            AutomationProperties.SetName(remove, Ui.Text("VocabRemove", word));
            // Each chip's button removes its own word, because the closure captures that pass's
            // `word`.
            remove.Click += (_, _) => RemoveWord(word);
            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            stack.Children.Add(text);
            stack.Children.Add(remove);
            var chip = new Border
            {
                Child = stack,
                CornerRadius = new CornerRadius(14),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 1, 2, 1),
                Margin = new Thickness(0, 0, 8, 8),
            };
            chip.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
            chip.SetResourceReference(Border.BackgroundProperty, "ControlFillColorDefaultBrush");
            VocabChips.Children.Add(chip);
            // Only the first ordinal match is focused, even if the list holds more than one.
            if (focusNear != null && string.Equals(word, focusNear, StringComparison.Ordinal) && focusTarget == null) focusTarget = remove;
        }
        if (focusNear != null)
        {
            if (focusTarget != null) focusTarget.Focus(); else VocabInput.Focus();
        }
    }

    private void VocabInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Editing re-enables Add only for text that is not whitespace, and clears any earlier
        // complaint.
        VocabAddButton.IsEnabled = !string.IsNullOrWhiteSpace(VocabInput.Text);
        Show(VocabError, null);
    }

    private void VocabInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter files the words rather than activating a focused chip button.
            e.Handled = true;
            // Marking the key handled also keeps it from reaching any other handler.
            AddWords();
        }
    }

    private void VocabAdd_Click(object sender, RoutedEventArgs e) => AddWords();

    private void AddWords()
    {
        var words = new List<string>(_host.Settings.Vocabulary);
        var rejected = new List<string>();
        string? problem = null;
        // Splits on any listed separator, then trims and drops empty pieces. For example, "Foo,
        // bar；foo" gives "Foo", "bar", "foo"; the last one is a duplicate of the first.
        foreach (var typed in VocabInput.Text.Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!Vocabulary.IsAcceptableEntry(typed))
            {
                rejected.Add(typed);
                problem ??= Ui.Text("VocabNotLatin", typed);
                continue;
            }
            // Duplicates are checked against the growing list, case-insensitively, so a repeat
            // within the same input is caught too.
            if (words.Contains(typed, StringComparer.OrdinalIgnoreCase))
            {
                problem ??= Ui.Text("VocabDuplicate", typed);
                continue;
            }
            words.Add(typed);
        }
        // Only additions happen here, so a changed count means there is something to save.
        if (words.Count != _host.Settings.Vocabulary.Count)
        {
            _host.Settings.Vocabulary = words;
            _host.Save();
            RefreshVocabulary();
        }
        // Keep only what wasn't accepted, so it stays there for a correction.
        VocabInput.Text = string.Join(", ", rejected);
        VocabInput.CaretIndex = VocabInput.Text.Length;
        // Only the first problem is shown, even when several entries failed.
        Show(VocabError, problem);
        VocabInput.Focus();
    }

    /// <summary>
    /// Presets already in the list in any letter case count as present.
    /// </summary>
    private List<string> MissingPresets() => [.. VocabularyPresets.All.Where(p => !_host.Settings.Vocabulary.Contains(p, StringComparer.OrdinalIgnoreCase))];

    private void VocabPresets_Click(object sender, RoutedEventArgs e)
    {
        var missing = MissingPresets();
        if (missing.Count == 0) return;
        // Missing presets are appended in preset order after the user's words.
        _host.Settings.Vocabulary = [.. _host.Settings.Vocabulary, .. missing];
        _host.Save();
        RefreshVocabulary();
        Show(VocabError, null);
    }

    private void RemoveWord(string word)
    {
        // `IndexOf` uses the default, case-sensitive comparison; the position is used to choose
        // the chip to focus next.
        var index = _host.Settings.Vocabulary.IndexOf(word);
        // Removes every entry equal to the word.
        _host.Settings.Vocabulary = [.. _host.Settings.Vocabulary.Where(w => w != word)];
        _host.Save();
        // The word that moves into the removed one's position gets focus. With [A, B, C], removing
        // B focuses C; removing C leaves index 2 out of range, so the next word is null.
        var next = index >= 0 && index < _host.Settings.Vocabulary.Count ? _host.Settings.Vocabulary[index] : null;
        // When there is no next word, a non-null value still asks `RefreshVocabulary` to move
        // focus. Unless some chip holds exactly that text, no chip matches and focus goes to the
        // input box.
        RefreshVocabulary(next ?? "\uFFFF");
    }

    // ---------------------------------------------------------------- Models

    private static string ModelName(ModelSpec spec) =>
        Ui.HasText("Model_" + spec.Key) ? Ui.Text("Model_" + spec.Key) : spec.Key;

    /// <summary>A file size for display.</summary>
    private static string Size(long bytes) => Ui.Size(bytes);

    /// <summary>
    /// The model list, one row per manifest entry: name, a size line, a coloured status chip and a
    /// 3px bar that is hidden while idle. Generated in code rather than one near-identical xaml block per
    /// model, for the same reason the hotkey cards are.
    /// </summary>
    private void BuildModelRows()
    {
        // Names are left empty here; callers fill them with `ModelName` afterwards.
        ModelRows.Children.Clear();
        foreach (var spec in _host.Models.Specs)
        {
            var grid = new Grid { Margin = new Thickness(0, 6, 0, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var name = new TextBlock { Style = (Style)FindResource("CardTitle") };
            var info = new TextBlock { Style = (Style)FindResource("CardDesc"), Text = spec.File + " · " + Size(spec.Size) };
            var names = new StackPanel();
            names.Children.Add(name);
            names.Children.Add(info);
            grid.Children.Add(names);
            var glyph = new TextBlock
            {
                FontFamily = (FontFamily)FindResource("IconFont"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            };
            var state = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            state.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            stack.Children.Add(glyph);
            stack.Children.Add(state);
            var chip = new Border
            {
                Child = stack,
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(16, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            chip.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
            // Off, so screen readers do not announce each status change on this chip.
            AutomationProperties.SetLiveSetting(state, AutomationLiveSetting.Off); // changes come from a button press
            Grid.SetColumn(chip, 1);
            grid.Children.Add(chip);
            // A 0 to 1 scale, so progress is set as a fraction. The bar stays collapsed until a
            // check or download shows it.
            var bar = new ProgressBar { Height = 3, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
            Grid.SetRow(bar, 1);
            Grid.SetColumnSpan(bar, 2);
            grid.Children.Add(bar);
            ModelRows.Children.Add(grid);
            // Any earlier entry for the same key is replaced, so the dictionary points at the new
            // controls.
            _modelRows[spec.Key] = new ModelRow(name, glyph, state, bar);
        }
    }

    private void RefreshModelStatuses()
    {
        // Status comes from the host for each spec in the current list.
        foreach (var spec in _host.Models.Specs) SetModelState(spec, _host.Models.StatusOf(spec));
    }

    private void SetModelState(ModelSpec spec, ModelFileStatus status)
    {
        // The host's definite statuses come first. A recorded re-verify failure affects the chip
        // only when the host reports none of those three.
        var (glyph, color, text) = status switch
        {
            ModelFileStatus.Verified => ("\uE73E", "SystemFillColorSuccessBrush", Ui.Text("StatusVerified")),
            ModelFileStatus.Missing => ("\uE711", "SystemFillColorCriticalBrush", Ui.Text("StatusMissing")),
            ModelFileStatus.Corrupt => ("\uE7BA", "SystemFillColorCriticalBrush", Ui.Text("StatusWrongSize")),
            _ when _mismatched.Contains(spec.Key) => ("\uE7BA", "SystemFillColorCriticalBrush", Ui.Text("StatusMismatch")),
            _ => ("\uE9CE", "SystemFillColorCautionBrush", Ui.Text("StatusUnverified")),
        };
        SetModelChip(spec, glyph, color, text);
        // Any status chip hides the progress bar, ending the check or download display.
        _modelRows[spec.Key].Progress.Visibility = Visibility.Collapsed;
    }

    private void SetModelChip(ModelSpec spec, string glyph, string brush, string text)
    {
        var row = _modelRows[spec.Key];
        row.Glyph.Text = glyph;
        row.Glyph.SetResourceReference(TextBlock.ForegroundProperty, brush);
        row.State.Text = text;
    }

    private async void Reverify_Click(object sender, RoutedEventArgs e)
    {
        // Each run has its own token source. It is disposed when the method ends, after `finally`
        // has cleared `_verify`.
        using var cts = new CancellationTokenSource();
        _verify = cts;
        // Disabling the button keeps a second run from starting while this one holds `_verify`.
        ReverifyButton.IsEnabled = false;
        CancelVerifyButton.Visibility = Visibility.Visible;
        Show(VerifyResult, null);

        var specs = _host.Models.Specs.ToList();
        // Every card first shows as waiting, then files are checked one at a time in list order.
        foreach (var spec in specs) SetModelChip(spec, "\uE823", "TextFillColorSecondaryBrush", Ui.Text("StatusWaiting"));

        var bad = 0;
        try
        {
            foreach (var spec in specs)
            {
                var row = _modelRows[spec.Key];
                // Starts at -1, so the first report always draws.
                var shown = -1;
                SetModelChip(spec, "\uE895", "AccentTextFillColorPrimaryBrush", Ui.Text("StatusChecking", 0));
                row.Progress.Value = 0;
                row.Progress.Visibility = Visibility.Visible;
                // A `Progress` created here posts its reports back to the UI thread, so the
                // callback can touch the row.
                var progress = new Progress<long>(done =>
                {
                    // For example, 50 of 200 bytes gives 25; a size of 0 counts as 100 instead of
                    // dividing by zero.
                    var percent = spec.Size > 0 ? (int)(done * 100 / spec.Size) : 100;
                    // Skips a percentage already shown, and any report that arrives after this run
                    // is no longer the current one.
                    if (percent == shown || _verify != cts) return;
                    shown = percent;
                    row.State.Text = Ui.Text("StatusChecking", percent);
                    // The fraction uses a divisor of at least 1, so a size of 0 does not divide by
                    // zero.
                    row.Progress.Value = (double)done / Math.Max(1, spec.Size);
                });
                bool ok;
                // The check runs on the thread pool. An I/O or access error counts as a failed
                // file; a cancellation is not caught here and leaves the whole loop.
                try { ok = await Task.Run(() => _host.Models.VerifyAsync(spec, progress, cts.Token), cts.Token); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _host.Log("re-verify " + spec.File + ": " + ex.Message); ok = false; }
                _host.Log("re-verify " + spec.File + ": " + (ok ? "ok" : "NOT OK"));
                // A failure marks the file as mismatched until a later check of that file passes.
                if (ok) _mismatched.Remove(spec.Key); else { bad++; _mismatched.Add(spec.Key); }
                SetModelState(spec, _host.Models.StatusOf(spec));
            }
            Show(VerifyResult, bad == 0 ? Ui.Text("ReverifyDone") : Ui.Text("ReverifyFailed", bad));
        }
        catch (OperationCanceledException)
        {
            // The cards are repainted only if the window is still loaded, because closing the
            // window also cancels the run.
            if (IsLoaded) { RefreshModelStatuses(); Show(VerifyResult, Ui.Text("ReverifyCancelled")); }
        }
        finally
        {
            // Clearing `_verify` lets download events and page visits repaint the cards again.
            _verify = null;
            ReverifyButton.IsEnabled = true;
            CancelVerifyButton.Visibility = Visibility.Collapsed;
        }
    }

    private void CancelVerify_Click(object sender, RoutedEventArgs e) => _verify?.Cancel();
    private void OpenModels_Click(object sender, RoutedEventArgs e) => OpenFolder(_host.Models.ModelDir);

    // ---------------------------------------------------------------- Cleanup model

    /// <summary>
    /// Reads the hardware in the background and then marks the cleanup model it recommends. Until that
    /// returns, no card is marked, so nothing claims a recommendation it doesn't have.
    /// </summary>
    private async Task AssessAsync()
    {
        // The hardware is probed on the thread pool; after the await this continues on the UI
        // thread, so it can rebuild the cards.
        try { _hardware = await Task.Run(HardwareProbe.Assess); }
        catch (Exception ex) { _host.Log("hardware probe failed: " + ex.Message); return; }
        BuildCleanupChoices();
    }

    private void BuildCleanupChoices()
    {
        // The flag is saved and restored, as in `FillScript`, because this runs both at startup
        // and later.
        var loading = _loading;
        _loading = true;
        CleanupChoices.Children.Clear();
        var recommended = _hardware?.CleanupKey ?? "";
        foreach (var key in CleanupModels.All)
        {
            // Each key in `CleanupModels.All` must have a spec in `AllSpecs`; otherwise `First`
            // throws.
            var spec = _host.Models.AllSpecs.First(s => s.Key == key);
            var name = new TextBlock { Text = Ui.Text("Cleanup_" + key), TextWrapping = TextWrapping.Wrap };
            var heading = new WrapPanel();
            heading.Children.Add(name);
            if (key == recommended)
            {
                var mark = new TextBlock { Text = Ui.Text("CleanupRecommended"), Margin = new Thickness(8, 0, 0, 0), FontWeight = FontWeights.SemiBold };
                mark.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
                heading.Children.Add(mark);
            }
            var detail = new TextBlock
            {
                Text = Ui.Text("CleanupDetail_" + key, Size(spec.Size)),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Margin = new Thickness(0, 2, 0, 0),
            };
            detail.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            var content = new StackPanel();
            content.Children.Add(heading);
            content.Children.Add(detail);
            // The shared group name makes the choices exclusive. The checked state is set before
            // the handler is attached, so building the cards does not trigger a switch.
            var option = new RadioButton { GroupName = "Cleanup", Content = content, Tag = key, Margin = new Thickness(0, 5, 0, 5), IsChecked = key == _host.Models.CleanupKey };
            // The recommendation is read out with the name, because the visual mark is a separate
            // text.
            AutomationProperties.SetName(option, key == recommended ? name.Text + " " + Ui.Text("CleanupRecommended") : name.Text);
            AutomationProperties.SetHelpText(option, detail.Text);
            option.Checked += Cleanup_Checked;
            CleanupChoices.Children.Add(option);
        }
        CleanupDesc.Text = Ui.Text("CleanupDesc");
        RefreshUnused();
        _loading = loading;
    }

    /// <summary>Switches the default cleanup model. The previous one stays on disk (never deleted in
    /// the same step).</summary>
    private async void Cleanup_Checked(object sender, RoutedEventArgs e)
    {
        // Ignores startup fills, stray senders and a click on the model already in use.
        if (_loading || sender is not RadioButton { Tag: string key } || key == _host.Models.CleanupKey) return;
        _confirmDelete = null; // a pending deletion question mustn't carry across an intervening choice
        // Only I/O and access errors are caught and logged; the window then refreshes either way.
        try { await _host.CleanupModelChangedAsync(key); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _host.Log("cleanup model switch: " + ex.Message);
        }
        if (!IsLoaded) return; // closed while the new model loaded: don't touch its disposed controls
        // A run in progress was checking files of the old choice, so it is stopped.
        _verify?.Cancel(); // any (re-)verify ran against the old file, on disk or in a card
        // The model list may differ under the new choice, so the rows are rebuilt and then named.
        BuildModelRows();
        foreach (var spec in _host.Models.Specs) _modelRows[spec.Key].Name.Text = ModelName(spec);
        // Repaints statuses and any download in progress on the new rows.
        DownloadChanged();
        RefreshUnused();
    }

    /// <summary>Offers a two-step deletion for every cleanup model that isn't the one in use.</summary>
    private void RefreshUnused()
    {
        // Rebuilt in full each time; only the model named in `_confirmDelete` shows the question,
        // so at most one question is open at a time.
        UnusedModels.Children.Clear();
        foreach (var spec in _host.Models.UnusedCleanup())
        {
            // The size shown is what the file uses on disk, not the spec's stated size.
            var used = _host.Models.UsedBytes(spec);
            var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var confirming = _confirmDelete == spec.Key;
            var label = new TextBlock
            {
                Text = confirming ? Ui.Text("UnusedConfirm", Ui.Text("Cleanup_" + spec.Key))
                    : Ui.Text("UnusedModel", Ui.Text("Cleanup_" + spec.Key), spec.File, Size(used)),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
            // Polite, so a screen reader announces the question text when a row turns into it.
            AutomationProperties.SetLiveSetting(label, AutomationLiveSetting.Polite);
            grid.Children.Add(label);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            if (confirming)
            {
                // The size appears on the confirming button itself, so it is clear what will be
                // deleted.
                var yes = new Button { Content = Ui.Text("DeleteSize", Size(used)), MinWidth = 88, Margin = new Thickness(0, 0, 8, 0) };
                yes.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle");
                yes.Click += (_, _) => DeleteUnused(spec);
                var no = new Button { Content = Ui.Text("Keep"), MinWidth = 72 };
                // "Keep" closes the question and rebuilds the list in its plain form.
                no.Click += (_, _) => { _confirmDelete = null; RefreshUnused(); };
                buttons.Children.Add(yes);
                buttons.Children.Add(no);
                // Focus goes to the safe answer, so a stray key press keeps the file.
                Dispatcher.BeginInvoke(() => no.Focus(), System.Windows.Threading.DispatcherPriority.Input);
            }
            else
            {
                var delete = new Button { Content = Ui.Text("Delete"), MinWidth = 72 };
                AutomationProperties.SetName(delete, Ui.Text("Delete") + " " + spec.File);
                // Asking only records the key and redraws; nothing is deleted until "yes".
                delete.Click += (_, _) => { _confirmDelete = spec.Key; RefreshUnused(); };
                buttons.Children.Add(delete);
            }
            Grid.SetColumn(buttons, 1);
            grid.Children.Add(buttons);
            UnusedModels.Children.Add(grid);
        }
        UnusedModels.Visibility = UnusedModels.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Deletes a switched-away cleanup model after the user said yes, and puts focus
    /// somewhere a keyboard can follow (the list has just shrunk under it).</summary>
    private void DeleteUnused(ModelSpec spec)
    {
        _confirmDelete = null; // even on failure: the question is over either way
        try
        {
            // An I/O, access or invalid-operation error is logged; the list is redrawn either way.
            _host.Models.Delete(spec);
            _host.Log("deleted the unused cleanup model " + spec.File);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _host.Log("delete " + spec.File + ": " + ex.Message);
        }
        RefreshUnused();
        // Focus moves to the checked cleanup choice, if one exists.
        CleanupChoices.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Focus();
    }

    private void DownloadChanged()
    {
        // Cards being re-verified right now mustn't be repainted mid-check.
        if (_verify != null || !IsLoaded) return;
        // All cards are repainted first; then the file being downloaded, if it is not yet ready,
        // gets a progress chip.
        RefreshModelStatuses();
        var downloader = _host.Downloads;
        if (downloader.State == DownloadState.Downloading && downloader.Progress is { } done
            && _modelRows.TryGetValue(done.Spec.Key, out var row) && !_host.Models.IsReady(done.Spec))
        {
            // For example, 30 of 120 bytes gives 0.25, shown as 25. A size of 0 divides by 1
            // instead.
            var percent = (double)done.FileDone / Math.Max(1, done.Spec.Size);
            SetModelChip(done.Spec, "\uE896", "AccentTextFillColorPrimaryBrush", Ui.Text("StatusDownloading", (int)(percent * 100)));
            row.Progress.Value = percent;
            row.Progress.Visibility = Visibility.Visible;
        }
    }

    // ---------------------------------------------------------------- Model residency

    private void FillResidency()
    {
        (_host.Settings.Residency switch { ResidencyMode.GemmaCleanup => ResidencyCleanup, ResidencyMode.Both => ResidencyBoth, _ => ResidencyOnDemand }).IsChecked = true;
    }

    private void Residency_Checked(object sender, RoutedEventArgs e)
    {
        // Checking the remembered button at startup would otherwise save and restart.
        if (_loading) return;
        // Any sender other than the two named buttons means on-demand.
        _host.Settings.Residency = sender == ResidencyBoth ? ResidencyMode.Both : sender == ResidencyCleanup ? ResidencyMode.GemmaCleanup : ResidencyMode.OnDemand;
        _host.Save();
        // Started but not awaited; the handler returns before the change completes.
        _host.ResidencyChangedAsync();
    }

    // ---------------------------------------------------------------- Recordings

    private void FillRecordings()
    {
        var s = _host.Settings;
        // A stored 0 leaves the default amount in place, so switching keeping back on offers a
        // real amount.
        if (s.KeepTakes > 0) _keepCount = s.KeepTakes; // 0 = nothing kept, and 0 is never an amount
        (s.KeepTakes <= 0 ? KeepNone : s.KeepAudio ? KeepAll : KeepText).IsChecked = true;
        // The amount box and note follow whichever keep button was just checked.
        UpdateKeepControls();
    }

    /// <summary>Fills the amounts in the interface's own words, with the kept amount added if it isn't
    /// one of the choices; re-run when the language changes.</summary>
    private void FillKeepCounts()
    {
        // Saved and restored as in `FillScript`, because this runs at startup and after each
        // language change.
        var loading = _loading;
        _loading = true;
        KeepCountBox.Items.Clear();
        // The choices are merged with the kept amount, deduplicated and sorted. With 30 kept, the
        // list reads 5, 10, 20, 30, 50, 100, 200; with 20, nothing is added.
        foreach (var count in KeepCounts.Append(_keepCount).Distinct().Order())
        {
            KeepCountBox.Items.Add(new ComboBoxItem { Content = Ui.Text("KeepCountItem", count), Tag = count });
            // The matching item is selected while the flag is set, so this does not save.
            if (count == _keepCount) KeepCountBox.SelectedIndex = KeepCountBox.Items.Count - 1;
        }
        _loading = loading;
    }

    private void UpdateKeepControls()
    {
        var none = KeepNone.IsChecked == true;
        // With keeping off, the amount is shown but cannot be changed.
        KeepCountBox.IsEnabled = !none;
        KeepNoneNote.Visibility = none ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Keep_Checked(object sender, RoutedEventArgs e)
    {
        // Startup checks one of the buttons, and that must not save.
        if (_loading) return;
        var s = _host.Settings;
        if (sender == KeepNone)
        {
            s.KeepTakes = 0;
            s.KeepAudio = true; // records nothing, so "records what it keeps" has nothing to disagree with
        }
        else
        {
            // Turning keeping back on restores the last chosen amount.
            s.KeepTakes = _keepCount;
            // The text-only choice stores `KeepAudio` as false; only the keep-all button sets it
            // true.
            s.KeepAudio = sender == KeepAll;
        }
        _host.Save();
        UpdateKeepControls();
    }

    private void KeepCount_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading && KeepCountBox.SelectedItem is ComboBoxItem { Tag: int count })
        {
            _keepCount = count; // remembered even while off, so switching back on restores by itself
            // While keeping is off, the amount is only remembered; saving it would turn keeping
            // back on.
            if (KeepNone.IsChecked != true)
            {
                _host.Settings.KeepTakes = count;
                _host.Save();
            }
        }
    }

    private void OpenTakes_Click(object sender, RoutedEventArgs e) => OpenFolder(_host.Paths.TakesDir);

    // ---------------------------------------------------------------- Help / About

    private void OpenNotices_Click(object sender, RoutedEventArgs e) => OpenFolder(_host.Paths.LicensesDir);

    private void OpenVersions_Click(object sender, RoutedEventArgs e) => _host.OpenVersionHistory();

    /// <summary>
    /// The controls of one hotkey card, kept so that relabelling and capture can rewrite them in
    /// place.
    /// </summary>
    private sealed record HotkeyRow(TextBlock Name, TextBlock Desc, TextBlock Redo, Border Cap, TextBlock Key, Button Change, TextBlock Error);

    /// <summary>
    /// The controls of one model row that status and progress updates change.
    /// </summary>
    private sealed record ModelRow(TextBlock Name, TextBlock Glyph, TextBlock State, ProgressBar Progress);
}
