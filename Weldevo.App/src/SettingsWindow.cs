/*
 * Runs the settings window. At construction every page is filled from the host's settings, and
 * from then on each control handler writes one setting back, calls _host.Save() and, where
 * something else must react, notifies the host; there is no separate apply step. The _loading flag
 * is raised whenever code fills or refills a control, so the selection events that this raises are
 * not taken as the user's choices, and every refill must keep that pattern. Hotkey capture is
 * window-wide: a Change button arms it and suspends the host's hotkeys, PreviewKeyDown turns the
 * next key into a binding, and checks against the other modes, their redo keys and the cancel key
 * decide whether TryHotkeys gets it. Model rows, cleanup choices, the microphone meter and the
 * update card are redrawn from host services whose events are hooked in the constructor and
 * unhooked on close.
 */
using Weldevo.App.Room;
using Weldevo.Core;
using Weldevo.Core.About;
using Weldevo.Core.Config;
using Weldevo.Core.Models;
using Weldevo.Core.Pipeline;
using Weldevo.Core.Text;
using Weldevo.Windows;
using Mic = Weldevo.Windows.MicrophoneLevelMeter;
using Rec = Weldevo.Windows.WasapiRecorder;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Key = System.Windows.Input.Key;
using Rectangle = System.Windows.Shapes.Rectangle;
using IOPath = System.IO.Path;

