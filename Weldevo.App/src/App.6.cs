using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Weldevo.App;
using Weldevo.Core.Config;
using Weldevo.Core.Llm;
using Weldevo.Core.Models;
using Weldevo.Core.Pipeline;
using Weldevo.Core.Text;
using Weldevo.Engines;
using Weldevo.Core.Vad;
using Weldevo.Windows;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Windows;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;

namespace Weldevo.App;

public partial class App : Application, ISettingsHost
{
    const string ShowSettingsEvent = @"Local\Weldevo.ShowSettings";
    [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int processId);

    readonly AppPaths _paths = new();
    AppSettings _settings = new();
    Mutex? _single;
    string? _languageArg;
    EventWaitHandle? _showSettings;
    GlobalHotkeys? _hotkeys;
    WindowsClipboard? _clipboard;
    SileroVadModel? _vad;
    TrayIcon? _tray;
    OverlayWindow? _overlay;
    SettingsWindow? _settingsWindow;
    VersionWindow? _versionWindow;
    bool _versionsArg;
    bool _tellUpgrade;
    WelcomeWindow? _welcomeWindow;
    ModelDownloadService? _downloads;
    int? _welcomeArg;
    int? _settingsArg;
    DictationController? _controller;
    ResidentServerHost? _resident;
    FirstRunPrep? _prep;
    ModelStore? _models;
    IReadOnlyDictionary<DictationMode, int> _hotkeyFailures = NoFailures;
    static readonly IReadOnlyDictionary<DictationMode, int> NoFailures =
        new Dictionary<DictationMode, int>();
    readonly Dictionary<ChineseScript, ScriptConverter> _converters = [];
    readonly object _logLock = new();


    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _single = new Mutex(true, @"Local\Weldevo.SingleInstance", out bool first);
        if (!first)
        {
            // Tell the running instance to open its settings so a repeated
            // launch is visible rather than silent. The event is created by
            // that instance; if it is not up yet there is nothing to wake.
            try
            {
                using var show = EventWaitHandle.OpenExisting(ShowSettingsEvent);
                // The running instance is in another process and may not be
                // foreground, so Windows would refuse it the window.
                AllowSetForegroundWindow(-1);
                show.Set();
            }
            catch (WaitHandleCannotBeOpenedException) { }
            Shutdown();
            return;
        }
        _showSettings = new EventWaitHandle(false, EventResetMode.AutoReset,
            ShowSettingsEvent);
        ThreadPool.RegisterWaitForSingleObject(_showSettings, (_, _) =>
            Dispatcher.BeginInvoke((Action)OpenMain), null, -1, false);

        // --welcome / --settings             -- open the welcome / settings window on its first page
        // --welcome:2 / --settings:2         -- open it on that page, counted from 1
        foreach (string a in e.Args)
        {
            if (a.StartsWith("--welcome", StringComparison.OrdinalIgnoreCase))
            {
                _welcomeArg = int.TryParse(a.AsSpan(a.IndexOf(':') + 1), out int n) &&
                              a.Contains(':') ? n - 1 : 0;
            }
            else if (a.StartsWith("--settings", StringComparison.OrdinalIgnoreCase))
            {
                _settingsArg = int.TryParse(a.AsSpan(a.IndexOf(':') + 1), out int n) &&
                               a.Contains(':') ? n - 1 : 0;
            }
            else if (a.Equals("--versions", StringComparison.OrdinalIgnoreCase))
            {
                _versionsArg = true;
            }
            // A language tag, taken as the user's choice on the first run.
            else if (a.StartsWith("--language=", StringComparison.OrdinalIgnoreCase))
            {
                _languageArg = a["--language=".Length..];
            }
        }

        List<string> moved = _paths.MoveFromOldName();
        Directory.CreateDirectory(_paths.DataDir);
        moved.ForEach(Log);

        DispatcherUnhandledException += (_, ev) =>
        {
            Log($"ui exception: {ev.Exception}");
            ev.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, ev) =>
            Log($"fatal: {ev.ExceptionObject}");
        TaskScheduler.UnobservedTaskException += (_, ev) =>
        {
            Log($"task exception: {ev.Exception}");
            ev.SetObserved();
        };

