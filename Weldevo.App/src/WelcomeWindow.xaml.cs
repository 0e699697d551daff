/*
 * Runs the first-run wizard as one window whose nine pages are stacked in a grid. ShowPage makes
 * one page and its matching picture visible, then refreshes the step bar, the page's own texts,
 * the layout, the animation and the try-it hookup. The download service, the CUDA service, the
 * prep step, the language source and system theme events all report changes through handlers.
 * These redraw the download strip and, on pages that read it, the current page. Each choice is
 * saved as it is made; finishing sets WelcomeDone, saves and closes, and OnClosed removes every
 * subscription the constructor made.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Weldevo.Core.Config;
using Weldevo.Core.Llm;
using Weldevo.Core.Models;
using Weldevo.Core.Pipeline;
using Weldevo.Core.Text;
using Weldevo.Core.Update;
using Weldevo.Windows;
using Microsoft.Win32;

namespace Weldevo.App;

/// <summary>
/// The first-run wizard: nine pages in one <c>Grid</c> that switch by visibility, each with its
/// own picture. It sets the language, reports the hardware, picks a download source and starts
/// the model download, shows the keys and a live try-it page, and on finish saves the last
/// choices.
/// </summary>
public partial class WelcomeWindow : Window
{
    private readonly ISettingsHost _host;
    private readonly ModelDownloadService _downloads;
    private readonly FirstRunPrep _prep;
    private readonly DictationController _controller;
    private readonly FrameworkElement[] _pages;
    private readonly FrameworkElement[] _art;
    /// <summary>
    /// Stays null until AssessAsync finishes; ShowHardware shows placeholders while it is null.
    /// </summary>
    private HardwareAssessment? _hardware;
    /// <summary>
    /// The page storyboard now playing, kept so StartArt and OnClosed can stop it; the sky
    /// storyboard is handled on its own.
    /// </summary>
    private Storyboard? _running;
    /// <summary>
    /// Zero-based index into _pages and _art; the step counter shows it plus one.
    /// </summary>
    private int _page;

    /// <summary>
    /// The first entry has a null tag, which stores a null Language setting; RefreshTexts replaces
    /// its empty label with the localized follow-Windows text.
    /// </summary>
    private static readonly (string? Tag, string Label)[] Languages =
    [
        (null, ""),
        ("zh-Hans", "简体中文"),
        ("zh-Hant", "繁體中文"),
        ("ja", "日本語"),
        ("ko", "한국어"),
        ("en", "English"),
    ];

    /// <summary>
    /// There is no follow-system entry here: a null DemoLanguage setting is resolved by the
    /// DemoLanguage property to the current UI language.
    /// </summary>
    private static readonly (string Tag, string Label)[] DemoLanguages =
    [
        ("zh-Hans", "简体中文"),
        ("zh-Hant", "繁體中文"),
        ("ja", "日本語"),
        ("ko", "한국어"),
        ("en", "English"),
    ];

    internal WelcomeWindow(
        ISettingsHost host, ModelDownloadService downloads, DictationController controller,
        FirstRunPrep prep, int startPage = 0)
    {
        _host = host;
        _downloads = downloads;
        _prep = prep;
        _controller = controller;
        InitializeComponent();
        // Both arrays are indexed by page, so the nth page and the nth picture must keep the same
        // position; _artLoops follows the same order.
        _pages =
        [
            Page1, Page2, Page3, Page4, Page5, Page6, Page7, Page8, Page9,
        ];
        _art = [Art1, Art2, Art3, Art4, Art5, Art6, Art7, Art8, Art9];
        Icon = SettingsWindow.ProgramIcon();
        AppIcon.Source = SettingsWindow.ProgramImage(64);
        BigIcon.Source = SettingsWindow.ProgramImage(256);

        foreach (var (tag, label) in Languages)
        {
            LangBox.Items.Add(new ComboBoxItem
            {
                Content = label,
                Tag = tag,
            });
        }
        // FindIndex returns -1 when the saved tag is not in the table, and Math.Max turns that
        // into the follow-Windows entry. This runs while _loading is still true, so the selection
        // handler saves nothing.
        LangBox.SelectedIndex = Math.Max(0, Array.FindIndex(Languages, l => l.Tag == host.Settings.Language));

        foreach (var (tag, label) in DemoLanguages)
        {
            DemoLangBox.Items.Add(new ComboBoxItem
            {
                Content = label,
                Tag = tag,
            });
        }
        // An unknown demo tag falls back to the first entry; the handler is muted here as well.
        DemoLangBox.SelectedIndex = Math.Max(0, Array.FindIndex(DemoLanguages, l => l.Tag == DemoLanguage));

        BuildSourceList();
        // Checks the first key for the keys page; Key_Checked fires but does nothing, because the
        // page index is still 0.
        Key9.IsChecked = true;
        AutostartBox.IsChecked = Autostart.IsEnabled;
        AutoUpdateBox.IsChecked = _host.Settings.AutoCheckUpdates;
        // The auto-update box shows only when an update service exists and its stage is not None.
        AutoUpdateBox.Visibility = _host.Updates is { } uc && uc.Stage != UpdateStage.Idle
            ? Visibility.Visible : Visibility.Collapsed;
        InitTry();
        ApplyContrast();
        // Each of these subscriptions is removed again in OnClosed.
        _downloads.Changed += DownloadChanged;
        if (_host.Cuda is { } cuda)
        {
            cuda.Changed += ShowCuda;
        }
        _prep.Changed += PrepChanged;
        Loc.Instance.PropertyChanged += LanguageChanged;
        PreviewKeyDown += OnKey;
        Closed += OnClosed;
        // Window activation decides whether the try-it demo may hold the controller, so both
        // events check again.
        Activated += (_, _) => UpdateTry();
        Deactivated += (_, _) => UpdateTry();
        // The hardware probe always runs once the window is loaded; the source speed test runs
        // only while some model is still missing. Neither is awaited, and both catch their own
        // failures.
        Loaded += (_, _) =>
        {
            _ = AssessAsync();
            if (!_downloads.AllReady)
            {
                _ = MeasureAsync();
            }
        };
        SystemParameters.StaticPropertyChanged += SystemChanged;
        SystemEvents.UserPreferenceChanged += UserPreferenceChanged;
        // Selection handlers have been muted since field initialization; clearing the flag here
        // means the selections made above saved nothing.
        _loading = false;
        RefreshTexts();
        DownloadChanged();
        // startPage is clamped into 0..8, so a caller may reopen the wizard at any page; the first
        // page shown does not slide in.
        ShowPage(Math.Clamp(startPage, 0, _pages.Length - 1), animate: false);
    }

    /// <summary>
    /// The stored demo language, or else the tag of the current UI language.
    /// </summary>
    private string DemoLanguage
        => _host.Settings.DemoLanguage ?? Ui.LanguageTag(Ui.Current);

    /// <summary>
    /// The display text of the hotkey bound to a mode, as used on the caps, the buttons and in the
    /// texts.
    /// </summary>
    private string KeyName(DictationMode mode) =>
        _host.Settings.Hotkeys[mode].ToBinding().ToString();

    private void ShowPage(int index, bool animate = true)
    {
        // Kept to choose the slide direction below.
        var previous = _page;
        _page = index;
        for (var i = 0; i < _pages.Length; i++)
        {
            _pages[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
            _art[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
        }
        // Each page starts scrolled to the top.
        PageScroll.ScrollToTop();
        RefreshFrame();
        RefreshPage();
        ApplyLayout();
        StartArt();
        UpdateTry();
        // A forward move slides the new page in from the right (offset 24 to 0), a backward move
        // from the left (-24 to 0); both fade in over 220 ms.
        if (animate && Theme.AnimationsEnabled)
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var time = TimeSpan.FromMilliseconds(220);
            Pages.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, time) { EasingFunction = ease });
            PageShift.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(index > previous ? 24 : -24, 0, time) { EasingFunction = ease });
        }
        // On the language page focus goes to the language box; elsewhere to the forward button.
        _ = Dispatcher.BeginInvoke(
            () => (index == 0 ? (UIElement)LangBox : NextButton).Focus(),
            DispatcherPriority.Input);
    }

    // The step counter, the dots, and the labels of the two navigation buttons.
    private void RefreshFrame()
    {
        // With _page at 2 the counter reads step 3 of 9.
        StepText.Text = Ui.Text("StepOf", _page + 1, _pages.Length);
        // The dots are rebuilt on every call. The current dot is 22 wide and the others 8. Dots up
        // to and including the current one are filled with the accent. Later dots are grey or, in
        // a contrast theme, hollow with a text-coloured outline.
        StepDots.Items.Clear();
        var contrast = Theme.HighContrast;
        for (var i = 0; i < _pages.Length; i++)
        {
            var reached = i <= _page;
            StepDots.Items.Add(new System.Windows.Shapes.Rectangle
            {
                Width = i == _page ? 22 : 8,
                Height = 8,
                RadiusX = 4,
                RadiusY = 4,
                Margin = new Thickness(0, 0, 6, 0),
                Fill = reached ? (Brush)FindResource("AccentFillColorDefaultBrush")
                    : contrast ? Brushes.Transparent
                    : (Brush)FindResource("ControlStrongFillColorDisabledBrush"),
                Stroke = !reached && contrast ? (Brush)FindResource("TextFillColorPrimaryBrush") : null,
                StrokeThickness = 1,
            });
        }
        // Hidden rather than Collapsed, so the forward button keeps its place on the first page.
        BackButton.Visibility = _page == 0 ? Visibility.Hidden : Visibility.Visible;
        // On the source page the forward label offers a start only when nothing is ready, no
        // source has been saved, and the download is not started or is paused; Next_Click starts
        // the download in that case.
        NextButton.Content = Ui.Text(_page switch
        {
            0 => "W1Start",
            2 when _downloads.State is DownloadState.Idle or DownloadState.Paused
                   && !_downloads.AllReady && _host.Settings.DownloadSource is null => "W3Start",
            8 => "W9Finish",
            _ => "Next",
        });
        // The automation name follows the changing label so screen readers announce the current
        // action.
        AutomationProperties.SetName(NextButton, NextButton.Content as string ?? "");
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        // Leaving the source page starts, resumes or retries the download from the checked source
        // unless every model is ready; a running download is left alone.
        if (_page == 2 && !_downloads.AllReady
            && _downloads.State is DownloadState.Idle or DownloadState.Paused or DownloadState.Failed)
        {
            _downloads.Start(SelectedSource());
        }
        if (_page == _pages.Length - 1)
        {
            if (_survey is { } survey && _host.Survey is { } service)
            {
                // Finishing asks for an answer: with neither picked the note shows instead.
                if (SurveyAnswer is not { } answer)
                {
                    survey.Item3.Visibility = Visibility.Visible;
                    survey.Item1.Focus();
                    // Layout is forced so the newly shown note has a size before it is scrolled
                    // into view.
                    survey.Item3.UpdateLayout();
                    survey.Item3.BringIntoView();
                    return;
                }
                // The service is called only when the answer changed or the question was never
                // asked, so finishing again with the same answer sends nothing.
                if (answer != _host.Settings.HardwareSurvey || !_host.Settings.HardwareSurveyAsked)
                {
                    service.Set(answer);
                }
            }
            // WelcomeDone is set only here; closing with Escape or the window's close button
            // leaves it unset.
            _host.Settings.WelcomeDone = true;
            _host.Save();
            Close();
            return;
        }
        ShowPage(_page + 1);
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_page > 0)
        {
            ShowPage(_page - 1);
        }
    }

    // Escape closes the wizard; Alt+Left goes back a page.
    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }
        // WPF reports keys pressed with Alt as Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Left && Keyboard.Modifiers == ModifierKeys.Alt && _page > 0)
        {
            ShowPage(_page - 1);
            e.Handled = true;
        }
    }

    // One story-board per page, by index; null where the page's picture stands still.
    private readonly string?[] _artLoops =
        ["Art1Loop", "Art2Loop", "Art3Loop", "Art4Loop", null, "Art6Loop", "Art7Loop", null, "Art9Once"];

    // Lets go of the pictures, the try-it page and every event this window subscribed to.
    private void OnClosed(object? sender, EventArgs e)
    {
        // The page storyboard was begun with this window as its controlling element, so it is
        // stopped against the same element.
        _running?.Stop(this);
        // StopTry hands the controller back and stops the microphone meter.
        StopTry();
        _downloads.Changed -= DownloadChanged;
        if (_host.Cuda is { } cuda)
        {
            cuda.Changed -= ShowCuda;
        }
        _prep.Changed -= PrepChanged;
        Loc.Instance.PropertyChanged -= LanguageChanged;
        SystemParameters.StaticPropertyChanged -= SystemChanged;
        SystemEvents.UserPreferenceChanged -= UserPreferenceChanged;
    }

    // A language switch redraws every text the code sets.
    private void LanguageChanged(object? sender, PropertyChangedEventArgs e)
        => RefreshTexts();

    private void SystemChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only contrast and animation changes matter here: they decide the accent brushes, whether
        // the picture column shows and whether the art animates.
        if (e.PropertyName is nameof(SystemParameters.HighContrast)
            or nameof(SystemParameters.ClientAreaAnimation))
        {
            ApplyContrast();
            ApplyLayout();
            StartArt();
        }
    }

    private void ApplyContrast() => ApplyBrandAccent();

    // The picture column gives way in a contrast theme and on the try-it page, which needs the
    // width for its comparison columns.
    private void ApplyLayout()
    {
        // On the try-it page the picture column shrinks to width 0 and the pages may grow to 1100
        // wide. Elsewhere the pages are capped at 640 beside a 5-star picture column.
        var shown = !Theme.HighContrast && _page != TryPage;
        ArtPanel.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        ArtColumn.Width = shown ? new GridLength(5, GridUnitType.Star) : new GridLength(0);
        Pages.MaxWidth = _page == TryPage ? 1100 : 640;
    }

    // The brand colour replaces the system accent in this window's own resources; a contrast
    // theme keeps its own palette and takes none of this.
    private void ApplyBrandAccent()
    {
        (string Key, int Set)[] overrides =
        [
            ("AccentFillColorDefaultBrush", 0),
            ("AccentFillColorSecondaryBrush", 1),
            ("AccentFillColorTertiaryBrush", 2),
            ("TextOnAccentFillColorPrimaryBrush", 3),
            // accent text
            ("AccentTextFillColorPrimaryBrush", 4),
            ("AccentTextFillColorSecondaryBrush", 5),
            // the accent-coloured buttons, progress bars and toggles
            ("AccentButtonBackground", 0), ("AccentButtonBackgroundPointerOver", 1), ("AccentButtonBackgroundPressed", 2),
            ("AccentButtonBorderBrushPressed", 2),
            ("AccentButtonForeground", 3), ("AccentButtonForegroundPointerOver", 3), ("AccentButtonForegroundPressed", 3),
            ("ProgressBarForeground", 0), ("ProgressBarIndicatorAnimatedFill", 0),
            ("CheckBoxCheckBackgroundFillChecked", 0), ("CheckBoxCheckBackgroundFillCheckedPointerOver", 1), ("CheckBoxCheckBackgroundFillCheckedPressed", 2),
            ("CheckBoxCheckBackgroundStrokeChecked", 0), ("CheckBoxCheckBackgroundStrokeCheckedPointerOver", 1), ("CheckBoxCheckBackgroundStrokeCheckedPressed", 2),
            ("CheckBoxCheckGlyphForegroundChecked", 3), ("CheckBoxCheckGlyphForegroundCheckedPointerOver", 3), ("CheckBoxCheckGlyphForegroundCheckedPressed", 3),
            ("RadioButtonOuterEllipseCheckedFill", 0), ("RadioButtonOuterEllipseCheckedStroke", 0), ("RadioButtonOuterEllipseCheckedStrokePointerOver", 1),
        ];
        // Every key is removed first, so a switch into a contrast theme falls back to the
        // inherited resources.
        foreach (var (key, _) in overrides)
        {
            Resources.Remove(key);
        }
        if (Theme.HighContrast)
        {
            return;
        }
        // Sets 0-2: the accent, its hover shade and its pressed shade.
        // Set 3: text on the accent. Sets 4-5: the accent as text.
        int[] light = [0x4f46e5, 0x5b53ea, 0x6a63ec, 0xffffff, 0x4338ca, 0x3730a3];
        int[] dark = [0x8f8cff, 0x9c99ff, 0x8582f0, 0x1e1b4b, 0xa5b4fc, 0xc7d2fe];
        // The set number of each entry picks one of the six colours from the palette for the
        // current light or dark theme.
        int[] colors = Theme.Light ? light : dark;
        foreach (var (key, set) in overrides)
        {
            var value = colors[set];
            // Each value packs red, green and blue into 24 bits, and each byte cast keeps the low
            // 8 bits of its shift: 0x123456 gives 0x12, 0x34 and 0x56.
            var brush = new SolidColorBrush(Color.FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value));
            // Frozen brushes cannot change afterwards and can be shared across elements.
            brush.Freeze();
            Resources[key] = brush;
        }
    }

    // A system colour change re-applies the accent and redraws the step dots.
    private void UserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
        => _ = Dispatcher.BeginInvoke(() =>
        {
            // Posted through the dispatcher so the resources and the dots change on the window's
            // own thread.
            ApplyContrast();
            RefreshFrame();
        });

    // The sky plays on every page with the page's own loop on top; without animations both stand
    // still and the model rows show at full strength.
    private void StartArt()
    {
        // Only one page storyboard plays at a time, so the previous page's storyboard is stopped
        // first.
        _running?.Stop(this);
        _running = null;
        var animate = Theme.AnimationsEnabled && !Theme.HighContrast;
        // Begin restarts the sky on every page change; isControllable lets Stop act on it later.
        var sky = (Storyboard)Resources["SkyLoop"];
        if (animate)
        {
            sky.Begin(this, isControllable: true);
        }
        else
        {
            sky.Stop(this);
        }
        foreach (var row in new[] { Node2, Node3, Node4 })
        {
            // Art4Loop fades these rows up from 0.45, so they start there when animating; without
            // animation they stay at full opacity.
            row.Opacity = animate ? 0.45 : 1;
        }
        // Pages with a null entry in _artLoops keep a still picture; the last page's storyboard
        // has no repeat and plays once.
        if (animate && _artLoops[_page] is { } loop)
        {
            _running = (Storyboard)Resources[loop];
            _running.Begin(this, isControllable: true);
        }
    }

    // ---- texts ---------------------------------------------------------------

    private void RefreshTexts()
    {
        // Every text set from code is redrawn here; the texts bound in XAML update themselves
        // through Loc.
        AppNameText.Text = Ui.AppName;
        Title = Ui.Text("WelcomeTitle");
        ((ComboBoxItem)LangBox.Items[0]!).Content = Ui.Text("FollowWindows");
        BuildHowSteps();
        RefreshSourceList();
        RefreshFrame();
        RefreshPage();
        DownloadChanged();
    }

    private void RefreshPage()
    {
        // Only the current page is refreshed; other pages are filled when ShowPage makes them
        // current. Cases are zero-based page indexes, so case 1 is the second page.
        switch (_page)
        {
            case 1:
                ShowHardware();
                break;
            case 2:
                // The sizes of the speech and cleanup specs are summed separately for the
                // explanation text.
                var asr = _downloads.Specs.Where(s => !s.IsCleanup).Sum(s => s.Size);
                var cleanup = _downloads.Specs.Where(s => s.IsCleanup).Sum(s => s.Size);
                var ready = _downloads.AllReady;
                WhyText.Text = ready ? Ui.Text("W3AlreadyThere") : Ui.Text("W3Why", Ui.Size(asr), Ui.Size(cleanup));
                // Once every model is ready, the source list, speed test and import controls are
                // hidden.
                SourceArea.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
                ShowCuda();
                break;
            case 4:
                ShowKey();
                break;
            case 5:
                ShowMixed();
                break;
            case TryPage:
                ShowTry();
                break;
            case 8:
                // The finish text names the cleanup key. The still-downloading card shows until
                // every model is ready. The survey card is rebuilt on each refresh.
                DoneBody.Text = Ui.Text("W9Body", KeyName(DictationMode.Clean));
                StillDownloading.Visibility = _downloads.AllReady ? Visibility.Collapsed : Visibility.Visible;
                BuildSurvey();
                break;
        }
    }

    // ---- hardware (page 2) ---------------------------------------------------

    // The CUDA runtime line: hidden when there is no CUDA service or it is not needed.
    private void ShowCuda()
    {
        if (_host.Cuda is not { } cuda || cuda.State == CudaState.Off)
        {
            CudaText.Visibility = Visibility.Collapsed;
            return;
        }
        // Progress is a fraction: 0.456 shows as 45, because the cast truncates.
        var status = cuda.State switch
        {
            CudaState.Waiting => Ui.Text("CudaWaiting"),
            CudaState.Downloading => Ui.Text("CudaDownloading", (int)(cuda.Progress * 100)),
            CudaState.Failed => Ui.Text("CudaFailed"),
            _ => Ui.Text("CudaReady"),
        };
        CudaText.Text = $"{Ui.Text("CudaTitle")}: {Ui.Text("CudaDesc", Ui.Size(cuda.Size))}\n{status}";
        CudaText.Visibility = Visibility.Visible;
    }

    private void LangBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // _loading mutes this handler while code sets the selection.
        if (_loading || LangBox.SelectedItem is not ComboBoxItem item)
        {
            return;
        }
        // A null tag stores null, which is what the follow-Windows entry means.
        _host.Settings.Language = item.Tag as string;
        _host.Save();
        _host.LanguageChanged();
        // The demo language follows the UI until it is chosen apart.
        if (_host.Settings.DemoLanguage is null)
        {
            // Muting keeps DemoLangBox_SelectionChanged from saving the followed value, which
            // would fix the demo language in place.
            _loading = true;
            DemoLangBox.SelectedIndex = Math.Max(0, Array.FindIndex(DemoLanguages, l => l.Tag == DemoLanguage));
            _loading = false;
        }
    }

    private void DemoLangBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || DemoLangBox.SelectedItem is not ComboBoxItem item)
        {
            return;
        }
        // Once stored, the demo language no longer follows the interface language.
        _host.Settings.DemoLanguage = (string?)item.Tag;
        _host.Save();
    }

    private async Task AssessAsync()
    {
        try
        {
            // The probe runs on a pool thread; the await returns to the UI thread before the field
            // and the controls are touched.
            _hardware = await Task.Run(HardwareProbe.Assess);
            _host.Log($"hardware: {_hardware.Tier}, {_hardware.Gpu?.Name ?? "no GPU"} ({_hardware.Backend}), low memory {_hardware.LowMemory}");
        }
        catch (Exception ex)
        {
            _host.Log("hardware probe failed: " + ex.Message);
            // Low-power is a true statement about any machine; "unknown" is not a kind of
            // hardware.
            _hardware = new HardwareAssessment(HardwareTier.Slow, null, GpuBackend.Cpu, false);
        }
        // Only the hardware page shows this result; on any other page, ShowHardware runs when the
        // page is next shown.
        if (_page == 1)
        {
            ShowHardware();
        }
    }

    private void ShowHardware()
    {
        // free stays 0 when the free space can't be read, and that also hides the low-disk
        // warning.
        long free = 0;
        var root = _host.Paths.ModelDir(_host.Settings);
        // Example: a model folder on C: gives the root "C:\", which is shown as "C:" after the
        // trailing backslash is trimmed.
        var drive = Path.GetPathRoot(Path.GetFullPath(root)) ?? root;
        try
        {
            free = HardwareProbe.FreeBytes(root);
        }
        catch (IOException) { }
        var missing = _downloads.MissingBytes;
        DiskText.Text = missing <= 0
            ? Ui.Text("W2DiskReady", drive.TrimEnd('\\'), Ui.Size(free))
            : Ui.Text("W2DiskText", Ui.Size(missing), drive.TrimEnd('\\'), Ui.Size(free));
        // The warning needs 500,000,000 bytes of room beyond the missing bytes. With 3,000,000,000
        // bytes missing and 3,200,000,000 free, the warning shows.
        DiskLowText.Visibility = free > 0 && free < missing + 500_000_000
            ? Visibility.Visible : Visibility.Collapsed;

        // Until AssessAsync has a result, the hardware lines show placeholders.
        if (_hardware is not { } hw)
        {
            TierText.Text = "…";
            GpuText.Text = "…";
            SecondsText.Text = "";
            TipText.Visibility = Visibility.Collapsed;
            return;
        }
        TierText.Text = Ui.Text(hw.Tier switch
        {
            HardwareTier.Recommended => "TierRecommended",
            HardwareTier.Good => "TierGood",
            HardwareTier.Usable => "TierUsable",
            _ => "TierSlow",
        });
        // In a contrast theme the badge gets a frame in the text colour on a clear background.
        if (Theme.HighContrast)
        {
            TierBadge.Background = Brushes.Transparent;
            TierBadge.BorderBrush = (Brush)FindResource("TextFillColorPrimaryBrush");
            TierBadge.BorderThickness = new Thickness(1);
            TierText.Foreground = (Brush)FindResource("TextFillColorPrimaryBrush");
        }
        else
        {
            TierBadge.Background = (Brush)FindResource(hw.Tier switch
            {
                HardwareTier.Recommended or HardwareTier.Good => "SystemFillColorSuccessBrush",
                HardwareTier.Usable => "AccentFillColorDefaultBrush",
                _ => "SystemFillColorCautionBrush",
            });
            TierBadge.BorderThickness = new Thickness(0);
            TierText.Foreground = (Brush)FindResource("TextOnAccentFillColorPrimaryBrush");
        }
        // Dedicated memory is divided by 2^30 and shown with at most one decimal: 6442450944 bytes
        // reads 6 GB, and 1610612736 reads 1.5 GB. Without a figure, only the name shows.
        GpuText.Text = hw.Gpu is { } gpu
            ? gpu.DedicatedBytes > 0 ? $"{gpu.Name} · {gpu.DedicatedBytes / 1073741824.0:0.#} GB" : gpu.Name
            : Ui.Text("W2NoGpu");
        var model = _host.Models.Cleanup;
        // SecondsFor gives two low-high ranges for the chosen cleanup model, and SecondsRange formats both.
        var (lowSec, highSec, lowSec2, highSec2) = hw.SecondsFor(model.Key);
        SecondsText.Text = Ui.Text(model.VerbatimOnly ? "W2SecondsLite" : "W2Seconds", SecondsRange(lowSec, highSec), SecondsRange(lowSec2, highSec2));
        var tips = new List<string>();
        // What this machine got and what it costs — so the pick reads as a choice, not a dead end.
        if (model.Key != hw.CleanupKey)
        {
            // When the chosen model differs from the one the probe suggests, the tip names the
            // choice and its size. Otherwise a model note shows only if a text exists for that
            // key.
            tips.Add(Ui.Text(model.VerbatimOnly ? "W2ModelChosenLite" : "W2ModelChosen", Ui.Text("Cleanup_" + model.Key), Ui.Size(model.Size)));
        }
        else if (Ui.HasText("W2Model_" + model.Key))
        {
            tips.Add(Ui.Text("W2Model_" + model.Key, Ui.Size(model.Size)));
        }
        if (hw.Tier == HardwareTier.Slow)
        {
            tips.Add(Ui.Text("W2SlowTip"));
        }
        if (hw.Backend == GpuBackend.Vulkan)
        {
            tips.Add(Ui.Text("W2VulkanTip"));
        }
        if (hw.LowMemory)
        {
            tips.Add(Ui.Text("W2LowRam"));
        }
        TipText.Text = string.Join("\n", tips);
        TipText.Visibility = tips.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The version card is rebuilt every time the hardware page is drawn.
        BuildVersionList();
    }

    // The original and the community build of the chosen size, when the size has a community
    // build; one radio group, since the model is one setting.
    private void BuildVersionList()
    {
        VersionList.Children.Clear();
        // A pending key wins over the current one, so the card reflects a switch that has not
        // finished yet.
        var chosen = _host.Models.PendingKey ?? _host.Models.CleanupKey;
        var size = CleanupModels.SizeOf(chosen);
        // The card hides when the chosen size has no community build; otherwise the loop adds the
        // original first and the community build second.
        VersionCard.Visibility = CleanupModels.HasCommunity(size) ? Visibility.Visible : Visibility.Collapsed;
        if (!CleanupModels.HasCommunity(size))
        {
            return;
        }
        foreach (var community in new[] { false, true })
        {
            var key = CleanupModels.Of(size, community);
            var spec = _host.Models.AllSpecs.First(s => s.Key == key);
            var title = new TextBlock
            {
                FontWeight = FontWeights.SemiBold,
                Text = Ui.Text(community ? "CleanupCommunity" : "CleanupOriginal"),
            };
            var detail = new TextBlock
            {
                Style = (Style)Resources["Small"],
                Text = Ui.Text(community ? "CleanupCommunityDetail" : "CleanupOriginalDetail", Ui.Size(spec.Size)),
            };
            var button = new RadioButton
            {
                Style = (Style)Resources["SourceChoice"],
                GroupName = "Version",
                Tag = key,
                Content = new StackPanel { Children = { title, detail } },
                IsChecked = key == chosen,
            };
            AutomationProperties.SetName(button, $"{Ui.Text("CleanupVersionLabel")} {title.Text}. {detail.Text}");
            // IsChecked is set before Checked is subscribed, so building the list never triggers a
            // switch.
            button.Checked += Version_Checked;
            VersionList.Children.Add(button);
        }
    }

    private async void Version_Checked(object sender, RoutedEventArgs e)
    {
        // Ignores events while muted and a click on the version that is already chosen.
        if (_loading || sender is not RadioButton button || button.Tag is not string key
            || key == (_host.Models.PendingKey ?? _host.Models.CleanupKey))
        {
            return;
        }
        await ChooseCleanupAsync(key);
    }

    // Switches the cleanup model, then measures the sources again for the new pick. Used by the
    // versions card and the fallback beside the source list.
    private async Task ChooseCleanupAsync(string key)
    {
        try
        {
            // Only file and access errors are caught and logged here.
            await _host.CleanupModelChangedAsync(key);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _host.Log("cleanup model switch: " + ex.Message);
        }
        // If the window closed during the switch, there is nothing left to redraw.
        if (!IsLoaded)
        {
            return;
        }
        // Speeds are measured again because the sources that carry the new model can differ; the
        // forward label and the page are redrawn for the new pick.
        _ = MeasureAsync(again: true);
        RefreshFrame();
        RefreshPage();
    }

    private async void UseOriginal_Click(object sender, RoutedEventArgs e)
    {
        var chosen = _host.Models.PendingKey ?? _host.Models.CleanupKey;
        // Asks for the non-community build of the current choice, then rebuilds the version card
        // so its buttons match.
        await ChooseCleanupAsync(CleanupModels.Of(chosen, false));
        BuildVersionList();
    }

    // ---- source (page 3) -----------------------------------------------------

    // Offers the original build when the community build would take too long from every source.
    private void RefreshCommunityFallback()
    {
        var chosen = _host.Models.PendingKey ?? _host.Models.CleanupKey;
        var spec = _host.Models.AllSpecs.First(s => s.Key == chosen);
        var speeds = _downloads.Speeds;
        // best is -1 before any speed test and 0 when every source that serves this model is
        // unreachable. Otherwise it is the fastest measured rate, in bytes per second, among those
        // sources.
        var best = speeds is null
            ? -1
            : speeds.Where(s => s.Source.Has(spec)).Max(s => s.BytesPerSecond.GetValueOrDefault());
        // The fallback shows for a community model that is not ready yet, once a test has run,
        // when nothing was reachable or the fastest source takes longer than CommunityAtMost.
        // Example: a 2,000,000,000-byte model at 4,000,000 bytes per second takes 500 seconds.
        var slow = CleanupModels.IsCommunity(chosen)
            && !_host.Models.IsReady(spec)
            && best >= 0
            && (best == 0
                || spec.Size / best > ModelDownloadService.CommunityAtMost.TotalSeconds);
        // The text is set even while the fallback is hidden; unreachable sources get their own
        // wording.
        CommunityFallbackText.Text = best > 0
            ? Ui.Text("W3CommunitySlow", Ui.Duration(spec.Size / best))
            : Ui.Text("W3CommunityUnreachable");
        CommunityFallback.Visibility = slow ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task MeasureAsync(bool again = false)
    {
        // The indicator and the disabled retest button mark a running test; both are reset whether
        // the test succeeds or fails.
        Measuring.Visibility = Visibility.Visible;
        RetestButton.IsEnabled = false;
        try
        {
            await _downloads.MeasureAsync(again);
        }
        catch (Exception ex)
        {
            // Failures are only logged, because every caller starts this without awaiting it.
            _host.Log("speed test failed: " + ex.Message);
        }
        Measuring.Visibility = Visibility.Collapsed;
        RetestButton.IsEnabled = true;
        RefreshSourceList();
    }

    private void Retest_Click(object sender, RoutedEventArgs e)
        => _ = MeasureAsync(again: true);

    private void BuildSourceList()
    {
        // One radio button per known source, all in the Source group; later lookups find each
        // button by its source's Id.
        foreach (var source in DownloadSources.All)
        {
            var name = new TextBlock { FontWeight = FontWeights.SemiBold, Text = source.Name };
            var detail = new TextBlock { Style = (Style)Resources["Small"] };
            var button = new RadioButton
            {
                Style = (Style)Resources["SourceChoice"],
                GroupName = "Source",
                Content = new StackPanel { Children = { name, detail } },
                Tag = source,
            };
            button.Checked += Source_Checked;
            _sourceButtons[source.Id] = button;
            SourceList.Children.Add(button);
        }
    }

    private readonly Dictionary<string, RadioButton> _sourceButtons = [];
    private bool _loading = true;

    private void RefreshSourceList()
    {
        var speeds = _downloads.Speeds;
        // fastest skips unmeasured and unreachable sources and those the service can't use for the
        // current models.
        var fastest = speeds?
            .Where(s => s.BytesPerSecond is not null && _downloads.CanUse(s.Source))
            .MaxBy(s => s.BytesPerSecond)?.Source;
        // Kept at one byte or more so a finished download still gives a finite duration.
        var left = Math.Max(1, _downloads.MissingBytes);
        foreach (var source in DownloadSources.All)
        {
            var button = _sourceButtons[source.Id];
            var panel = (StackPanel)button.Content;
            var nameText = (TextBlock)panel.Children[0];
            var detailText = (TextBlock)panel.Children[1];
            nameText.Text = source == fastest ? source.Name + "  · " + Ui.Text("W3Fastest") : source.Name;
            var prefix = Ui.Text(source.Id switch
            {
                "huggingface" => "SrcHuggingface",
                "hf-mirror" => "SrcHfMirror",
                "weldevo" => "SrcWeldevo",
                _ => "SrcModelScope",
            });
            var speed = speeds?.FirstOrDefault(s => s.Source == source);
            var canUse = _downloads.CanUse(source);
            // A usable source shows only its prefix before measuring, then a speed and a time, or
            // else unreachable. At 5,000,000 bytes per second with 1,500,000,000 bytes left, the
            // time is 300 seconds. Unusable sources are disabled and say why.
            detailText.Text = canUse
                ? speed is null
                    ? prefix
                    : speed.BytesPerSecond is { } bytes
                        ? prefix + "\n" + Ui.Text("W3Speed", Ui.Speed(bytes), Ui.Duration(left / bytes))
                        : prefix + "\n" + Ui.Text("W3Unreachable")
                : prefix + "\n" + Ui.Text(_downloads.HasOtherVersion(source) ? "W3OtherVersion" : "W3NoCommunity");
            button.IsEnabled = canUse;
            AutomationProperties.SetName(button, nameText.Text + ". " + detailText.Text.Replace('\n', ' '));
        }
        var selected = _downloads.Source;
        // Checking the service's own source while muted keeps Source_Checked from treating it as a
        // user's switch.
        _loading = true;
        _sourceButtons[selected.Id].IsChecked = true;
        _loading = false;
        RefreshCommunityFallback();
    }

    private DownloadSource SelectedSource()
        => _sourceButtons.Values.FirstOrDefault(b => b.IsChecked == true)?.Tag as DownloadSource
           ?? _downloads.Source;

    private void Source_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading || sender is not RadioButton { Tag: DownloadSource source })
        {
            return;
        }
        // Before the first start the pick only waits for the start; once a source is set or a
        // download runs, the choice is a real switch.
        if (_host.Settings.DownloadSource is not null || _downloads.State == DownloadState.Downloading)
        {
            _ = _downloads.SwitchSourceAsync(source);
        }
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        var folder = new OpenFolderDialog { Title = Ui.Text("W3Import") };
        // Cancelling the dialog leaves everything unchanged.
        if (folder.ShowDialog(this) != true)
        {
            return;
        }
        var count = 0;
        try
        {
            // count stays 0 when the import fails, so the none-imported message shows.
            count = await _downloads.ImportAsync(folder.FolderName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _host.Log("import failed: " + ex.Message);
        }
        ImportResult.Text = count > 0 ? Ui.Text("W3Imported", count) : Ui.Text("W3ImportNone");
        ImportResult.Visibility = Visibility.Visible;
        // Imported files can complete models, so the label and the page are redrawn.
        RefreshFrame();
        RefreshPage();
    }

    // ---- download bar (front strip) ------------------------------------------

    private void DownloadChanged()
    {
        var d = _downloads;
        // The strip stays hidden until a download has started or a source has been saved.
        var show = d.State != DownloadState.Idle || _host.Settings.DownloadSource is not null;
        DownloadBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        var whole = d.TotalBytes;
        var progress = d.Progress;
        // During a download the live byte count is used; otherwise it is the total minus the
        // missing bytes.
        var got = progress is not null && d.State == DownloadState.Downloading ? progress.AllDone : whole - d.MissingBytes;
        // The bar runs from 0 to 1000: 300,000,000 of 1,200,000,000 bytes sets 250.
        DlBar.Value = whole > 0 ? 1000.0 * got / whole : 0;
        // Indeterminate while downloading before the first progress report arrives.
        DlBar.IsIndeterminate = d.State == DownloadState.Downloading && d.Progress is null;
        DlAction.Visibility = Visibility.Visible;

        switch (d.State)
        {
            case DownloadState.Done:
                // Preparing the models after the download is its own state to the panel.
                if (_prep is { Phase: FirstRunPhase.Preparing, Role: { } role })
                {
                    // Each preparing role fills half the bar: the speech model is step 1 at 500
                    // and any other role is step 2 at 1000. The bar moves only when animations are
                    // enabled.
                    var step = role == ServerRole.Asr ? 1 : 2;
                    DlTitle.Text = Ui.Text("PrepTitle", step,
                        Ui.Text(role == ServerRole.Asr ? "DlAsr" : "DlLlm"));
                    DlDetail.Text = Ui.Text("PrepDetail");
                    DlAction.Visibility = Visibility.Collapsed;
                    DlBar.IsIndeterminate = Theme.AnimationsEnabled;
                    DlBar.Value = step * 500;
                    break;
                }
                DlTitle.Text = Ui.Text("DlDone");
                DlDetail.Text = Ui.Size(whole);
                DlAction.Visibility = Visibility.Collapsed;
                DlBar.Value = 1000;
                break;
            case DownloadState.Downloading:
                var live = d.Progress;
                // Outside connecting, verifying and retrying, the title names the part in flight,
                // judged by whether its key starts with asr. A done mark is added once speech is
                // ready.
                DlTitle.Text = live?.Phase switch
                {
                    null or DownloadPhase.Connecting => Ui.Text("DlConnecting", d.Source.Name),
                    DownloadPhase.Verifying => Ui.Text("DlVerifying"),
                    DownloadPhase.Retrying => Ui.Text("DlRetrying"),
                    _ => (d.AsrReady ? Ui.Text("DlAsrDone") + " · " : "")
                        + Ui.Text(live!.Spec.Key.StartsWith("asr", StringComparison.Ordinal) ? "DlAsr" : "DlLlm"),
                };
                // With a known pace the detail adds speed and remaining time: 600,000,000 bytes
                // left at 5,000,000 per second gives 120 seconds. Without a pace, only the byte
                // counts show.
                var pace = live?.BytesPerSecond ?? 0;
                DlDetail.Text = (pace > 0
                        ? Ui.Text("DlProgress", Ui.Size(got), Ui.Size(whole), Ui.Speed(pace),
                            Ui.Duration((whole - got) / pace))
                        : Ui.Size(got) + " / " + Ui.Size(whole))
                    + (d.Switched is { } note ? "\n" + note.Text : "");
                DlAction.Content = Ui.Text("DlPause");
                break;
            case DownloadState.Failed:
                DlTitle.Text = Ui.Text("DlFailed", d.Error ?? "");
                DlDetail.Text = Ui.Size(got) + " / " + Ui.Size(whole);
                DlAction.Content = Ui.Text("DlRetry");
                break;
            default:
                DlTitle.Text = Ui.Text("DlPaused", Ui.Size(got), Ui.Size(whole));
                DlDetail.Text = d.Source.Name;
                DlAction.Content = Ui.Text("DlResume");
                break;
        }
        // The tooltip holds the previous title, so the live-region announcement is raised only
        // when the title text has changed.
        if (!Equals(DlTitle.ToolTip, DlTitle.Text))
        {
            UIElementAutomationPeer.CreatePeerForElement(DlTitle)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
        DlTitle.ToolTip = DlTitle.Text;
        if (_page is 2 or TryPage or 8)
        {
            // The source, try-it and finish pages read the download state. Progress comes about
            // ten times a second, and the try-it and finish pages rebuild their buttons, so they
            // are redrawn only when the state changes: a rebuild under a press loses the click.
            RefreshFrame();
            if (_page == 2 || _pageDownload != (d.State, d.AsrReady, d.AllReady)) RefreshPage();
        }
        _pageDownload = (d.State, d.AsrReady, d.AllReady);
    }

    /// <summary>The download state the pages were last drawn with.</summary>
    private (DownloadState, bool, bool) _pageDownload;

    // The prep publishes on another thread; play the report on this one.
    private void PrepChanged() => _ = Dispatcher.BeginInvoke(DownloadChanged);

    private void DlAction_Click(object sender, RoutedEventArgs e)
    {
        // The one button pauses a running download and otherwise starts it from the checked
        // source, which covers both resume and retry.
        if (_downloads.State == DownloadState.Downloading)
        {
            _downloads.Pause();
            return;
        }
        _downloads.Start(SelectedSource());
    }

    // ---- how it works (page 4) -----------------------------------------------

    private void BuildHowSteps()
    {
        // Rebuilt from scratch so a language change replaces the step texts.
        HowSteps.Items.Clear();
        // Five icon-font glyphs, one per step; the step texts W4Step1 to W4Step5 are matched to
        // them by position.
        string[] icons = ["\uE765", "\uE71A", "\uE8D2", "\uE771", "\uE77F"];
        for (var index = 0; index < icons.Length; index++)
        {
            var badge = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(20),
                Margin = new Thickness(0, 0, 16, 0),
                Background = (Brush)FindResource("SubtleFillColorSecondaryBrush"),
                Child = new TextBlock
                {
                    Text = icons[index],
                    FontFamily = (FontFamily)Resources["IconFont"],
                    FontSize = 18,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = (Brush)FindResource("AccentTextFillColorPrimaryBrush"),
                },
            };
            var text = new TextBlock
            {
                Style = (Style)Resources["Strong"],
                FontWeight = FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center,
                Text = $"{index + 1}. " + Ui.Text($"W4Step{index + 1}"),
            };
            HowSteps.Items.Add(new DockPanel
            {
                Margin = new Thickness(0, 0, 0, 14),
                Children = { badge, text },
            });
        }
    }

    // ---- the three keys (page 5) ---------------------------------------------

    private void Key_Checked(object sender, RoutedEventArgs e)
    {
        // Redraws only on the keys page; the check made in the constructor arrives while the first
        // page is current.
        if (_page == 4)
        {
            ShowKey();
        }
    }

    // Shows what the selected key makes of the demo sentence, and in the picture lifts that key's
    // cap, colours it gold and moves the star above it.
    private void ShowKey()
    {
        Key9Cap.Text = KeyName(DictationMode.Raw);
        Key7Cap.Text = KeyName(DictationMode.Verbatim);
        Key8Cap.Text = KeyName(DictationMode.Clean);
        var said = Ui.Demo(DemoLanguage);
        SaidText.Text = said.Said;
        // Key7 picks verbatim, Key8 cleanup, and anything else the translate key with the demo's
        // Raw text.
        var (mode, result) = Key7.IsChecked == true ? (DictationMode.Verbatim, said.Verbatim)
            : Key8.IsChecked == true ? (DictationMode.Clean, said.Clean)
            : (DictationMode.Raw, said.Raw);
        YouGetText.Text = Ui.Text("W5YouGet", KeyName(mode));
        var toEnglish = _host.Settings.Hotkeys[DictationMode.Raw].ToBinding().Redo;
        var toCleanup = _host.Settings.Hotkeys[DictationMode.Clean].ToBinding().Redo;
        // The redo line appears only when both the translate and the cleanup bindings have a redo
        // key.
        RedoText.Text = toEnglish is null || toCleanup is null
            ? ""
            : Ui.Text("W5Redo", toEnglish, toCleanup);
        ResultText.Text = result;

        (Border Cap, TextBlock Text, DictationMode Mode)[] caps =
        [
            (Cap9, Cap9Text, DictationMode.Raw),
            (Cap7, Cap7Text, DictationMode.Verbatim),
            (Cap8, Cap8Text, DictationMode.Clean),
        ];
        foreach (var (cap, text, capMode) in caps)
        {
            var lit = capMode == mode;
            text.Text = KeyName(capMode);
            // The lit cap is gold with dark text and drops 6 units; the others keep the dark cap
            // with white text.
            cap.Background = lit ? (Brush)Resources["Gold"] : new SolidColorBrush(Color.FromRgb(43, 39, 105));
            text.Foreground = lit ? new SolidColorBrush(Color.FromRgb(30, 27, 75)) : Brushes.White;
            cap.RenderTransform = lit ? new TranslateTransform(0, 6) : Transform.Identity;
        }
        // The star is centred over the lit cap. The caps sit at 60, 172 and 284 and are 80 wide,
        // and the star is 28 wide. So 60 + 40 - 14 = 86, and likewise 198 and 310.
        Canvas.SetLeft(CapStar, mode switch
        {
            DictationMode.Verbatim => 198,
            DictationMode.Raw => 86,
            _ => 310,
        });
        CapCaption.Text = Ui.ModeName(mode);
    }

    // ---- you can say mixed (page 6) ------------------------------------------

    // The demo sentence in mixed languages, one bubble per line tagged with its language.
    private void ShowMixed()
    {
        // The first three lines of the mixed sentence fill the three bubbles in order, and the
        // card shows all lines.
        var mixed = Ui.Demo(DemoLanguage).Mixed;
        MixedText.Text = string.Join("\n", mixed);
        var tags = new[] { Bubble1Tag, Bubble2Tag, Bubble3Tag };
        var lines = new[] { Bubble1Text, Bubble2Text, Bubble3Text };
        for (var i = 0; i < tags.Length; i++)
        {
            tags[i].Text = LanguageLabel(mixed[i]);
            lines[i].Text = mixed[i];
        }
    }

    // A label a glance can read: kana mark Japanese (even inside kanji-heavy lines), hangul
    // Korean, bare hanzi Chinese, anything else English.
    private static string LanguageLabel(string sentence)
        => sentence.Any(Cjk.IsKana) ? "日"
           : sentence.Any(HangulPunctuation.IsHangul) ? "한"
           : sentence.Any(Cjk.IsHan) ? "中"
           : "EN";

    // ---- finish (page 9) -----------------------------------------------------

    private void AutostartBox_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // On a failure the box is reset to what Autostart reports, so it matches the setting
            // that is actually in place.
            Autostart.Set(AutostartBox.IsChecked == true);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            _host.Log("autostart: " + ex.Message);
            AutostartBox.IsChecked = Autostart.IsEnabled;
        }
    }

    // The survey's yes and no choices and the note shown when finish is pressed with neither
    // picked.
    private (RadioButton, RadioButton, TextBlock)? _survey;

    /// <summary>
    /// Null when the card was never built or when neither choice is checked.
    /// </summary>
    private bool? SurveyAnswer => _survey is not { } p ? null
        : p.Item1.IsChecked == true ? true
        : p.Item2.IsChecked == true ? false : null;

    private void BuildSurvey()
    {
        if (_host.Survey is not { } service)
        {
            SurveyCard.Visibility = Visibility.Collapsed;
            return;
        }
        // A rebuild keeps the answer on screen; the first build shows the saved one, if any.
        var answer = _survey is null
            ? _host.Settings.HardwareSurveyAsked ? _host.Settings.HardwareSurvey : (bool?)null
            : SurveyAnswer;
        // SurveyUi.Choice builds new controls on each call, and the tuple keeps the new yes, no
        // and note controls for Next_Click and SurveyAnswer.
        var (panel, on, off, note) = SurveyUi.Choice(answer, () => this, service);
        _survey = (on, off, note);
        SurveyCard.Child = panel;
    }

    private void AutoUpdateBox_Click(object sender, RoutedEventArgs e)
    {
        // Saved at once rather than at finish, so closing early keeps the choice.
        _host.Settings.AutoCheckUpdates = AutoUpdateBox.IsChecked == true;
        _host.Save();
        _host.Log($"自动检查更新: {_host.Settings.AutoCheckUpdates}");
    }

    /// <summary>
    /// Rounds both ends to whole numbers and puts word joiners around the dash so the range does
    /// not wrap: SecondsRange(2.4, 5.6) gives 2–6.
    /// </summary>
    internal static string SecondsRange(double low, double high) => $"{low:0}\u2060–\u2060{high:0}";
}