namespace Weldevo.App;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// These index _pages and the Nav list, which list the pages in the same order: General 0,
    /// Hotkeys 1, Microphone 2, Vocabulary 3, Models 4, Recordings 5, Advanced 6, About 7.
    /// AboutPage also serves as the highest valid index when StartPage clamps.
    /// </summary>
    internal const int AboutPage = 7;
    internal const int AdvancedPage = 6;
    internal const int ModelsPage = 4;

    /// <summary>
    /// Opened in the default browser only from the update card, when the update stage is
    /// AdminDenied.
    /// </summary>
    private const string DownloadPage = "https://dictation.example/download";
    /// <summary>
    /// Put in place of the {url} placeholder of the localized share text shown in ShareNote.
    /// </summary>
    private const string ShareLink = "https://dictation.example/a";

    // Where a freshly opened window lands, remembered for the session so that a tray item or
    // "Check for updates" opens the page that was asked for.
    private static int s_lastPage;

    /// <summary>
    /// This order sets the order of the hotkey rows and the order in which conflicts are searched.
    /// Every mode here must have an entry in _host.Settings.Hotkeys, or Binding throws.
    /// </summary>
    private static readonly DictationMode[] Modes = [DictationMode.Verbatim, DictationMode.Clean, DictationMode.Raw];

    private readonly ISettingsHost _host;
    /// <summary>
    /// Page panels in Nav order, so any selected index shows exactly one of them.
    /// </summary>
    private readonly FrameworkElement[] _pages;
    /// <summary>
    /// Filled once by BuildHotkeyRows. RefreshTexts and ShowHotkey index it without a check, so it
    /// must be filled before either of them runs.
    /// </summary>
    private readonly Dictionary<DictationMode, HotkeyRow> _hotkeyRows = [];
    /// <summary>
    /// Keyed by ModelSpec.Key. BuildModelRows overwrites the entries by key each time the model
    /// list is rebuilt.
    /// </summary>
    private readonly Dictionary<string, ModelRow> _modelRows = [];
    /// <summary>
    /// The mode whose new key is awaited, or null. It and _capturingCancel are never both set,
    /// because each begin method calls CancelCapture first.
    /// </summary>
    private DictationMode? _capturing;
    /// <summary>
    /// The extra row for the cancel key, built after the mode rows. It is null only until
    /// BuildHotkeyRows runs.
    /// </summary>
    private HotkeyRow? _cancelRow;
    private bool _capturingCancel;

    // Set while the window fills its own controls, so that the selection events this raises
    // are not taken for the user's choices.
    private bool _loading = true;

    // The live microphone test: the meter, the peak it reports and the decaying bar.
    private Mic? _meter;
    /// <summary>
    /// Highest level the meter reported since the last timer tick. The Level callback raises it and
    /// MeterTick swaps it back to zero.
    /// </summary>
    private float _peak;
    /// <summary>
    /// The position shown on the bar, from 0 to 1, which decays between peaks.
    /// </summary>
    private double _bar;
    /// <summary>
    /// Becomes true once a tick sees a level above 0.4, and it then keeps the too-quiet hint hidden
    /// for the rest of this test.
    /// </summary>
    private bool _heard;
    /// <summary>
    /// UTC start of the current test, used for the five-second quiet check.
    /// </summary>
    private DateTime _meterStarted;
    /// <summary>
    /// Twenty ticks a second while a test runs. StartMeter starts it and StopMeter stops it.
    /// </summary>
    private readonly DispatcherTimer _meterTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };

    /// <summary>
    /// Separators for vocabulary input: ASCII and full-width commas, the ideographic comma, ASCII
    /// and full-width semicolons, line breaks and tabs. A list pasted in any of these forms splits
    /// into single entries.
    /// </summary>
    private static readonly char[] WordSeparators = [',', '，', '、', ';', '；', '\n', '\r', '\t'];

    /// <summary>
    /// The running content check's token source. It is non-null exactly while Reverify_Click runs,
    /// and other code uses that to know that the model rows belong to the check.
    /// </summary>
    private CancellationTokenSource? _verify;
    /// <summary>
    /// Model keys whose last content check failed. A later passing check removes the key, and
    /// SetModelState and ShowModelAlerts read the set.
    /// </summary>
    private readonly HashSet<string> _mismatched = [];

    // None = follow the interface's own language (Chinese when the interface is Chinese).
    private static readonly ChineseScript?[] Scripts =
        [null, ChineseScript.AsRecognized, ChineseScript.Simplified, ChineseScript.Traditional,
            ChineseScript.Taiwan, ChineseScript.HongKong];

    /// <summary>
    /// Filled by AssessAsync once the background probe returns. Until then it is null, and no
    /// cleanup size carries the recommended marker.
    /// </summary>
    private HardwareAssessment? _hardware;
    /// <summary>
    /// Key of the unused cleanup model whose delete is waiting for its second click, or null. A
    /// model switch, a Keep click or a completed delete resets it.
    /// </summary>
    private string? _confirmDelete;

    /// <summary>
    /// The build order matters. Controls exist only after InitializeComponent. The hotkey and model
    /// rows must exist before RefreshTexts indexes them. _loading stays true until every fill is
    /// done, so none of the fills saves anything.
    /// </summary>
    internal SettingsWindow(ISettingsHost host)
    {
        _host = host;
        InitializeComponent();
        _pages =
        [
            PageGeneral, PageHotkeys, PageMicrophone, PageVocabulary, PageModels,
            PageRecordings, PageAdvanced, PageAbout,
        ];
        // The frame icon is what the alt-tab strip and the shell's window lists draw; without
        // it WPF paints its generic application icon for this window only. The same image
        // fills the header and the about page.
        Icon = ProgramIcon();
        AppIcon.Source = ProgramImage(64);
        AboutIcon.Source = ProgramImage(128);

        // A build without the notices folder has nothing to show there.
        NoticesCard.Visibility = Directory.Exists(_host.Paths.LicensesDir)
            ? Visibility.Visible : Visibility.Collapsed;

        // Key capture happens here, before the focused button sees the keystrokes, and ends
        // when the window loses the foreground.
        PreviewKeyDown += CaptureKey;
        Deactivated += (_, _) => CancelCapture();

        // A click outside the cancel key's change button gives up on waiting.
        PreviewMouseDown += (_, e) =>
        {
            // Only the cancel key's capture ends on an outside click. A mode capture ends through
            // a key, Escape, a page change or deactivation. A click whose source is not a
            // DependencyObject counts as outside.
            if (_capturingCancel && _cancelRow is { } row
                && (e.OriginalSource is not DependencyObject origin || !IsInside(origin, row.Change)))
            {
                CancelCapture();
            }
        };
        // OnClosed unhooks the host events and stops the capture, the meter and any running check.
        Closed += OnClosed;
        _meterTimer.Tick += MeterTick;
        // Loc.Instance outlives this window, so OnClosed removes this handler again.
        Loc.Instance.PropertyChanged += OnLanguageChanged;

        // These fills copy settings into controls. RefreshTexts then supplies every localized text
        // built in code, including the label of the first language entry, which Languages leaves
        // blank.
        FillGeneral();
        BuildHotkeyRows();
        RefreshVocabulary();
        BuildModelRows();
        FillResidency();
        FillRecordings();
        HookUpdates();
        RefreshTexts();
        // From here on, control events count as the user's choices and are saved.
        _loading = false;

        // Setting the index raises Nav_SelectionChanged, which shows the page and starts that
        // page's work, such as listing microphones. Index 0 raises it too, because the list starts
        // with no selection.
        Nav.SelectedIndex = s_lastPage;

        // OnClosed removes both handlers again.
        _host.Downloads.Changed += DownloadChanged;
        if (_host.Cuda is { } cudaStatus)
        {
            cudaStatus.Changed += ShowCuda;
        }
        // The hardware probe runs in the background and is not awaited. When it returns, the
        // cleanup choices are rebuilt with the recommendation.
        _ = AssessAsync();
    }

    /// <summary>
    /// Clamped so that a request out of range still selects a real page. For example ShowPage(9)
    /// shows About and ShowPage(-2) shows General.
    /// </summary>
    internal void ShowPage(int index)
    {
        Nav.SelectedIndex = Math.Clamp(index, 0, _pages.Length - 1);
    }

    /// <summary>
    /// Shows only the selected page, remembers it in s_lastPage for the next window, and starts or
    /// stops the work tied to the pages being entered and left.
    /// </summary>
    private void Nav_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 while the selection is cleared, and that case shows the first page.
        int index = Math.Max(0, Nav.SelectedIndex);
        s_lastPage = index;
        for (int i = 0; i < _pages.Length; i++)
        {
            _pages[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
        }
        FrameworkElement page = _pages[index];
        // A capture suspends the host's hotkeys, so leaving the hotkey page must end it, or they
        // would stay suspended.
        if (page != PageHotkeys)
        {
            CancelCapture();
        }
        // The device list is read again on every visit, so a microphone plugged in meanwhile
        // appears.
        if (page == PageMicrophone)
        {
            LoadDevices();
        }
        else
        {
            // Any other page stops a running test, which disposes the meter and lets go of the
            // microphone.
            StopMeter();
        }
        // While a content check runs, it owns the model rows, so they are refreshed here only when
        // no check is in progress.
        if ((page == PageModels || page == PageAdvanced) && _verify is null)
        {
            RefreshModelStatuses();
        }
    }

    /// <summary>
    /// Any change on Loc.Instance redraws all texts built in code. Texts bound in XAML follow the
    /// indexer binding by themselves.
    /// </summary>
    private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e) => RefreshTexts();

    /// <summary>
    /// Follows the update service and fills the update settings on the general page.
    /// </summary>
    private void HookUpdates()
    {
        // The extra Closed handler removes this subscription when the window closes, in addition
        // to what OnClosed unhooks.
        if (_host.Updates is { } updates)
        {
            updates.Changed += UpdatesChanged;
            Closed += (_, _) => updates.Changed -= UpdatesChanged;
        }
        AutoUpdateBox.IsChecked = _host.Settings.AutoCheckUpdates;
        // The auto-check card is hidden both when there is no update service and when its stage is
        // Idle.
        AutoUpdateCard.Visibility = _host.Updates is { Stage: not UpdateStage.Idle }
            ? Visibility.Visible : Visibility.Collapsed;
        SurveyBox.IsChecked = _host.Settings.HardwareSurvey;
        // The survey opt-in card appears only when the host has a survey service.
        SurveySetCard.Visibility = _host.Survey is null
            ? Visibility.Collapsed : Visibility.Visible;
        ShowUpdate();
    }

    private void UpdatesChanged()
    {
        // BeginInvoke posts ShowUpdate to this window's dispatcher, so the card is redrawn on the
        // UI thread whichever thread raised Changed.
        _ = Dispatcher.BeginInvoke(ShowUpdate);
    }

    /// <summary>
    /// Redraws the whole update card from the service's current stage, treating a missing service
    /// as Idle.
    /// </summary>
    private void ShowUpdate()
    {
        UpdateService? updates = _host.Updates;
        UpdateStage stage = updates?.Stage ?? UpdateStage.Idle;
        string? version = updates?.Latest?.Manifest.Version;

        // A failed check, with no version, reads as offline. Failed with a version and AdminDenied
        // keep the status line of Available, naming the version and the download size; the error
        // line and buttons below tell them apart. Downloading appends Progress formatted with P0,
        // so 0.42 reads as 42 percent.
        UpdateStatus.Text = stage switch
        {
            UpdateStage.Idle => Ui.Text("UpdDev"),
            UpdateStage.Checking => Ui.Text("UpdChecking"),
            UpdateStage.UpToDate => Ui.Text("UpdLatestAt",
                updates!.CheckedAt?.ToString("t", System.Globalization.CultureInfo.CurrentCulture) ?? ""),
            UpdateStage.Failed when version is null => Ui.Text("UpdOffline"),
            UpdateStage.Available or UpdateStage.Failed or UpdateStage.AdminDenied =>
                Ui.Text("UpdAvailable", version ?? "", Ui.Size(updates!.DownloadSize)),
            UpdateStage.Downloading =>
                $"{Ui.Text("UpdDownloading", version ?? "")} {updates!.Progress:P0}",
            UpdateStage.Waiting => Ui.Text("UpdWaiting"),
            UpdateStage.Installing => Ui.Text("UpdInstalling", version ?? ""),
            _ => Ui.Text("UpdNever"),
        };
        // Without a service, busy counts as true, which keeps the check button disabled.
        bool busy = updates?.IsBusy ?? true;
        UpdateCheckButton.IsEnabled = !busy && stage is not UpdateStage.Idle;
        // Update now needs a known version and shows only for Available or Failed. AdminDenied
        // shows the website button instead.
        UpdateNowButton.Visibility = (stage is UpdateStage.Available or UpdateStage.Failed)
                                         && version is not null
            ? Visibility.Visible : Visibility.Collapsed;
        UpdateWebsiteButton.Visibility = stage is UpdateStage.AdminDenied
            ? Visibility.Visible : Visibility.Collapsed;
        // Waiting shows a full bar and Installing an indeterminate one. Only Downloading shows the
        // real fraction.
        UpdateProgress.Visibility = stage is UpdateStage.Downloading or UpdateStage.Waiting
            or UpdateStage.Installing ? Visibility.Visible : Visibility.Collapsed;
        UpdateProgress.IsIndeterminate = stage is UpdateStage.Installing;
        UpdateProgress.Value = stage is UpdateStage.Downloading ? updates!.Progress : 1;

        // version is non-null only when updates and updates.Latest both are, and the
        // null-forgiving operators here rest on that.
        UpdateImportant.Visibility = version is not null && updates!.Latest!.Manifest.Important
            && stage is not UpdateStage.UpToDate
            ? Visibility.Visible : Visibility.Collapsed;
        // Show hides the error line when this yields null.
        Show(UpdateError, stage switch
        {
            UpdateStage.Failed => updates!.Error,
            UpdateStage.AdminDenied => Ui.Text("UpdAdminDenied"),
            _ => null,
        });

        // The releases that arrived since the running copy, as the manifest carries them.
        IReadOnlyList<Release> news = version is null ? [] : updates!.WhatsNew();
        // The list is rebuilt from scratch on every call, so repeated Changed events never
        // duplicate entries.
        UpdateNoteList.Items.Clear();
        foreach (Release release in news)
        {
            // A version and date heading goes above each release only when more than one is
            // listed. A single release shows its changes directly.
            if (news.Count > 1)
            {
                UpdateNoteList.Items.Add(new TextBlock
                {
                    Text = release.Version + " · " + Ui.ReleaseDate(release.Date),
                    FontSize = 12, Margin = new Thickness(0, 6, 0, 2),
                    Foreground = (Brush)FindResource("TextFillColorSecondaryBrush"),
                });
            }
            foreach (Change change in release.Changes)
            {
                // Each change line reads: bullet, localized kind, an ideographic space, then the
                // change text.
                UpdateNoteList.Items.Add(new TextBlock
                {
                    Text = "• " + KindName(change.Kind) + "\u3000" + change.Text,
                    FontSize = 13, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0),
                    Foreground = (Brush)FindResource("TextFillColorPrimaryBrush"),
                });
            }
        }
        // Notes stay hidden once the stage is UpToDate, even if the manifest still lists releases.
        UpdateNotes.Visibility = news.Count > 0 && stage is not UpdateStage.UpToDate
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Every kind other than New and Improved gets the fixed label.
    /// </summary>
    private static string KindName(ChangeKind kind) => Ui.Text(kind switch
    {
        ChangeKind.New => "KindNew",
        ChangeKind.Improved => "KindImproved",
        _ => "KindFixed",
    });

    /// <summary>按下“检查更新”。结果回来时进度行会告诉你。</summary>
    private void UpdateCheck_Click(object sender, RoutedEventArgs e)
    {
        // The returned task is not awaited. The result reaches the card through the Changed event
        // and ShowUpdate.
        _host.Updates?.CheckAsync(true);
    }

    /// <summary>按下“立即更新”。</summary>
    private void UpdateNow_Click(object sender, RoutedEventArgs e)
    {
        // Started without awaiting and the task is discarded, so this handler returns at once.
        _ = _host.UpgradeAsync();
    }

    /// <summary>管理员账户被禁用时，给出安装器的完整下载地址。</summary>
    private void UpdateWebsite_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the address to the shell's default handler. Nothing waits on
            // the returned Process, if there is one, so it is disposed straight away.
            Process.Start(new ProcessStartInfo(DownloadPage) { UseShellExecute = true })?.Dispose();
        }
        catch (Win32Exception error)
        {
            _host.Log($"open {DownloadPage}: {error.Message}");
        }
    }

    private void AutoUpdateBox_Click(object sender, RoutedEventArgs e)
    {
        // Like every other control in this window, the box writes through and saves at once. There
        // is no OK or Apply step.
        _host.Settings.AutoCheckUpdates = AutoUpdateBox.IsChecked == true;
        _host.Save();
        _host.Log($"自动检查更新: {_host.Settings.AutoCheckUpdates}");
    }

    private void SurveyBox_Click(object sender, RoutedEventArgs e)
    {
        // The survey service stores this choice itself, and this handler does not call _host.Save.
        _host.Survey?.Set(SurveyBox.IsChecked == true);
    }

    private void SurveyPreview_Click(object sender, RoutedEventArgs e)
    {
        if (_host.Survey is { } service)
        {
            SurveyUi.ShowPreview(this, service);
        }
    }

    /// <summary>
    /// The page the next window opens on. Clamped here rather than trusted to every caller: an
    /// out-of-range index would select no page at all.
    /// </summary>
    internal static int StartPage
    {
        // For example StartPage = 12 opens the next window on About (7), and a negative value
        // opens General.
        set { s_lastPage = Math.Clamp(value, 0, AboutPage); }
    }

    /// <summary>
    /// The label of the "follow" row names the script that choice currently amounts to.
    /// </summary>
    private string FollowText()
    {
        var language = _host.Settings.RecognitionLanguage;
        // A fresh settings object that carries only the current recognition language asks
        // App.EffectiveChineseOutput what the follow choice resolves to, so the label names a
        // concrete script.
        string script = ScriptName(App.EffectiveChineseOutput(new() { RecognitionLanguage = language }));
        // Auto and ChineseSimplified get the wording that ties the script to recognition. The other languages get
        // the plain follow wording.
        return language is RecognitionLanguage.Auto or RecognitionLanguage.ChineseSimplified
            ? Ui.Text("ScriptFollowRecognition", script)
            : Ui.Text("ScriptFollow", script);
    }

    /// <summary>
    /// A language's label, followed by the language's own name in brackets where the two differ,
    /// so the entry stays findable from either side.
    /// </summary>
    private static string RecognitionLanguageName(RecognitionLanguage language)
    {
        string label = Ui.Text("RecLang_" + language);
        // A language missing from OwnNames, or whose label already equals its own name, shows the
        // label alone. An interface showing "English" for En, for instance, gets no brackets.
        if (!OwnNames.TryGetValue(language, out string? own) || own == label)
        {
            return label;
        }
        // Chinese and Japanese interfaces use full-width brackets with no space, while the others
        // use a space and ASCII parentheses. A label "Japanese" becomes "Japanese (日本語)".
        return Ui.Current switch
        {
            Ui.Lang.ZhHans or Ui.Lang.ZhHant or Ui.Lang.Ja => label + "（" + own + "）",
            _ => label + " (" + own + ")",
        };
    }

    /// <summary>
    /// Names in the languages themselves, for the entries that get a second, bracketed name.
    /// </summary>
    private static readonly Dictionary<RecognitionLanguage, string> OwnNames = new()
    {
        [RecognitionLanguage.English] = "English",
        [RecognitionLanguage.Japanese] = "日本語",
        [RecognitionLanguage.Korean] = "한국어",
        [RecognitionLanguage.German] = "Deutsch",
        [RecognitionLanguage.French] = "Français",
        [RecognitionLanguage.Spanish] = "Español",
        [RecognitionLanguage.Portuguese] = "Português",
        [RecognitionLanguage.Russian] = "Русский",
        [RecognitionLanguage.Ukrainian] = "Українська",
    };

    /// <summary>
    /// Refills the recognition-language list from RecognitionLanguages.All, with each item tagged
    /// by its enum value. The earlier _loading value is restored, so this works both during
    /// construction and on a later language change.
    /// </summary>
    private void FillRecognitionLanguage()
    {
        bool wasLoading = _loading;
        _loading = true;
        RecLangBox.Items.Clear();
        foreach (RecognitionLanguage language in RecognitionLanguages.All)
        {
            RecLangBox.Items.Add(new ComboBoxItem { Content = RecognitionLanguageName(language), Tag = language });
        }
        // A setting absent from the list makes IndexOf return -1, which Math.Max turns into the
        // first entry.
        RecLangBox.SelectedIndex = Math.Max(0, RecognitionLanguages.All.ToList().IndexOf(_host.Settings.RecognitionLanguage));
        _loading = wasLoading;
    }

    /// <summary>
    /// Rewrites every text that code, not a XAML binding, placed on screen. It runs once in the
    /// constructor and again on each interface language change, and it rebuilds several lists along
    /// the way.
    /// </summary>
    private void RefreshTexts()
    {
        AppNameText.Text = Ui.AppName;
        AboutName.Text = Ui.AppName;
        // ToString(3) keeps major, minor and build. An assembly without a version shows a question
        // mark.
        AboutVersion.Text = Ui.Text("AboutVersion",
            typeof(SettingsWindow).Assembly.GetName().Version?.ToString(3) ?? "?");
        FillShare();

        // Languages leaves the first label blank, and it is set here so that it follows the
        // interface language.
        if (LanguageBox.Items.Count > 0)
        {
            ((ComboBoxItem)LanguageBox.Items[0]).Content = Ui.Text("FollowWindows");
        }
        FillRecognitionLanguage();
        FillScript();
        FillAppearance();
        // For each mode row, a visible error's text is carried over, because ShowHotkey would
        // otherwise clear it while redrawing.
        foreach (DictationMode mode in Modes)
        {
            string? problem = _hotkeyRows[mode].Error.Visibility == Visibility.Visible
                ? _hotkeyRows[mode].Error.Text : null;
            ShowHotkey(mode, problem);
            _hotkeyRows[mode].Name.Text = Ui.ModeName(mode);
            _hotkeyRows[mode].Desc.Text = Ui.Text(DescKey(mode));
            _hotkeyRows[mode].Change.Content = Ui.Text("Change");
            // Screen readers hear the button text plus the mode name, since each row's button
            // otherwise reads the same.
            AutomationProperties.SetName(_hotkeyRows[mode].Change, Ui.Text("Change") + " " + Ui.ModeName(mode));
        }

        // The cancel key's row and the microphone's "system default" entry follow the
        // interface language as well.
        if (_cancelRow is { } cancelRow)
        {
            string? cancelProblem = cancelRow.Error.Visibility == Visibility.Visible
                ? cancelRow.Error.Text : null;
            ShowCancelKey(cancelProblem);
            cancelRow.Name.Text = Ui.Text("CancelKeyName");
            cancelRow.Desc.Text = Ui.Text("CancelKeyDesc");
            cancelRow.Change.Content = Ui.Text("Change");
            AutomationProperties.SetName(cancelRow.Change, Ui.Text("Change") + " " + Ui.Text("CancelKeyName"));
        }
        // The button's label depends on whether a meter is running.
        MicTestButton.Content = Ui.Text(_meter is null ? "MicTestStart" : "MicTestStop");
        // Only the first microphone entry is regenerated here. Device names come from the system
        // as they are.
        if (MicBox.Items.Count > 0 && MicBox.Items[0] is ComboBoxItem microphone)
        {
            string? name = Rec.DefaultDeviceName();
            microphone.Content = name is null ? Ui.Text("FollowWindows") : Ui.Text("MicDefault", name);
        }
        RefreshVocabulary();
        foreach (ModelSpec spec in _host.Models.Specs)
        {
            _modelRows[spec.Key].Name.Text = ModelName(spec);
        }
        // While a check runs, its own chip texts stay, and the check replaces them when it ends.
        if (_verify is null)
        {
            RefreshModelStatuses();
        }
        BuildCleanupChoices();
        FillKeepCounts();
        ShowUpdate();
        ShowCuda();
    }

    /// <summary>
    /// Shows where the optional GPU runtime download stands, and hides the card when there is
    /// none to offer.
    /// </summary>
    private void ShowCuda()
    {
        // The models-page banner also depends on the GPU state, so it is refreshed on every GPU
        // change.
        ShowModelAlerts();

        CudaService? cuda = _host.Cuda;
        // With no service, or an Off state, there is nothing to offer, so the card is hidden.
        if (cuda is null || cuda.State == CudaState.Off)
        {
            CudaCard.Visibility = Visibility.Collapsed;
            return;
        }
        CudaCard.Visibility = Visibility.Visible;
        CudaDesc.Text = Ui.Text("CudaDesc", Ui.Size(cuda.Size));
        // Progress is a fraction, and the cast truncates: 0.456 shows as 45.
        CudaStatus.Text = cuda.State switch
        {
            CudaState.Waiting => Ui.Text("CudaWaiting"),
            CudaState.Downloading => Ui.Text("CudaDownloading", (int)(cuda.Progress * 100)),
            CudaState.Failed => Ui.Text("CudaFailed"),
            _ => Ui.Text("CudaReady"),
        };
        // Retry shows only after a failure. The banner on the models page has its own retry
        // button, wired to the same handler.
        CudaRetryButton.Visibility = cuda.State == CudaState.Failed
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CudaRetry_Click(object sender, RoutedEventArgs e)
    {
        _host.Cuda?.Retry();
    }

    /// <summary>
    /// Undoes the constructor's subscriptions to long-lived objects and lets go of the microphone.
    /// Cancelling _verify stops a running check, whose handlers then find IsLoaded false and skip
    /// their redraw.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        Loc.Instance.PropertyChanged -= OnLanguageChanged;
        _host.Downloads.Changed -= DownloadChanged;
        if (_host.Cuda is { } cuda)
        {
            cuda.Changed -= ShowCuda;
        }
        CancelCapture();
        StopMeter();
        _verify?.Cancel();
    }

    /// <summary>
    /// An empty or null text also hides the block, so an empty message line never takes up space.
    /// </summary>
    private static void Show(TextBlock block, string? text)
    {
        block.Text = text ?? "";
        block.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The folder is created first, so the shell has something to open even before anything was
    /// written there. Failures are only logged.
    /// </summary>
    private void OpenFolder(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
        {
            _host.Log($"open {path}: {error.Message}");
        }
    }

    /// <summary>
    /// 窗口图标与标题栏插图的同一张：把程序图标自己的像素数据编码成图片。没有任何网络请求，
    /// 也不引用安装目录里的任何文件。
    /// </summary>
    internal static BitmapSource ProgramImage(int size)
    {
        // The program icon is rendered at the asked size with System.Drawing and then re-encoded
        // as PNG for WPF.
        using var bitmap = IconArt.Program(size);
        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        stream.Position = 0;
        var source = new System.Windows.Media.Imaging.BitmapImage();
        source.BeginInit();
        // OnLoad reads the whole stream during EndInit, so disposing the stream when the method
        // returns leaves the image intact.
        source.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        source.StreamSource = stream;
        source.EndInit();
        // A frozen image can be shared and used from any thread.
        source.Freeze();
        return source;
    }

    /// <summary>
    /// Writes an ICO that holds every size in ProgramIconSizes, so the frame and the window lists
    /// can each pick their size; OnLoad decodes it at once.
    /// </summary>
    internal static System.Windows.Media.Imaging.BitmapFrame ProgramIcon()
    {
        var stream = new MemoryStream();
        IconArt.WriteIco(stream, IconArt.ProgramIconSizes);
        stream.Position = 0;
        return System.Windows.Media.Imaging.BitmapFrame.Create(stream,
            System.Windows.Media.Imaging.BitmapCreateOptions.None,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
    }

    private void FillGeneral()
    {
        LanguageBox.Items.Clear();
        foreach ((string? value, string label) in Languages)
        {
            LanguageBox.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        }
        // Tags are compared with ==, so a null Language setting matches the follow-Windows entry,
        // and a tag not found falls back to that entry through Math.Max.
        LanguageBox.SelectedIndex = Math.Max(0, Array.FindIndex(Languages, l => l.Tag == _host.Settings.Language));

        // Autostart state comes from Autostart itself, not from the saved settings.
        AutostartBox.IsChecked = Autostart.IsEnabled;
        DigitsBox.IsChecked = _host.Settings.ArabicNumerals;
        LivePreviewBox.IsChecked = _host.Settings.LivePreview;
        DataPath.Text = _host.Paths.DataDir;
    }

    /// <summary>
    /// One display name for each Chinese output choice.
    /// </summary>
    private static string ScriptName(ChineseScript script) =>
        script switch
        {
            ChineseScript.Simplified => Ui.Text("ScriptSimplified"),
            ChineseScript.Traditional => Ui.Text("ScriptTraditional"),
            ChineseScript.Taiwan => Ui.Text("ScriptTaiwan"),
            ChineseScript.HongKong => Ui.Text("ScriptHongKong"),
            _ => Ui.Text("ScriptAsRecognized"),
        };

    /// <summary>
    /// Regional output has a "follow" choice (null) ahead of the scripts themselves.
    /// </summary>
    private void FillScript()
    {
        bool wasLoading = _loading;
        _loading = true;
        ScriptBox.Items.Clear();
        foreach (ChineseScript? choice in Scripts)
        {
            string text = choice is { } script ? ScriptName(script) : FollowText();
            ScriptBox.Items.Add(new ComboBoxItem { Content = text, Tag = choice });
        }
        // Scripts holds null and every listed script, so the index found is the setting's own
        // position. Null selects the follow row at the top.
        ScriptBox.SelectedIndex = Array.IndexOf(Scripts, _host.Settings.ChineseOutput);
        _loading = wasLoading;
    }

    private void RecLangBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Events raised while the list is refilled, and items without a language tag, are ignored.
        if (_loading || RecLangBox.SelectedItem is not ComboBoxItem { Tag: RecognitionLanguage language })
        {
            return;
        }
        _host.Settings.RecognitionLanguage = language;
        _host.Save();
        _host.Log($"识别语言: {language}");

        // The follow row names the script that the new language implies.
        FillScript();
    }

    private void ScriptBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || ScriptBox.SelectedItem is not ComboBoxItem item)
        {
            return;
        }
        // The follow row's Tag is null, which stores null here and means follow.
        _host.Settings.ChineseOutput = item.Tag as ChineseScript?;
        _host.Save();
        _host.Log($"中文输出: {_host.Settings.ChineseOutput?.ToString() ?? "follow interface"}");
    }

    private void LanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || LanguageBox.SelectedItem is not ComboBoxItem item)
        {
            return;
        }
        _host.Settings.Language = item.Tag as string;
        _host.Save();
        // After saving, the host is told to switch the interface language.
        _host.LanguageChanged();
    }

    private void FillAppearance()
    {
        bool wasLoading = _loading;
        _loading = true;
        try
        {
            AppearanceBox.Items.Clear();
            foreach ((Appearance value, string label) in new[]
            {
                (Appearance.System, "AppearanceSystem"),
                (Appearance.Light, "AppearanceLight"),
                (Appearance.Dark, "AppearanceDark"),
            })
            {
                AppearanceBox.Items.Add(new ComboBoxItem { Content = Ui.Text(label), Tag = value });
            }
            // The index is the enum's integer value, so this relies on System, Light and Dark
            // having the values 0, 1 and 2 in the order of the items above.
            AppearanceBox.SelectedIndex = (int)_host.Settings.Appearance;
        }
        finally
        {
            _loading = wasLoading;
        }
    }

    private void AppearanceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Picking the current value again is ignored, so AppearanceChanged fires only on a real
        // change.
        if (_loading || AppearanceBox.SelectedItem is not ComboBoxItem { Tag: Appearance value }
            || value == _host.Settings.Appearance)
        {
            return;
        }
        _host.Settings.Appearance = value;
        _host.Save();
        _host.AppearanceChanged();
    }

    private void AutostartBox_Click(object sender, RoutedEventArgs e)
    {
        bool wanted = AutostartBox.IsChecked == true;
        try
        {
            // Success also clears any earlier error line.
            Autostart.Set(wanted);
            Show(AutostartError, null);
        }
        catch (Exception error) when (error is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            _host.Log($"autostart: {error.Message}");
            // On failure the box flips back to the state it had before the click, and the error
            // line says why.
            AutostartBox.IsChecked = !wanted;
            Show(AutostartError, Ui.Text("AutostartFailed"));
        }
    }

    private void LivePreviewBox_Click(object sender, RoutedEventArgs e)
    {
        _host.Settings.LivePreview = LivePreviewBox.IsChecked == true;
        _host.Save();
        _host.Log($"录音时显示听到的字: {_host.Settings.LivePreview}");
    }

    private void DigitsBox_Click(object sender, RoutedEventArgs e)
    {
        _host.Settings.ArabicNumerals = DigitsBox.IsChecked == true;
        _host.Save();
        _host.Log($"数字写成阿拉伯数字: {_host.Settings.ArabicNumerals}");
    }

    private void OpenData_Click(object sender, RoutedEventArgs e) => OpenFolder(_host.Paths.DataDir);

    /// <summary>
    /// Every mode other than Verbatim and Clean gets the Raw description.
    /// </summary>
    private static string DescKey(DictationMode mode) => mode switch
    {
        DictationMode.Verbatim => "ModeVerbatimDesc",
        DictationMode.Clean => "ModeCleanDesc",
        _ => "ModeRawDesc",
    };

    /// <summary>每种模式一行快捷键，最后一行是取消键。</summary>
    private void BuildHotkeyRows()
    {
        HotkeyRows.Children.Clear();
        foreach (DictationMode mode in Modes)
        {
            // Each row's Change button is bound to its own mode by this lambda, since foreach
            // gives each pass a fresh variable.
            _hotkeyRows[mode] = NewHotkeyRow(() => BeginCapture(mode));
        }
        // The cancel-key row is built last, so it sits at the bottom of the table.
        _cancelRow = NewHotkeyRow(BeginCancelCapture);
        foreach (DictationMode mode in Modes)
        {
            // Modes the host lists in HotkeyFailures start with the taken-key message on their
            // row.
            ShowHotkey(mode, _host.HotkeyFailures.ContainsKey(mode)
                ? Ui.Text("KeyTaken", Binding(mode)) : null);
        }
        ShowCancelKey(null);
    }

    /// <summary>
    /// Builds one table row in code: a text column, a key cap that shows the binding, the Change
    /// button, and an error line spanning all three columns underneath. A divider goes before every
    /// row but the first.
    /// </summary>
    private HotkeyRow NewHotkeyRow(Action change)
    {
        // Rows after the first are separated by a divider line.
        if (HotkeyRows.Children.Count > 0)
        {
            var divider = new Border { Height = 1 };
            divider.SetResourceReference(Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
            HotkeyRows.Children.Add(divider);
        }
        var line = new Grid { Margin = new Thickness(20, 14, 20, 14) };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.RowDefinitions.Add(new RowDefinition());
        line.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var name = new TextBlock { Style = (Style)FindResource("CardTitle") };
        var desc = new TextBlock { Style = (Style)FindResource("CardDesc") };
        // The line that says what the key's redo does.
        var redo = new TextBlock
            { Style = (Style)FindResource("CardDesc"), Margin = new Thickness(0, 2, 0, 0) };
        line.Children.Add(new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children = { name, desc, redo },
            });

        // The cap has a thicker bottom edge. While a capture waits on its row, the border switches
        // to the accent brush, and ShowHotkey or ShowCancelKey switches it back.
        var cap = new Border
        {
            MinWidth = 52, Margin = new Thickness(16, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1, 1, 1, 2),
            Padding = new Thickness(10, 3, 10, 3),
            Child = new TextBlock
            {
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
            },
        };
        cap.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
        cap.SetResourceReference(Border.BackgroundProperty, "ControlFillColorDefaultBrush");
        line.Children.Add(cap);
        TextBlock key = (TextBlock)cap.Child;
        key.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        Grid.SetColumn(cap, 1);
        var changing = new Button { MinWidth = 88, VerticalAlignment = VerticalAlignment.Center };
        // The button runs the action the caller gave, which is BeginCapture for a mode or
        // BeginCancelCapture.
        changing.Click += (_, _) => change();
        Grid.SetColumn(changing, 2);
        line.Children.Add(changing);
        var error = new TextBlock
        {
            Style = (Style)FindResource("ErrorText"), Visibility = Visibility.Collapsed,
        };
        // Arrives asynchronously, often without any other visible change on the same row.
        AutomationProperties.SetLiveSetting(error, AutomationLiveSetting.Assertive);
        Grid.SetRow(error, 1);
        Grid.SetColumnSpan(error, 3);
        line.Children.Add(error);

        HotkeyRows.Children.Add(line);
        return new HotkeyRow(name, desc, redo, cap, key, changing, error);
    }

    /// <summary>
    /// One row of the bindings page. <paramref name="Redo"/> describes what the key's redo does.
    /// </summary>
    private sealed record HotkeyRow(TextBlock Name, TextBlock Desc, TextBlock Redo, Border Cap,
        TextBlock Key, Button Change, TextBlock Error);

    /// <summary>
    /// Throws when the mode has no entry in Settings.Hotkeys.
    /// </summary>
    private HotkeyBinding Binding(DictationMode mode) => _host.Settings.Hotkeys[mode].ToBinding();

    /// <summary>
    /// Redraws a mode row from its saved binding and resets the cap colour, which clears any
    /// capture look. The error argument replaces whatever error the row showed.
    /// </summary>
    private void ShowHotkey(DictationMode mode, string? error)
    {
        HotkeyRow row = _hotkeyRows[mode];
        row.Key.Text = Binding(mode).ToString();
        HotkeyBinding? redo = Binding(mode).Redo;
        // Three forms: no redo; Raw's own redo wording; or redo wording that names the mode.
        row.Redo.Text = redo is null ? Ui.Text("RedoNone")
            : mode == DictationMode.Raw ? Ui.Text("RedoLineRaw", redo)
            : Ui.Text("RedoLine", redo, Ui.ModeName(mode));

        row.Cap.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
        // The help text carries the current key, so screen readers announce it with the button.
        AutomationProperties.SetHelpText(row.Change, Binding(mode).ToString());
        Show(row.Error, error);
    }

    /// <summary>
    /// Any other capture ends first, then SuspendHotkeys is called. Every path that ends a capture
    /// calls ResumeHotkeys or hands the result to TryHotkeys.
    /// </summary>
    private void BeginCapture(DictationMode mode)
    {
        CancelCapture();
        _capturing = mode;
        _host.SuspendHotkeys();
        HotkeyRow row = _hotkeyRows[mode];
        row.Key.Text = Ui.Text("PressNewKey");
        row.Cap.SetResourceReference(Border.BorderBrushProperty, "AccentFillColorDefaultBrush");
        Show(row.Error, null);
        HotkeyStatus.Text = Ui.Text("CaptureHint");
    }

    /// <summary>
    /// The key that cancels a running dictation.
    /// </summary>
    private HotkeyBinding CancelBinding => _host.Settings.CancelKey.ToBinding();

    /// <summary>
    /// Redraws the cancel row from the saved cancel key. Its redo line always shows the fixed
    /// cancel-key note.
    /// </summary>
    private void ShowCancelKey(string? error)
    {
        if (_cancelRow is not HotkeyRow row)
        {
            return;
        }
        row.Key.Text = CancelBinding.ToString();
        row.Redo.Text = Ui.Text("CancelKeyNote");
        row.Cap.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
        AutomationProperties.SetHelpText(row.Change, CancelBinding.ToString());
        Show(row.Error, error);
    }

    private void BeginCancelCapture()
    {
        // A second click on the same Change button while waiting gives up, so the button toggles.
        if (_capturingCancel)
        {
            CancelCapture();
            return;
        }
        CancelCapture();
        _capturingCancel = true;
        _host.SuspendHotkeys();
        if (_cancelRow is HotkeyRow row)
        {
            row.Key.Text = Ui.Text("PressNewKey");
            row.Cap.SetResourceReference(Border.BorderBrushProperty, "AccentFillColorDefaultBrush");
            Show(row.Error, null);
        }
        HotkeyStatus.Text = Ui.Text("CancelCaptureHint");
    }

    private void FinishCancelCapture(HotkeyBinding key)
    {
        _capturingCancel = false;
        // Hotkeys are resumed before the check, so they are back whether or not the key is
        // accepted.
        _host.ResumeHotkeys();
        HotkeyStatus.Text = "";

        // The cancel key may be neither a mode's key nor a mode's redo.
        string? problem = key.CheckCancel() != HotkeyProblem.None ? Ui.Text("KeyNotAllowed") : null;
        // The first conflict found wins, because later modes are checked only while problem is
        // still null. A key equal to Clean's redo, for instance, is refused with KeyIsRedoOf
        // naming Clean.
        foreach (DictationMode mode in Modes)
        {
            if (problem is null && Binding(mode) == key)
            {
                problem = Ui.Text("KeyInUseByMode", key, Ui.ModeName(mode));
            }
            else if (problem is null && Binding(mode).Redo == key)
            {
                problem = Ui.Text("KeyIsRedoOf", key, Ui.ModeName(mode));
            }
        }

        // Pressing the key that is already there changes nothing.
        if (problem is not null || CancelBinding == key)
        {
            ShowCancelKey(problem);
            return;
        }

        // Saved, then the host is told about the new cancel key.
        _host.Settings.CancelKey = HotkeySetting.From(key);
        _host.Save();
        _host.CancelKeyChanged();
        ShowCancelKey(null);
        HotkeyStatus.Text = Ui.Text("KeyChanged", Ui.Text("CancelKeyName"), key);
    }

    /// <summary>Whether the element a capture is about is where the click landed.</summary>
    private static bool IsInside(DependencyObject node, DependencyObject target)
    {
        // Walks up from the clicked element. Visuals follow the visual tree, and content elements
        // such as a Run inside the button's text follow the logical tree, since
        // VisualTreeHelper.GetParent accepts only visuals.
        for (DependencyObject? current = node; current is not null; current = current is Visual or System.Windows.Media.Media3D.Visual3D
                 ? VisualTreeHelper.GetParent(current)
                 : LogicalTreeHelper.GetParent(current))
        {
            if (current == target)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Ends whichever capture is active, resumes the host's hotkeys and redraws that row from its
    /// saved binding. With no capture active it does nothing, so callers may call it freely.
    /// </summary>
    private void CancelCapture()
    {
        if (_capturingCancel)
        {
            _capturingCancel = false;
            _host.ResumeHotkeys();
            ShowCancelKey(null);
            HotkeyStatus.Text = "";
            return;
        }
        if (_capturing is not { } mode)
        {
            return;
        }
        _capturing = null;
        _host.ResumeHotkeys();
        ShowHotkey(mode, null);
        HotkeyStatus.Text = "";
    }

    /// <summary>
    /// Handles PreviewKeyDown for the whole window, and only while a capture is armed. Every key is
    /// marked handled, so no focused control reacts to it.
    /// </summary>
    private void CaptureKey(object sender, KeyEventArgs e)
    {
        if (_capturing is null && !_capturingCancel)
        {
            return;
        }
        e.Handled = true;
        // Alt combinations arrive as Key.System, and keys taken by an input method or a dead key
        // arrive under their own markers. Each is unwrapped to the real key.
        Key key = e.Key == Key.System ? e.SystemKey
            : e.Key == Key.ImeProcessed ? e.ImeProcessedKey
            : e.Key == Key.DeadCharProcessed ? e.DeadCharProcessedKey
            : e.Key;

        // With only a modifier pressed, the cap shows the binding's text cut at its last '+' with
        // "+…" added, so holding Ctrl and Shift shows those two and then "+…". This relies on
        // ToString joining the parts with '+'.
        HotkeyModifiers modifiers = Modifiers(Keyboard.Modifiers);

        // A modifier alone is not a key (it goes back up without ever being the main key).
        if (key is Key.LeftAlt or Key.RightAlt or Key.LeftCtrl or Key.RightCtrl
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
        {
            // Shows the modifiers held so far, waiting for the main key.
            string waiting = new HotkeyBinding(modifiers, 135).ToString();
            (_capturingCancel ? _cancelRow : _hotkeyRows[_capturing!.Value])!.Key.Text =
                waiting[..waiting.LastIndexOf('+')] + "+…";
            return;
        }

        // The WPF key is turned into a Windows virtual-key code for HotkeyBinding.
        var binding = new HotkeyBinding(modifiers, (uint)KeyInterop.VirtualKeyFromKey(key));
        // The cancel capture is served before the Escape check, so Escape itself can be chosen as
        // the cancel key. For a mode, a bare Escape gives up instead.
        if (_capturingCancel)
        {
            FinishCancelCapture(binding);
            return;
        }

        if (key == Key.Escape && modifiers == HotkeyModifiers.None)
        {
            CancelCapture();
            return;
        }
        FinishCapture(_capturing!.Value, binding);
    }

    private static HotkeyModifiers Modifiers(System.Windows.Input.ModifierKeys keys)
    {
        var modifiers = HotkeyModifiers.None;
        if (keys.HasFlag(System.Windows.Input.ModifierKeys.Control)) { modifiers |= HotkeyModifiers.Control; }
        if (keys.HasFlag(System.Windows.Input.ModifierKeys.Alt)) { modifiers |= HotkeyModifiers.Alt; }
        if (keys.HasFlag(System.Windows.Input.ModifierKeys.Shift)) { modifiers |= HotkeyModifiers.Shift; }
        if (keys.HasFlag(System.Windows.Input.ModifierKeys.Windows)) { modifiers |= HotkeyModifiers.Win; }
        return modifiers;
    }

    /// <summary>
    /// Checks a captured key for a mode and applies it through the host. A refusal, or the same key
    /// again, resumes the hotkeys and redraws the row with the reason.
    /// </summary>
    private void FinishCapture(DictationMode mode, HotkeyBinding key)
    {
        _capturing = null;
        HotkeyStatus.Text = "";

        // Check first rules out keys that need a modifier and reserved keys. Only a key that
        // passes is compared with the other bindings.
        string? problem = key.Check() switch
        {
            HotkeyProblem.NeedsModifier => Ui.Text("KeyNeedsModifier"),
            HotkeyProblem.NotAllowed => Ui.Text("KeyNotAllowed"),
            _ => null,
        };
        if (problem is null)
        {
            // Three clashes with other modes are tested: the same key, a key equal to another
            // mode's redo, and a key whose own redo equals another mode's key.
            foreach (DictationMode other in Modes.Where(m => m != mode && Binding(m) == key))
            {
                problem = Ui.Text("KeyInUseByMode", key, Ui.ModeName(other));
            }
            // A key that is another mode's redo, or whose own redo is another mode's key, is
            // refused with the other row named.
            foreach (DictationMode other in Modes.Where(m => m != mode && Binding(m).Redo == key))
            {
                problem ??= Ui.Text("KeyIsRedoOf", key, Ui.ModeName(other));
            }
            foreach (DictationMode other in Modes.Where(m => m != mode && key.Redo is { } redo && Binding(m) == redo))
            {
                problem ??= Ui.Text("KeyRedoClash", key, Ui.ModeName(other));
            }

            // The cancel key and its redo are taken as well.
            if (key == CancelBinding)
            {
                problem ??= Ui.Text("KeyInUseByMode", key, Ui.Text("CancelKeyName"));
            }
            else if (key.Redo == CancelBinding)
            {
                problem ??= Ui.Text("KeyRedoClash", key, Ui.Text("CancelKeyName"));
            }
        }
        // Pressing the key that is already set changes nothing and only ends the capture.
        if (problem is not null || Binding(mode) == key)
        {
            _host.ResumeHotkeys();
            ShowHotkey(mode, problem);
            return;
        }

        // A copy of the whole table with only this mode replaced, so TryHotkeys sees the complete
        // candidate.
        var candidate = new Dictionary<DictationMode, HotkeySetting>(_host.Settings.Hotkeys)
        {
            [mode] = HotkeySetting.From(key),
        };
        // This path does not call ResumeHotkeys; the host's TryHotkeys gets the candidate instead.
        ApplyHotkeys(candidate, [mode]);
        // The success line appears only when the row did not come back marked as taken.
        if (_hotkeyRows[mode].Error.Visibility != Visibility.Visible)
        {
            HotkeyStatus.Text = Ui.Text("KeyChanged", Ui.ModeName(mode), key);
        }
    }

    /// <summary>
    /// Hands the full candidate table and the changed modes to the host, then redraws every mode
    /// row from the settings. Rows the host reports as failed name the key from the candidate that
    /// could not be taken.
    /// </summary>
    private void ApplyHotkeys(Dictionary<DictationMode, HotkeySetting> next, IReadOnlyCollection<DictationMode> changed)
    {
        (bool saved, IReadOnlyDictionary<DictationMode, int> failed) = _host.TryHotkeys(next, changed);
        foreach (DictationMode mode in Modes)
        {
            string? problem = null;
            if (failed.ContainsKey(mode))
            {
                // Says why on the row itself, not only in the line below the table.
                problem = Ui.Text("KeyTaken", next[mode].ToBinding());
            }
            ShowHotkey(mode, problem);
        }
        // When the host did not save, the status line is cleared rather than left claiming a
        // change.
        if (!saved)
        {
            HotkeyStatus.Text = "";
        }
    }

    private void RestoreHotkeys_Click(object sender, RoutedEventArgs e)
    {
        CancelCapture();
        // The cancel key is restored to Escape apart from the mode table, and only if it differs.
        if (CancelBinding != HotkeyBinding.Escape)
        {
            _host.Settings.CancelKey = HotkeySetting.From(HotkeyBinding.Escape);
            _host.Save();
            _host.CancelKeyChanged();
            ShowCancelKey(null);
        }
        var original = HotkeyBinding.Defaults.ToDictionary(kv => kv.Key, kv => HotkeySetting.From(kv.Value));
        // Only modes that differ from the defaults are listed as changed. If just Clean was
        // changed, just Clean is passed.
        var changed = Modes.Where(m => Binding(m) != original[m].ToBinding()).ToList();
        // Nothing differs, so no host call is made.
        if (changed.Count == 0)
        {
            HotkeyStatus.Text = "";
            return;
        }
        ApplyHotkeys(original, changed);
        HotkeyStatus.Text = "";
    }

    /// <summary>
    /// Refills the microphone list: a follow-Windows entry without a Tag, then one entry per device
    /// tagged with its id.
    /// </summary>
    private void LoadDevices()
    {
        _loading = true;
        try
        {
            IReadOnlyList<AudioInputDevice> devices;
            try
            {
                devices = Rec.ListDevices();
            }
            catch (COMException error)
            {
                // A COM failure while listing is logged and treated as having no devices.
                _host.Log($"list microphones: {error.Message}");
                devices = [];
            }
            MicBox.Items.Clear();

            // The first entry follows whatever Windows uses, and names it when it can.
            string? name = Rec.DefaultDeviceName();
            MicBox.Items.Add(new ComboBoxItem
            {
                Content = name is null ? Ui.Text("FollowWindows") : Ui.Text("MicDefault", name),
            });
            foreach (AudioInputDevice device in devices)
            {
                MicBox.Items.Add(new ComboBoxItem { Content = device.Name, Tag = device.Id });
            }
            int index = devices.ToList().FindIndex(d => d.Id == _host.Settings.MicrophoneId);
            // Entries are offset by one from the device list. A saved id not found gives -1, which
            // selects the follow entry at 0.
            MicBox.SelectedIndex = index + 1;

            // With no devices, the list and the test button are disabled and the no-microphone
            // message shows.
            bool any = devices.Count > 0;
            MicBox.IsEnabled = any;
            MicTestButton.IsEnabled = any;
            Show(MicError, any ? null : Ui.Text("MicNone"));
        }
        finally
        {
            _loading = false;
        }
    }

    private void MicBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || MicBox.SelectedItem is not ComboBoxItem item)
        {
            return;
        }
        // The follow entry has no Tag, so MicrophoneId becomes null, which stands for the system
        // default.
        _host.Settings.MicrophoneId = item.Tag as string;
        _host.Save();
        // A running test is restarted so that it listens on the new choice.
        if (_meter is not null)
        {
            StopMeter();
            StartMeter();                     // the test follows the new choice
        }
    }

    private void MicTest_Click(object sender, RoutedEventArgs e)
    {
        if (_meter is null)
        {
            StartMeter();
        } else {
            StopMeter();
        }
    }

    /// <summary>
    /// 开始试听：打开所选的麦克风，峰值由界面定时取出显示。
    /// </summary>
    private void StartMeter()
    {
        try
        {
            _meter = Mic.Start(_host.Settings.MicrophoneId);
        }
        catch (RecorderException error)
        {
            // Recorder failures map onto the dictation error notices: a device that is gone,
            // denied permission, or anything else as a recorder failure. The notice's title and body are
            // shown inline in the critical colour, and no meter starts.
            Ui.Notice popup = Ui.For(new DictationError(
                error.Failure == RecorderFailure.NoDevice ? ErrorKind.MicrophoneUnavailable
                    : error.Failure == RecorderFailure.PermissionDenied ? ErrorKind.MicrophoneDenied
                    : ErrorKind.RecorderFailed,
                null, null, error.Message));
            MicTestNote.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
            Show(MicTestNote, $"{popup.Title}  {popup.Body}".Trim());
            return;
        }

        // The compare-and-swap loop raises _peak only when the new report is higher, retrying if
        // another report changed it in between. With 0.3 stored, a report of 0.5 stores 0.5, and a
        // later 0.2 leaves it.
        _meter.Level += peak =>
        {
            float previous;
            do
            {
                previous = Volatile.Read(ref _peak);
            }
            while (peak > previous && Interlocked.CompareExchange(ref _peak, peak, previous) != previous);
        };
        // Each test starts from an empty bar and a fresh five-second quiet window.
        _bar = 0;
        _heard = false;
        _meterStarted = DateTime.UtcNow;
        MicTestNote.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        Show(MicTestNote, null);
        MicTestButton.Content = Ui.Text("MicTestStop");
        _meterTimer.Start();
    }

    /// <summary>
    /// Also serves as a reset. It does nothing harmful with no meter running and always returns the
    /// bar and button to idle.
    /// </summary>
    private void StopMeter()
    {
        _meterTimer.Stop();
        _meter?.Dispose();
        _meter = null;
        MicLevel.Value = 0;
        MicTestButton.Content = Ui.Text("MicTestStart");
    }

    /// <summary>把刚量到的峰值取出来，换算到表上。</summary>
    private void MeterTick(object? sender, EventArgs e)
    {
        // Exchange takes the peak and zeroes it in one step, so each report counts toward exactly
        // one tick. Mic.ToBar turns it into the bar's 0 to 1 scale.
        double sampled = Mic.ToBar(Interlocked.Exchange(ref _peak, 0));

        // The bar falls back slowly rather than dropping with every quiet frame.
        _bar = Math.Max(sampled, _bar - 0.05);
        // Falling by 0.05 per 50 ms tick, a full bar empties in one second. From 0.8 with quiet
        // input it reads 0.75, then 0.70.
        MicLevel.Value = _bar;

        // A tick above 0.4 counts as heard and hides the hint for the rest of the test. With
        // nothing that loud for five seconds, the quiet hint appears.
        if (sampled > 0.4)
        {
            _heard = true;
            Show(MicTestNote, null);
        }
        else if (!_heard && DateTime.UtcNow - _meterStarted > TimeSpan.FromSeconds(5))
        {
            Show(MicTestNote, Ui.Text("MicQuiet"));
        }
    }

    /// <summary>
    /// Redraws the vocabulary chips. With <paramref name="focusNear"/> the keyboard focus moves to
    /// the first chip at or after that word, or to the input box when there is none.
    /// </summary>
    private void RefreshVocabulary(string? focusNear = null)
    {
        List<string> words = _host.Settings.Vocabulary;
        VocabCount.Text = words.Count == 0 ? Ui.Text("VocabEmpty") : Ui.Text("VocabCount", words.Count);
        // The presets button is disabled once every preset is already in the list, ignoring case.
        VocabPresetsButton.IsEnabled = MissingPresets().Count > 0;

        // All chips are rebuilt on every call, one per stored word in list order. Focus is chosen
        // by list order, not by sorting.
        VocabChips.Children.Clear();
        Button? focusTarget = null;
        foreach (string word in words)
        {
            var text = new TextBlock { Text = word, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

            var remove = new Button
            {
                Content = new TextBlock
                {
                    Text = "\uE711", FontFamily = (System.Windows.Media.FontFamily)FindResource("IconFont"), FontSize = 10,
                },
                Padding = new Thickness(7),
                // Sized rather than left to the theme, so it stays readable against the chip.
                MinWidth = 24, MinHeight = 24, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
                ToolTip = Ui.Text("VocabRemove", word),
            };
            AutomationProperties.SetName(remove, Ui.Text("VocabRemove", word));
            // Each remove button removes the word its own lambda captured.
            remove.Click += (_, _) => RemoveWord(word);

            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            row.Children.Add(text);
            row.Children.Add(remove);
            var chip = new Border
            {
                Child = row, CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 1, 2, 1), Margin = new Thickness(0, 0, 8, 8),
            };
            chip.SetResourceReference(Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
            chip.SetResourceReference(Border.BackgroundProperty, "ControlFillColorDefaultBrush");
            VocabChips.Children.Add(chip);

            // The word asked for (the one that slid into the removed word's place); the list is
            // not sorted, so an "at or after" comparison could land on an earlier word.
            if (focusNear is not null && word == focusNear && focusTarget is null)
            {
                focusTarget = remove;
            }
        }

        // Taking a chip out must leave the keyboard somewhere, or the focus starts at the
        // top of the window all over again.
        if (focusNear is not null)
        {
            if (focusTarget is not null)
            {
                focusTarget.Focus();
            }
            else
            {
                VocabInput.Focus();
            }
        }
    }

    /// <summary>
    /// Typing clears the last complaint. The add button needs some text that is not all blank.
    /// </summary>
    private void VocabInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        VocabAddButton.IsEnabled = !string.IsNullOrWhiteSpace(VocabInput.Text);
        Show(VocabError, null);
    }

    private void VocabInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marked handled so Enter adds the words and does nothing more.
            e.Handled = true;
            AddWords();
        }
    }

    private void VocabAdd_Click(object sender, RoutedEventArgs e) => AddWords();

    /// <summary>把输入框里的词加进去。</summary>
    private void AddWords()
    {
        var words = new List<string>(_host.Settings.Vocabulary);
        var rejected = new List<string>();
        string? complaint = null;

        // Splits on WordSeparators, trimming each piece and dropping empty ones. With an empty
        // list, "Foo, bar，foo" adds Foo and bar, and reports foo as a duplicate, because the
        // comparison ignores case.
        foreach (string word in VocabInput.Text.Split(WordSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Rejected entries go back into the input box. Only the first problem found becomes
            // the error text.
            if (!Vocabulary.IsAcceptableEntry(word))
            {
                rejected.Add(word);
                complaint ??= Ui.Text("VocabNotLatin", word);
            }
            else if (words.Contains(word, StringComparer.OrdinalIgnoreCase))
            {
                // Duplicates are dropped and not returned to the box.
                complaint ??= Ui.Text("VocabDuplicate", word);
            }
            else
            {
                words.Add(word);
            }
        }

        // The field keeps only what was not accepted, so it can be corrected rather than
        // retyped.
        if (words.Count != _host.Settings.Vocabulary.Count)
        {
            // Saved only when at least one word was added.
            _host.Settings.Vocabulary = words;
            _host.Save();
            RefreshVocabulary();
        }
        VocabInput.Text = string.Join(", ", rejected);
        VocabInput.CaretIndex = VocabInput.Text.Length;
        Show(VocabError, complaint);
        VocabInput.Focus();
    }

    /// <summary>
    /// Presets not yet present, ignoring case, in preset order.
    /// </summary>
    private List<string> MissingPresets()
        => VocabularyPresets.All.Where(p => !_host.Settings.Vocabulary.Contains(p, StringComparer.OrdinalIgnoreCase)).ToList();

    private void VocabPresets_Click(object sender, RoutedEventArgs e)
    {
        List<string> missing = MissingPresets();
        if (missing.Count == 0)
        {
            return;
        }
        // Missing presets are added after the existing words.
        _host.Settings.Vocabulary = [.. _host.Settings.Vocabulary, .. missing];
        _host.Save();
        RefreshVocabulary();
        Show(VocabError, null);
    }

    /// <summary>
    /// Removes every exact, case-sensitive copy of the word, then moves focus toward the word that
    /// took its place.
    /// </summary>
    private void RemoveWord(string word)
    {
        int index = _host.Settings.Vocabulary.IndexOf(word);
        _host.Settings.Vocabulary = _host.Settings.Vocabulary.Where(w => w != word).ToList();
        _host.Save();

        // The word that slid up into its place, or the end of the list if it was last.
        string? next = index >= 0 && index < _host.Settings.Vocabulary.Count
            ? _host.Settings.Vocabulary[index] : null;
        RefreshVocabulary(next ?? "\uffff");
    }

    /// <summary>The localized name of a model, or its key where there is none.</summary>
    private static string ModelName(ModelSpec spec) =>
        Ui.HasText("Model_" + spec.Key) ? Ui.Text("Model_" + spec.Key) : spec.Key;

    private static string Size(long bytes) => Ui.Size(bytes);

    /// <summary>
    /// Controls of one model-file row, kept for later updates: name, status glyph, status text and
    /// progress bar.
    /// </summary>
    private sealed record ModelRow(TextBlock Name, TextBlock Glyph, TextBlock State, ProgressBar Progress);

    /// <summary>
    /// One row per model file: name and size on the left, a status chip on the right and a
    /// progress bar underneath.
    /// </summary>
    private void BuildModelRows()
    {
        ModelRows.Children.Clear();
        foreach (ModelSpec spec in _host.Models.Specs)
        {
            var row = new Grid { Margin = new Thickness(0, 6, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition());
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var name = new TextBlock { Style = (Style)FindResource("CardTitle") };
            // The file name and size never change, so they are set once here. RefreshTexts and
            // ChooseCleanupAsync set the display name.
            var meta = new TextBlock { Style = (Style)FindResource("CardDesc"), Text = spec.File + " · " + Size(spec.Size) };
            row.Children.Add(new StackPanel { Children = { name, meta } });

            var glyph = new TextBlock
            {
                FontFamily = (System.Windows.Media.FontFamily)FindResource("IconFont"), FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
            };
            var state = new TextBlock
            {
                FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
            };
            state.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
            var chip = new Border
            {
                CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(16, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children = { glyph, state } },
            };
            chip.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
            // Status text changes are not announced, since progress reports rewrite them many
            // times.
            AutomationProperties.SetLiveSetting(state, AutomationLiveSetting.Off);
            Grid.SetColumn(chip, 1);
            row.Children.Add(chip);

            var progress = new ProgressBar { Height = 3, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
            Grid.SetRow(progress, 1);
            Grid.SetColumnSpan(progress, 2);
            row.Children.Add(progress);

            ModelRows.Children.Add(row);
            _modelRows[spec.Key] = new ModelRow(name, glyph, state, progress);
        }
    }

    /// <summary>
    /// Redraws every chip from the store's current status, including any mismatch mark.
    /// </summary>
    private void RefreshModelStatuses()
    {
        foreach (ModelSpec spec in _host.Models.Specs)
        {
            SetModelState(spec, _host.Models.StatusOf(spec));
        }
    }

    /// <summary>
    /// The order of the arms sets priority. Ready, Missing and WrongSize come from the store, a
    /// failed content check shows only when the status is none of those, and anything else reads as
    /// unverified.
    /// </summary>
    private void SetModelState(ModelSpec spec, ModelFileStatus status)
    {
        (string glyph, string brush, string text) = status switch
        {
            ModelFileStatus.Ready => ("\uE73E", "SystemFillColorSuccessBrush", Ui.Text("StatusVerified")),
            ModelFileStatus.Missing => ("\uE711", "SystemFillColorCriticalBrush", Ui.Text("StatusMissing")),
            ModelFileStatus.WrongSize => ("\uE7BA", "SystemFillColorCriticalBrush", Ui.Text("StatusWrongSize")),
            _ when _mismatched.Contains(spec.Key) => ("\uE7BA", "SystemFillColorCriticalBrush", Ui.Text("StatusMismatch")),
            _ => ("\uE9CE", "SystemFillColorCautionBrush", Ui.Text("StatusUnverified")),
        };
        SetModelChip(spec, glyph, brush, text);
        // The progress bar is hidden whenever a final state is drawn.
        _modelRows[spec.Key].Progress.Visibility = Visibility.Collapsed;
        ShowModelAlerts();
    }

    /// <summary>
    /// Shows the banner on the models page when a model file is missing or damaged, or when the
    /// GPU runtime download failed.
    /// </summary>
    private void ShowModelAlerts()
    {
        // A file counts as a problem when it is missing, the wrong size, or marked by a failed
        // content check.
        bool problem = _host.Models.Specs.Any(s =>
            _host.Models.StatusOf(s) is ModelFileStatus.Missing or ModelFileStatus.WrongSize
            || _mismatched.Contains(s.Key));
        bool cuda = _host.Cuda?.State == CudaState.Failed;

        FilesAlert.Visibility = problem ? Visibility.Visible : Visibility.Collapsed;
        CudaAlert.Visibility = cuda ? Visibility.Visible : Visibility.Collapsed;
        // A 10-unit gap separates the two banners only when both are visible.
        CudaAlert.Margin = new Thickness(0, problem ? 10 : 0, 0, 0);
        CudaAlertText.Text = Ui.Text("CudaAlert");
        ModelAlerts.Visibility = problem || cuda ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Takes the user to the page where the model files are listed.</summary>
    private void GoAdvanced_Click(object sender, RoutedEventArgs e) => ShowPage(AdvancedPage);

    /// <summary>Sets a model row's status glyph, its colour and its status text.</summary>
    private void SetModelChip(ModelSpec spec, string glyph, string brush, string text)
    {
        ModelRow row = _modelRows[spec.Key];
        row.Glyph.Text = glyph;
        row.Glyph.SetResourceReference(TextBlock.ForegroundProperty, brush);
        row.State.Text = text;
    }

    /// <summary>Checks each model file's content, one at a time. A row turns red only once its
    /// content is wrong; the folder's other model may still be perfectly usable.</summary>
    private async void Reverify_Click(object sender, RoutedEventArgs e)
    {
        // The token source belongs to this call. _verify points at it so that page changes,
        // closing and the cancel button can reach it, and so stale progress reports can be
        // recognized.
        using var cts = new CancellationTokenSource();
        _verify = cts;
        ReverifyButton.IsEnabled = false;
        CancelVerifyButton.Visibility = Visibility.Visible;
        Show(VerifyResult, null);
        var specs = _host.Models.Specs.ToList();
        // Every row first shows waiting, then each file in turn shows checking and its progress.
        foreach (ModelSpec spec in specs)
        {
            SetModelChip(spec, "\uE823", "TextFillColorSecondaryBrush", Ui.Text("StatusWaiting"));
        }

        int bad = 0;
        try
        {
            foreach (ModelSpec spec in specs)
            {
                ModelRow row = _modelRows[spec.Key];
                // The last percent drawn, so repeated reports for the same whole percent do not
                // repaint.
                int shown = -1;
                SetModelChip(spec, "\uE895", "AccentTextFillColorPrimaryBrush", Ui.Text("StatusChecking", 0));
                row.Progress.Value = 0;
                row.Progress.Visibility = Visibility.Visible;

                // A progress report queued from a check that has since been cancelled must not
                // repaint the row.
                var progress = new Progress<long>(done =>
                {
                    // A 1,000,000-byte file with 250,000 done shows 25. A size of 0 counts as 100,
                    // and Math.Max keeps the bar's division from dividing by zero.
                    int pct = spec.Size > 0 ? (int)(done * 100 / spec.Size) : 100;
                    if (pct == shown || _verify != cts)
                    {
                        return;
                    }
                    shown = pct;
                    row.State.Text = Ui.Text("StatusChecking", pct);
                    row.Progress.Value = (double)done / Math.Max(1, spec.Size);
                });
                bool ok;
                try
                {
                    // The check runs on the thread pool. Cancelling surfaces here as
                    // OperationCanceledException and leaves the whole loop.
                    ok = await Task.Run(() => _host.Models.VerifyAsync(spec, progress, cts.Token), cts.Token);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    // A read error counts as a failed check for this file, and the loop goes on
                    // with the next one.
                    _host.Log($"re-verify {spec.File}: {error.Message}");
                    ok = false;
                }
                _host.Log($"re-verify {spec.File}: {(ok ? "ok" : "NOT OK")}");

                // The mismatch mark always follows the latest result for each file.
                if (ok)
                {
                    _mismatched.Remove(spec.Key);
                }
                else
                {
                    bad++;
                    _mismatched.Add(spec.Key);
                }
                SetModelState(spec, _host.Models.StatusOf(spec));
            }
            // bad counts the failed files: two failures show the failed message with 2.
            Show(VerifyResult, bad == 0 ? Ui.Text("ReverifyDone") : Ui.Text("ReverifyFailed", bad));
        }
        catch (OperationCanceledException)
        {
            // A page change or window close stops the check quietly.
            if (IsLoaded)
            {
                // When the window is still open, the chips are redrawn from the store, which drops
                // the waiting and checking looks.
                RefreshModelStatuses();
                Show(VerifyResult, Ui.Text("ReverifyCancelled"));
            }
        }
        finally
        {
            // Cleared on every exit, so DownloadChanged and page changes refresh the rows again.
            _verify = null;
            ReverifyButton.IsEnabled = true;
            CancelVerifyButton.Visibility = Visibility.Collapsed;
        }
    }

    private void CancelVerify_Click(object sender, RoutedEventArgs e) => _verify?.Cancel();

    private void OpenModels_Click(object sender, RoutedEventArgs e) => OpenFolder(_host.Models.ModelDir);

    // ---- hardware ----

    // Asks what this computer can run, so the matching cleanup model can be marked as
    // recommended.
    private async Task AssessAsync()
    {
        try
        {
            // The probe runs on the thread pool. Any failure is logged, and the cleanup list keeps
            // no recommendation.
            _hardware = await Task.Run(HardwareProbe.Assess);
        }
        catch (Exception error)
        {
            _host.Log($"hardware probe failed: {error.Message}");
            return;
        }
        BuildCleanupChoices();
    }

    /// <summary>
    /// A pending switch counts as the choice, so the radio buttons show the target while the switch
    /// is under way.
    /// </summary>
    private string ChosenCleanup => _host.Models.PendingKey ?? _host.Models.CleanupKey;

    /// <summary>
    /// 清理模型按大小分开选，版本在下面另选；这台机器推荐的那一档会标出来。
    /// </summary>
    private void BuildCleanupChoices()
    {
        bool wasLoading = _loading;
        _loading = true;
        CleanupChoices.Children.Clear();
        string recommended = _hardware?.CleanupKey ?? "";
        // Sizes are chosen here and versions below, so a size radio is checked when it matches the
        // size of the chosen key.
        string chosenSize = CleanupModels.SizeOf(ChosenCleanup);

        foreach (string key in CleanupModels.Sizes)
        {
            // First throws unless every key in CleanupModels.Sizes has a spec in AllSpecs.
            ModelSpec spec = _host.Models.AllSpecs.First(s => s.Key == key);
            var name = new TextBlock { Text = Ui.Text("Cleanup_" + key), TextWrapping = TextWrapping.Wrap };
            var header = new WrapPanel();
            header.Children.Add(name);
            if (key == recommended)
            {
                header.Children.Add(new TextBlock
                {
                    Text = Ui.Text("CleanupRecommended"), Margin = new Thickness(8, 0, 0, 0),
                    FontWeight = FontWeights.SemiBold,
                });
                ((TextBlock)header.Children[^1]).SetResourceReference(TextBlock.ForegroundProperty,
                    "AccentTextFillColorPrimaryBrush");
            }
            var detail = new TextBlock
            {
                Text = Ui.Text("CleanupDetail_" + key, Size(spec.Size)), TextWrapping = TextWrapping.Wrap,
                FontSize = 12, Margin = new Thickness(0, 2, 0, 0),
            };
            detail.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            var content = new StackPanel { Children = { header, detail } };

            // IsChecked is set before the Checked handler is attached, and _loading is raised too,
            // so a rebuild never counts as a choice.
            var radio = new RadioButton
            {
                GroupName = "Cleanup", Content = content, Tag = key, Margin = new Thickness(0, 5, 0, 5),
                IsChecked = key == chosenSize,
            };
            // The accessible name includes the recommended marker, which on screen is a separate
            // text.
            AutomationProperties.SetName(radio, key == recommended ? name.Text + " " + Ui.Text("CleanupRecommended") : name.Text);
            AutomationProperties.SetHelpText(radio, Ui.Text("CleanupDetail_" + key, Size(spec.Size)));
            radio.Checked += CleanupSize_Checked;
            CleanupChoices.Children.Add(radio);
        }
        // Versions, unused models and the pending row depend on the same choice and are rebuilt
        // with it.
        BuildCleanupVersions();
        CleanupDesc.Text = Ui.Text("CleanupDesc");
        RefreshUnused();
        RefreshPending();
        _loading = wasLoading;
    }

    /// <summary>同一大小下的清理模型版本（原版 / 社区版）；只有一种版本的大小不显示这一栏。</summary>
    private void BuildCleanupVersions()
    {
        CleanupVersions.Children.Clear();
        string chosen = ChosenCleanup;
        string size = CleanupModels.SizeOf(chosen);
        // The panel shows only for sizes that have a community build, offering the original first
        // and the community build second.
        CleanupVersionPanel.Visibility = CleanupModels.HasCommunity(size) ? Visibility.Visible : Visibility.Collapsed;
        if (!CleanupModels.HasCommunity(size))
        {
            return;
        }
        foreach (bool community in new[] { false, true })
        {
            string key = CleanupModels.Of(size, community);
            ModelSpec spec = _host.Models.AllSpecs.First(s => s.Key == key);
            string title = Ui.Text(community ? "CleanupCommunity" : "CleanupOriginal");
            string detail = Ui.Text(community ? "CleanupCommunityDetail" : "CleanupOriginalDetail", Size(spec.Size));
            var meta = new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 2, 0, 0) };
            meta.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            var radio = new RadioButton
            {
                GroupName = "CleanupVersion",
                Content = new StackPanel { Children = { new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap }, meta } },
                Tag = key, Margin = new Thickness(0, 4, 0, 4), IsChecked = key == chosen,
            };
            AutomationProperties.SetName(radio, Ui.Text("CleanupVersionLabel") + " " + title);
            AutomationProperties.SetHelpText(radio, detail);
            radio.Checked += Cleanup_Checked;
            CleanupVersions.Children.Add(radio);
        }
    }

    /// <summary>Shows how far the switch to another cleanup model has come, while one is pending.</summary>
    private void RefreshPending()
    {
        ModelStore models = _host.Models;
        ModelSpec? pending = models.Pending;
        if (pending is null)
        {
            CleanupPendingRow.Visibility = Visibility.Collapsed;
            return;
        }
        // Percent of the pending file already on disk, clamped to 0 to 100. With 300 MB of a 1,200
        // MB file it shows 25.
        int pct = (int)Math.Clamp(100.0 * models.UsedBytes(pending) / pending.Size, 0, 100);
        string keep = Ui.Text("Cleanup_" + models.CleanupKey);
        // Names the pending model, its percent and the model used meanwhile. Any text from the
        // download service's Switched goes on a new line.
        CleanupPendingText.Text = Ui.Text("CleanupPending", Ui.Text("Cleanup_" + pending.Key), pct, keep)
                                  + (_host.Downloads.Switched is { } switched ? "\n" + switched.Text : "");
        CleanupPendingCancel.Content = Ui.Text("CleanupPendingCancel", keep);
        // The button names the model it goes back to for screen readers as well.
        AutomationProperties.SetName(CleanupPendingCancel, Ui.Text("CleanupPendingCancel", keep));
        CleanupPendingRow.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Cancelling means choosing the model in use, CleanupKey, through the normal choice path.
    /// </summary>
    private async void CleanupPendingCancel_Click(object sender, RoutedEventArgs e)
    {
        await ChooseCleanupAsync(_host.Models.CleanupKey);
    }

    /// <summary>换了大小时保留当前的版本选择。_loading 期间的勾选只是在重建列表，不算用户的选择。</summary>
    private async void CleanupSize_Checked(object? sender, RoutedEventArgs e)
    {
        // Changing size keeps the version: a chosen community build leads to the community build
        // of the new size, otherwise to the original.
        if (_loading || sender is not RadioButton { Tag: string key })
        {
            return;
        }
        string? next = CleanupModels.Of(key, CleanupModels.IsCommunity(ChosenCleanup));
        if (next != ChosenCleanup)
        {
            await ChooseCleanupAsync(next);
        }
    }

    private async void Cleanup_Checked(object? sender, RoutedEventArgs e)
    {
        // Events from a rebuild, and picks of the model already chosen, are ignored.
        if (_loading || sender is not RadioButton { Tag: string key } || key == ChosenCleanup)
        {
            return;
        }
        await ChooseCleanupAsync(key);
    }

    /// <summary>Chooses a model and reloads every dependent in one place.</summary>
    private async Task ChooseCleanupAsync(string key)
    {
        // A pending delete confirmation is dropped, since the unused list changes with the choice.
        _confirmDelete = null;
        try
        {
            await _host.CleanupModelChangedAsync(key);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // File errors during the switch are logged, and the window still redraws from whatever
            // state resulted.
            _host.Log($"cleanup model switch: {error.Message}");
        }

        // The window may have closed while that ran.
        if (!IsLoaded)
        {
            return;
        }
        // A running check would draw into rows that are about to be replaced, so it is cancelled
        // first.
        _verify?.Cancel();
        BuildModelRows();
        foreach (ModelSpec spec in _host.Models.Specs)
        {
            _modelRows[spec.Key].Name.Text = ModelName(spec);
        }
        // Brings the chips, the pending row and any download progress up to date on the new rows.
        DownloadChanged();
        BuildCleanupChoices();
    }

    /// <summary>
    /// Lists the cleanup models that are on disk but not in use, each with a two-step delete: the
    /// first click asks, the second deletes.
    /// </summary>
    private void RefreshUnused()
    {
        // The list is rebuilt on every click. The confirming row is the one whose key equals
        // _confirmDelete, so only one row can be confirming at a time.
        UnusedModels.Children.Clear();
        foreach (ModelSpec spec in _host.Models.UnusedCleanup())
        {
            long bytes = _host.Models.UsedBytes(spec);
            var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            bool confirming = _confirmDelete == spec.Key;
            var label = new TextBlock
            {
                Text = confirming
                    ? Ui.Text("UnusedConfirm", Ui.Text("Cleanup_" + spec.Key))
                    : Ui.Text("UnusedModel", Ui.Text("Cleanup_" + spec.Key), spec.File, Size(bytes)),
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
            AutomationProperties.SetLiveSetting(label, AutomationLiveSetting.Polite);
            row.Children.Add(label);

            var actions = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            if (confirming)
            {
                var delete = new Button
                {
                    Content = Ui.Text("DeleteSize", Size(bytes)), MinWidth = 88, Margin = new Thickness(0, 0, 8, 0),
                };
                delete.SetResourceReference(StyleProperty, "AccentButtonStyle");
                delete.Click += (_, _) => DeleteUnused(spec);
                var keep = new Button { Content = Ui.Text("Keep"), MinWidth = 72 };
                // Keep ends the confirmation and redraws the row in its asking form.
                keep.Click += (_, _) => { _confirmDelete = null; RefreshUnused(); };
                actions.Children.Add(delete);
                actions.Children.Add(keep);

                // Rebuilding the row drops the focused button, so focus moves to "keep" once the
                // row is in the tree.
                Dispatcher.BeginInvoke(() => keep.Focus(), DispatcherPriority.Input);
            } else
            {
                var ask = new Button { Content = Ui.Text("Delete"), MinWidth = 72 };
                AutomationProperties.SetName(ask, Ui.Text("Delete") + " " + spec.File);
                // The first click only records the key and redraws, which turns that row into the
                // confirmation.
                ask.Click += (_, _) => { _confirmDelete = spec.Key; RefreshUnused(); };
                actions.Children.Add(ask);
            }
            Grid.SetColumn(actions, 1);
            row.Children.Add(actions);
            UnusedModels.Children.Add(row);
        }
        UnusedModels.Visibility = UnusedModels.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void DeleteUnused(ModelSpec spec)
    {
        // The confirmation is used up, whatever happens next.
        _confirmDelete = null;

        if (App.Sandbox)
        {
            // In the sandbox the model files belong to the installed copy and stay untouched.
            _host.Log($"sandbox: the installed copy's {spec.File} is not deleted");
            return;
        }
        else
        {
            try
            {
                _host.Models.Delete(spec);
                _host.Log($"deleted the unused cleanup model {spec.File}");
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                _host.Log($"delete {spec.File}: {error.Message}");
            }
        }

        // Redrawn afterwards. A failed delete leaves the model listed.
        RefreshUnused();

        // The chosen model takes keyboard focus, so it does not fall out of the page with the
        // removed row.
        CleanupChoices.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Focus();
    }

    /// <summary>
    /// Redraws the chips and the pending row on download events, then shows live progress on the
    /// row of the file being fetched.
    /// </summary>
    private void DownloadChanged()
    {
        if (_verify is not null || !IsLoaded)
        {
            return;             // verify owns all the rows and refreshes itself at the end
        }
        RefreshModelStatuses();
        RefreshPending();

        ModelDownloadService downloads = _host.Downloads;
        if (downloads.State != DownloadState.Downloading)
        {
            return;
        }
        DownloadProgress? current = downloads.Progress;
        // Only a file with a row here that is not yet ready shows progress. A finished file keeps
        // the chip that RefreshModelStatuses drew.
        if (current is not null && _modelRows.TryGetValue(current.Spec.Key, out ModelRow? row)
            && !_host.Models.IsReady(current.Spec))
        {
            // 40 MB of a 160 MB file gives 0.25, which shows as 25 percent. Math.Max guards
            // against a zero size.
            double fraction = (double)current.FileDone / Math.Max(1, current.Spec.Size);
            SetModelChip(current.Spec, "\uE896", "AccentTextFillColorPrimaryBrush", Ui.Text("StatusDownloading", (int)(fraction * 100)));
            row.Progress.Value = fraction;
            row.Progress.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Runs while _loading is true, so checking the radio here saves nothing. Any mode other than
    /// the two preload modes shows as on demand.
    /// </summary>
    private void FillResidency()
    {
        RadioButton choice = _host.Settings.Residency switch
        {
            ResidencyMode.CleanupResident => ResidencyCleanup,
            ResidencyMode.BothResident => ResidencyBoth,
            _ => ResidencyOnDemand,
        };
        choice.IsChecked = true;
    }

    /// <summary>
    /// Checked fires only for the radio that became checked, so each change saves once.
    /// </summary>
    private void Residency_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        _host.Settings.Residency = sender == ResidencyBoth ? ResidencyMode.BothResident
            : sender == ResidencyCleanup ? ResidencyMode.CleanupResident : ResidencyMode.OnDemand;
        _host.Save();
        // The host's response is started and not awaited.
        _ = _host.ResidencyChangedAsync();
    }

    // ---- 录音 ----

    private static readonly int[] KeepCounts = [5, 10, 20, 50, 100, 200];
    /// <summary>
    /// The count used when recordings are kept again. It holds the last positive KeepTakes and
    /// starts at 20.
    /// </summary>
    private int _keepCount = 20;

    /// <summary>
    /// A KeepTakes of zero or less means keep nothing. Otherwise KeepAudio chooses between keeping
    /// audio and keeping text only.
    /// </summary>
    private void FillRecordings()
    {
        AppSettings settings = _host.Settings;
        if (settings.KeepTakes > 0)
        {
            _keepCount = settings.KeepTakes;
        }
        (settings.KeepTakes <= 0 ? KeepNone : settings.KeepAudio ? KeepAll : KeepText).IsChecked = true;
        UpdateKeepControls();
    }

    private void FillKeepCounts()
    {
        bool wasLoading = _loading;
        _loading = true;
        KeepCountBox.Items.Clear();
        // A saved count missing from the preset list is merged in and sorted. A count of 30 gives
        // 5, 10, 20, 30, 50, 100, 200 with 30 selected.
        foreach (int count in KeepCounts.Append(_keepCount).Distinct().Order())
        {
            KeepCountBox.Items.Add(new ComboBoxItem { Content = Ui.Text("KeepCountItem", count), Tag = count });
            if (count == _keepCount)
            {
                KeepCountBox.SelectedIndex = KeepCountBox.Items.Count - 1;
            }
        }
        _loading = wasLoading;
    }

    private void UpdateKeepControls()
    {
        bool none = KeepNone.IsChecked == true;
        KeepCountBox.IsEnabled = !none;
        KeepNoneNote.Visibility = none ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>按所选的保留方式保存设置。</summary>
    private void Keep_Checked(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        AppSettings settings = _host.Settings;
        if (sender == KeepNone)
        {
            // Keep-nothing stores a zero count and sets KeepAudio back to true. _keepCount is left
            // alone for later.
            settings.KeepTakes = 0;
            settings.KeepAudio = true;
        } else
        {
            // Otherwise the remembered count comes back, and KeepAll decides whether audio is
            // kept.
            settings.KeepTakes = _keepCount;
            settings.KeepAudio = sender == KeepAll;
        }
        _host.Save();
        UpdateKeepControls();
    }

    private void KeepCount_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || KeepCountBox.SelectedItem is not ComboBoxItem { Tag: int count })
        {
            return;
        }
        _keepCount = count;
        if (KeepNone.IsChecked != true)                 // 选了“不保留”时只记下数目，重新保留时再用
        {
            _host.Settings.KeepTakes = count;
            _host.Save();
        }
    }

    private void OpenTakes_Click(object sender, RoutedEventArgs e) => OpenFolder(_host.Paths.TakesDir);

    /// <summary>开源许可声明随程序一起安装在这个文件夹里。</summary>
    private void OpenNotices_Click(object sender, RoutedEventArgs e) => OpenFolder(_host.Paths.LicensesDir);

    /// <summary>打开版本记录。</summary>
    private void OpenVersions_Click(object sender, RoutedEventArgs e) => _host.OpenVersionHistory();

    /// <summary>分享文案和分享按钮随界面语言变化。</summary>
    private void FillShare()
    {
        // The {url} placeholder of the localized text is replaced with ShareLink.
        ShareNote.Text = Ui.Text("ShareText").Replace("{url}", ShareLink);
        ShareButtons.Children.Clear();
        // The share targets depend on the interface language, and the copy button always comes
        // last.
        foreach (ShareTarget target in ShareTarget.For(Ui.Current))
        {
            ShareButtons.Children.Add(ShareButton(target.Name, ShareLogo(target), () => OpenShare(target)));
        }
        ShareButtons.Children.Add(ShareButton(Ui.Text("ShareCopy"), logo: null, ShareCopy));
    }

    private static Button ShareButton(string text, UIElement? logo, Action click)
    {
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        if (logo is not null)
        {
            content.Children.Add(logo);
        }
        content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        var button = new Button { Content = content, Margin = new Thickness(0, 0, 8, 8), MinWidth = 88 };
        AutomationProperties.SetName(button, text);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// A share target's logo, drawn from its path data; a target without path data gets a
    /// coloured square with "in" on it.
    /// </summary>
    private static UIElement ShareLogo(ShareTarget target)
    {
        FrameworkElement inner;
        // An empty Logo means there is no path data. The square takes the target's colour, or the
        // default colour value when it has none.
        if (target.Logo.Length == 0)
        {
            inner = new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(Paint.Rgb(target.Color.GetValueOrDefault())),
                Child = new TextBlock
                {
                    Text = "in", Foreground = System.Windows.Media.Brushes.White, FontWeight = FontWeights.Bold,
                    FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
        } else
        {
            var path = new System.Windows.Shapes.Path { Data = Geometry.Parse(target.Logo), Width = 24, Height = 24 };
            // A target without its own colour uses the theme's primary text brush, so the logo
            // follows light and dark themes.
            if (target.Color is { } color)
            {
                path.Fill = new SolidColorBrush(Paint.Rgb(color));
            } else
            {
                path.SetResourceReference(Shape.FillProperty, "TextFillColorPrimaryBrush");
            }
            inner = path;
        }
        // Drawn at 24 and scaled down to 16.
        return new Viewbox
        {
            Child = inner, Width = 16, Height = 16,
            Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
        };
    }

    private void OpenShare(ShareTarget target)
    {
        // The target builds its posting page from the localized share text, its {url} filled in.
        string page = target.PostPage(Ui.Text("ShareText").Replace("{url}", ShareLink));
        try
        {
            Process.Start(new ProcessStartInfo(page) { UseShellExecute = true })?.Dispose();
        }
        catch (Win32Exception error)
        {
            _host.Log($"share {target.Key}: {error.Message}");
            // Only a failed launch is reported in the status line. A successful launch shows
            // nothing.
            ShowShareStatus(false, "ShareOpenFailed");
        }
    }

    private void ShareCopy()
    {
        bool done = false;
        // Another application may hold the clipboard for a moment; a few short retries cover that.
        for (int attempt = 0; attempt < 3 && !done; attempt++)
        {
            try
            {
                Clipboard.SetText(Ui.Plain(ShareNote.Text));
                done = true;
            }
            catch (COMException)
            {
                // Sleeps on the UI thread between attempts. Three failures add up to 180 ms before
                // the failure message shows.
                Thread.Sleep(60);
            }
        }
        ShowShareStatus(done, done ? "ShareCopied" : "ShareCopyFailed");
    }

    /// <summary>
    /// A failed copy must be just as visible as a successful one. Hides on its own after a few
    /// seconds rather than staying.
    /// </summary>
    private void ShowShareStatus(bool ok, string key)
    {
        ShareStatus.Text = Ui.Text(key);
        ShareStatus.SetResourceReference(TextBlock.ForegroundProperty,
            ok ? "SystemFillColorSuccessBrush" : "SystemFillColorCriticalBrush");
        ShareStatus.Visibility = Visibility.Visible;
        // Each message replaces the previous timer, so the latest message always gets its own full
        // five seconds.
        _shareTimer?.Stop();
        _shareTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _shareTimer.Tick += (_, _) => { _shareTimer?.Stop(); ShareStatus.Visibility = Visibility.Collapsed; };
        _shareTimer.Start();
    }

    /// <summary>
    /// Null until the first status message is shown.
    /// </summary>
    private DispatcherTimer? _shareTimer;

    /// <summary>
    /// Opens the support page in the interface's language where one exists.
    /// </summary>
    private void Support_Click(object sender, RoutedEventArgs e)
    {
        string page;
        // Chinese, Japanese and Korean interfaces get a language folder in the support address.
        // Every other language gets the root support page.
        string prefix = Ui.Current switch
        {
            Ui.Lang.ZhHans => "zh-hans/", Ui.Lang.ZhHant => "zh-hant/",
            Ui.Lang.Ja => "ja/", Ui.Lang.Ko => "ko/", _ => "",
        };
        page = "https://dictation.example/" + prefix + "support/";
        try
        {
            Process.Start(new ProcessStartInfo(page) { UseShellExecute = true })?.Dispose();
        }
        catch (Win32Exception error)
        {
            _host.Log($"open {page}: {error.Message}");
        }
    }

    /// <summary>The interface languages; the first entry follows Windows.</summary>
    private static readonly (string? Tag, string Label)[] Languages =
    [
        (null, ""),
        ("zh-Hans", "简体中文"), ("zh-Hant", "繁體中文"),
        ("ja", "日本語"), ("ko", "한국어"), ("en", "English"),
    ];
}