        try
        {
            Start();
        }
        catch (Exception ex)
        {
            Log($"startup failed: {ex}");
            MessageBox.Show(ex.Message, "Weldevo", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    // The build llama-server runs from, by what this computer's GPU supports. The CUDA
    // build is only offered where the card's backend is CUDA and that build is installed;
    // otherwise the Vulkan build is used. A folder the user configured keeps winning.
    Task<LlamaTarget>? PickLlamaBuild()
    {
        if (_settings.LlamaServerDir != null || !File.Exists(_paths.LlamaVulkanExe))
        {
            Log("llama-server: " + _paths.LlamaServerExe(_settings));
            return null;
        }
        return Task.Run(async () =>
        {
            HardwareAssessment hardware = AssessHardware();
            LlamaTarget target = await LlamaTargets.ResolveAsync(
                hardware.Backend == GpuBackend.Cuda && File.Exists(_paths.LlamaCudaExe)
                    ? _paths.LlamaCudaExe : null,
                _paths.LlamaVulkanExe,
                hardware.Gpu?.Name,
                LlamaTargets.ListDevicesAsync).ConfigureAwait(false);
            Log("llama-server: " + target.ServerExe +
                (target.Device == null ? "" : " --device " + target.Device) +
                " (" + target.Why + ")");
            return target;
        });
    }

    // The install is card-neutral: every choice about this hardware is made here, from the
    // same assessment the picker reads off the GPU.
    HardwareAssessment AssessHardware()
    {
        try { return HardwareProbe.Assess(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log("hardware probe failed: " + ex.Message);
            return new HardwareAssessment(HardwareTier.CpuOnly, null, GpuBackend.Unusable, false);
        }
    }

    void MoveSettingsFromOldName()
    {
        // Folders the user set under the old data directory are pointed at the new one,
        // so they are not lost once the settings are rewritten.
        string? server = LegacyFolders.Repoint(_settings.LlamaServerDir, AppPaths.OldDataDir,
            _paths.DataDir);
        string? model = LegacyFolders.Repoint(_settings.ModelDir, AppPaths.OldDataDir,
            _paths.DataDir);
        if (server != _settings.LlamaServerDir || model != _settings.ModelDir)
        {
            Log("settings: folders moved to " + _paths.DataDir);
            _settings.LlamaServerDir = server;
            _settings.ModelDir = model;
            _settings.Save(_paths.SettingsFile);
        }
        try
        {
            // Logged, since a user who launches expecting the new entry and instead
            // gets the old name behind it has no other way to know which one ran.
            if (Autostart.MoveFromOldName())
                Log("autostart: entry moved to the new name");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.SecurityException)
        {
            Log("autostart: could not move the old entry: " + ex.Message);
        }
    }

    void Start()
    {
        // Every child llama-server this process spawns joins a kill-on-close job,
        // so a crash reaps them however the exit path below failed.
        if (!ChildProcessGuard.Enable())
            Log("job object not available: llama-server may outlive a crash");
        bool noSettingsFile = !File.Exists(_paths.SettingsFile);
        _settings = AppSettings.Load(_paths.SettingsFile);
        MoveSettingsFromOldName();
        if (!_settings.VocabularySeeded)
        {
            // A seed FILLS the list, it does not replace it: words the user typed
            // before their first save survive the upgrade.
            _settings.Vocabulary = [.. _settings.Vocabulary, .. VocabularyPresets.All
                .Where(p => !_settings.Vocabulary.Contains(p, StringComparer.OrdinalIgnoreCase))];
            _settings.VocabularySeeded = true;
            // Settings stay in memory when the disk refuses the write.
            try { _settings.Save(_paths.SettingsFile); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { Log("saving settings failed: " + ex.Message); }
        }

        if (noSettingsFile)
        {
            Ui.Use(null);
            // First run: a --language flag that differs from the system's language
            // is stored as the user's choice.
            if (_languageArg is "zh-Hans" or "zh-Hant" or "ja" or "en" &&
                _languageArg != Ui.LanguageTag(Ui.Current))
            {
                _settings.Language = _languageArg;
            }
            _settings.Save(_paths.SettingsFile);
        }
        Ui.Use(_settings.Language);

        DictationConfig config = DictationConfig.Load(_paths.ConfigFile);
        _models = new ModelStore(_paths.ModelDir(_settings), _paths.BundledModelDir, config.Models);
        // First run: the card decides the cleanup model, and the choice is
        // recorded so a later change of the card's reach is a decision, not drift.
        if (_settings.CleanupModel == null)
        {
            _settings.CleanupModel = AssessHardware().CleanupKey;
            _settings.Save(_paths.SettingsFile);
            Log("cleanup model: " + _settings.CleanupModel + " (by video memory)");
        }
        _models.CleanupKey = _settings.CleanupModel;
        VerifyUnstampedModelsAsync(_models);   // off the UI thread; hashes multi-GB files

        // Where the recognition model runs is decided here once: where video memory
        // does not hold both models the pipeline uses, speech moves to the CPU.
        // settings.json overriding it pins the choice, both directions.
        bool asrOnCpu = _settings.AsrOnCpu ?? AssessHardware().Tier == HardwareTier.LowVram;
        string mode = asrOnCpu
            ? "recognition by start key: F9 on the GPU; F7/F8 on the CPU, cleanup model loaded at the start key"
            : "recognition on the GPU";
        Log(mode + (_settings.AsrOnCpu == null ? " (by video memory)" : " (settings.json)"));

        _vad = new SileroVadModel(_models.PathOf("vad"));
        var firstRun = new FirstRunState(
            Path.Combine(_paths.DataDir, "gpu-ready.json"),
            HardwareProbe.DisplayDriverVersions());

        // The cleanup model's path is read again at each start, so a model chosen
        // later in the settings is the one loaded.
        var llamaHost = new LlamaServerHost(new LlamaServerOptions(
            ServerExe: _paths.LlamaServerExe(_settings),
            AsrModelPath: _models.PathOf("asr"),
            AsrMmprojPath: _models.PathOf("asr_mmproj"),
            CleanupModelPath: _models.CleanupPath,
            LoadTimeout: TimeSpan.FromSeconds(config.LoadTimeoutSeconds),
            Build: PickLlamaBuild(),
            DeviceArgs: firstRun,
            () => _models.CleanupPath), new ConsoleCtrlCStopper());
        _resident = new ResidentServerHost(llamaHost, () => _settings.Residency);
        _prep = new FirstRunPrep(llamaHost, _models, config,
            name => Path.Combine(_paths.DataDir, name), Log,
            () => _controller is { Phase: DictationPhase.Idle });
        var prewarmer = new FileCachePrewarmer(() =>
        [
            _models.PathOf("asr"), _models.PathOf("asr_mmproj"), _models.CleanupPath
        ]);
        var takes = new TakeStore(_paths.TakesDir, TimeProvider.System,
            () => new RetentionPolicy(_settings.KeepTakes, _settings.KeepAudio));
        _clipboard = new WindowsClipboard();

        _overlay = new OverlayWindow(Bindings);
        _tray = new TrayIcon(
            onRedoMode: mode => Run(c => c.RedoLastAsync(mode, announceDiscard: true)),
            redoKey: RedoKey,
            onSetupGuide: () => OpenWelcome(0), onVersionHistory: OpenVersionHistory,
            onSettings: OpenSettings,
            onHistory: () => Process.Start(
                new ProcessStartInfo(_paths.DataDir) { UseShellExecute = true }),
            onExit: () => ExitAsync());
        Ui.RedoKey = RedoKey;
        ShowTrayIconOnTaskbar();
        // One presenter drives both the overlay and the tray.
        var status = new StatusPresenter(Dispatcher, _overlay, _tray, Log, RedoTip);
        _downloads = CreateDownloads(_models, _tray);
        _controller = new DictationController(config,
            vocabulary: () => Vocabulary.Normalize(_settings.Vocabulary),
            services: new DictationServices(
                new WasapiRecorder(() => _settings.MicrophoneId),
                new SpeechDetector(_vad, config.Vad),
                _prep.Yielding(_resident),
                _clipboard, new WindowsPasteKeys(), status, _models, prewarmer, takes,
                TimeProvider.System, () => asrOnCpu),
            chineseConverter: ChineseConverter,
            arabicNumerals: () =>_settings.ArabicNumerals);
        _controller.PhaseChanged += status.PhaseChanged;
        FirstRunPrep prep = _prep;
        // Background preparation resumes whenever dictation is back to idle.
        _controller.PhaseChanged += phase =>
        {
            if (phase == DictationPhase.Idle)
                prep.Kick();
        };
        _downloads.AsrBecameReady += prep.Kick;
        _downloads.Completed += prep.Kick;

        _hotkeys = new GlobalHotkeys();
        _hotkeys.Pressed += mode => Run(c => c.PressAsync(mode));
        _hotkeys.RedoPressed += mode =>
        {
            Run(c => c.RedoLastAsync(mode, announceDiscard: false));
            Dispatcher.BeginInvoke(() =>
            {
                if (!_settings.RedoUsed)
                {
                    _settings.RedoUsed = true;
                    ((ISettingsHost)this).Save();
                }
            });
        };

        NoteVersion();
        RegisterHotkeys();
        ApplyThemeMode();
        SystemEvents.UserPreferenceChanged += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            // Re-read through ApplyThemeMode itself so the HighContrast check isn't
            // skipped (SystemEvents fires under high contrast too).
            ApplyThemeMode();
            _tray?.ThemeChanged();
        });
        Log($"started; models ready: {_models.AllReady()}");
        _downloads.ResumeIfStarted();
        prep.Kick();
        if (_versionsArg) { OpenVersionHistory(); return; }
        // open the window at the set page 
        if (_settingsArg is int sp) { SettingsWindow.StartPage = sp; OpenSettings(); }
        else if (_welcomeArg is int wp) OpenWelcome(wp);
        // Setup not finished, or models still missing with no download source chosen.
        else if (!_settings.WelcomeDone ||
                 (!_models.AllReady() && _settings.DownloadSource is null))
            OpenWelcome(0);
    }

    IReadOnlyDictionary<DictationMode, HotkeyBinding> Bindings() =>
        _settings.Hotkeys.ToDictionary(kv => kv.Key, kv => kv.Value.ToBinding());

    /// <summary>
    /// Asks Explorer, once per executable path, to show the tray icon on the taskbar
    /// rather than in the overflow, retrying with growing waits while the tray is not
    /// up yet. A success is remembered in the settings.
    /// </summary>
    void ShowTrayIconOnTaskbar()
    {
        if (Environment.ProcessPath is not { } exe ||
            _settings.TrayShownFor.Contains(exe, StringComparer.OrdinalIgnoreCase)) return;
        int[] waits = [1, 2, 5, 15, 60];   // covers a slow boot: the tray lives in explorer
        int attempt = 0;
        var timer = new System.Windows.Threading.DispatcherTimer
        { Interval = TimeSpan.FromSeconds(waits[0]) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (TrayPromotion.TryPromote(exe, Log))
            {
                _settings.TrayShownFor = [.. _settings.TrayShownFor, exe];
                ((ISettingsHost)this).Save();
            }
            else if (++attempt < waits.Length)
            {
                timer.Interval = TimeSpan.FromSeconds(waits[attempt]);
                timer.Start();
            }
        };
        timer.Start();
    }

    /// <summary>Display string of the mode's redo hotkey, even when the mode is off right
    /// now; null when the mode has no binding at all.</summary>
    string? RedoKey(DictationMode mode) =>
        _settings.Hotkeys.TryGetValue(mode, out var b) ? b.ToBinding().Redo?.ToString() : null;

    /// <summary>True for the first five times until the user has used redo; each
    /// true is counted and saved.</summary>
    bool RedoTip()
    {
        if (_settings.RedoUsed || _settings.RedoTipsShown >= 5) return false;
        _settings.RedoTipsShown++;
        ((ISettingsHost)this).Save();
        return true;
    }

    void RegisterHotkeys()
    {
        var bindings = Bindings();
        IReadOnlyDictionary<DictationMode, int> failed = _hotkeys!.Register(bindings);
        _hotkeyFailures = failed;
        foreach (var (mode, error) in failed)
        {
            Log($"hotkey {bindings[mode]} for {mode} not registered (error {error})");
            _tray!.Notify(Ui.HotkeyTaken(bindings[mode].ToString()));
        }
        // With every key armed, the start notice lists them; after an upgrade it
        // announces the new version instead.
        if (failed.Count == 0 && _tellUpgrade)
        {
            _tellUpgrade = false; // told once, not on every subsequent launch
            string version = typeof(App).Assembly.GetName().Version!.ToString(3);
            _tray!.Notify(new Ui.Notice(Ui.Text("UpgradedTitle", version),
                Ui.Text("UpgradedBody"), false), OpenVersionHistory);
        }
        else if (failed.Count == 0)
            _tray!.Notify(Ui.Started(string.Join(" / ",
                bindings.Values.Select(static b => b.ToString()))));
    }

    void Run(Func<DictationController, Task> action)
    {
        DictationController? controller = _controller;
        if (controller == null) return;
        Task.Run(async () =>
        {
            try { await action(controller).ConfigureAwait(false); }
            catch (Exception ex) { Log($"action failed: {ex}"); }
        });
    }

    async Task VerifyUnstampedModelsAsync(ModelStore store)
    {
        foreach (ModelSpec spec in store.Missing().ToList())
        {
            string path = store.PathOf(spec);
            if (!File.Exists(path) || new FileInfo(path).Length != spec.Size)
            {
                Log($"model missing: {spec.Key} ({path})");
                continue;
            }
            Log("verifying " + spec.File + " …");
            bool ok = await Task.Run(() => store.VerifyAsync(spec)).ConfigureAwait(false);
            Log(ok ? "verified " + spec.File : "HASH MISMATCH: " + spec.File + " (not used)");
        }
    }

    void ApplyThemeMode()
    {
        ThemeMode desired = Theme.HighContrast
            ? ThemeMode.System
            : (Theme.AppsUseLightTheme ? ThemeMode.Light : ThemeMode.Dark);
        if (ThemeMode != desired) ThemeMode = desired;
    }
}
