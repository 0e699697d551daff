/*
 * Start builds the app in dependency order. Settings come first (folder moves, autostart, preset
 * words, language), then the model store and cleanup choice. Next come the VAD, CUDA service,
 * llama servers, residency host and engine preparation, then the tray, status presenter, downloads
 * and controller. Hotkeys, updates, survey, theme and the first window come last. Many lambdas
 * passed here read _settings or _controller when called, so they follow later changes. Controller
 * phase changes drive the presenter, engine preparation and the cancel key.
 */
using System.Diagnostics;
using System.IO;
using Weldevo.Core.Config;
using Weldevo.Core.Models;
using Weldevo.Core.Pipeline;
using Weldevo.Core.Vad;
using Weldevo.Engines;
using Weldevo.Windows;
using Microsoft.Win32;

namespace Weldevo.App;

/// <summary>
/// 启动：读设置，连起模型、引擎、托盘、热键和听写控制器，再按命令行和设置决定开哪个窗口。
/// </summary>
public partial class App
{
    private void Start()
    {
        // Without the job object a crash can leave llama-server running; startup continues anyway.
        if (!ChildProcessGuard.Enable())
            Log("job object not available: llama-server may outlive a crash");
        // Taken before anything writes the settings file (autostart default, preset words below).
        var firstRun = !File.Exists(_paths.SettingsFile);
        _settings = AppSettings.Load(_paths.SettingsFile);
        MoveSettingsFromOldName();
        AutostartByDefault();
        // 预置的词只补一次
        if (VocabularyPresets.ToAdd(_settings.VocabularySeeded, _settings.VocabularyPresetsVersion) is { } seed)
        {
            // Adds preset words not already present, ignoring case, and records presets version 2.
            _settings.Vocabulary = [.. _settings.Vocabulary, .. seed.Where(p => !_settings.Vocabulary.Contains(p, StringComparer.OrdinalIgnoreCase))];
            _settings.VocabularySeeded = true;
            _settings.VocabularyPresetsVersion = 2;
            try { _settings.Save(_paths.SettingsFile); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log("saving settings failed: " + e.Message); }
        }
        // 文件不存在 = 首次启动：把安装器（或命令行）带来的语言定下来
        if (firstRun)
        {
            Ui.Use(null);
            // The installer or command-line language is kept only if it is one of the five known
            // tags and differs from the language Ui.Use(null) picked.
            if (_languageArg is "zh-Hans" or "zh-Hant" or "ja" or "en" or "ko" && _languageArg != Ui.LanguageTag(Ui.Current))
                _settings.Language = _languageArg;
            _settings.Save(_paths.SettingsFile);
        }
        Ui.Use(_settings.Language);
        var config = DictationConfig.Load(_paths.ConfigFile);
        _models = new ModelStore(_paths.ModelDir(_settings), _paths.BundledModelDir, config.Models);
        // 还没挑过整理模型：照这台机器的显存挑
        if (_settings.CleanupModel is null)
        {
            // The first choice is made from the hardware assessment and saved, so later starts
            // keep it even if the hardware changes.
            _settings.CleanupModel = AssessHardware().CleanupKey;
            _settings.Save(_paths.SettingsFile);
            Log($"cleanup model: {_settings.CleanupModel} (by video memory)");
        }
        _models.CleanupKey = _settings.CleanupModel;
        // 上次挂起还没换上的那个接着挂起
        _models.PendingKey = _settings.CleanupPending;
        if (!Sandbox)
        {
            // 清掉放着不动太久的半截下载
            foreach (var path in _models.SweepStaleParts(DateTime.UtcNow))
                Log($"deleted a partial download untouched for {ModelStore.StalePart.TotalDays:F0} days: {path}");
            // Verification runs in the background and is not awaited.
            _ = VerifyUnstampedModelsAsync(_models);
        }
        // 识别引擎放哪：设置里指定了就听它，没指定按显卡档次走
        var hw = AssessHardware();
        var tier = hw.Tier;
        // AsrOnCpu true forces AsrOnCpu, false forces BothOnGpu, and unset leaves the choice to
        // startPlan.
        var forced = _settings.AsrOnCpu is { } cpu ? cpu ? StartPlan.AsrOnCpu : StartPlan.BothOnGpu : (StartPlan?)null;
        Log("models at the start key: " + (forced is { } f ? $"{f} (settings.json)"
            : tier >= HardwareTier.Usable ? "by the video memory free at each start key"
            : "as 2.3.0 (recognition on the GPU)"));
        _vad = new SileroVadModel(_models.PathOf(ModelRoles.Vad));
        _cuda = new CudaService(_paths, Log, Dispatcher);
        // 更新时留下的 CUDA 备份收回来
        _cuda.AdoptFromUpdateBackup();
        // When the CUDA build becomes ready, the build is resolved again and preparation restarts;
        // the getter from PickLlamaBuild then returns the new target.
        _cuda.BecameReady += () => { _llamaTarget = ResolveLlamaBuild(); _prep?.Kick(); };
        WireCudaNotices(_cuda);
        var gpuReady = new FirstRunState(Path.Combine(_paths.DataDir, "gpu-ready.json"), HardwareProbe.DisplayDriverVersions());
        // 停引擎用 Ctrl+C，让服务器自己退出、释放显存
        var servers = new LlamaServerHost(new(
            _paths.LlamaServerExe(_settings),
            _models.PathOf(ModelRoles.Asr), _models.PathOf(ModelRoles.AsrMmproj), _models.CleanupPath,
            TimeSpan.FromSeconds(config.LoadTimeoutSeconds), PickLlamaBuild(), gpuReady,
            () => _models.CleanupPath), new ConsoleCtrlCStopper());
        _servers = servers;
        // Residency is read through a lambda, so a changed setting applies on the next
        // ApplyModeAsync.
        _resident = new(servers, () => _settings.Residency);
        // The idle test reads the controller phase; before the controller exists it returns false.
        _prep = new(servers, _models, config, name => Path.Combine(_paths.DataDir, name), Log,
            () => _controller?.Phase == DictationPhase.Idle);
        var prewarmer = new FileCachePrewarmer(() => new[] { _models.PathOf(ModelRoles.Asr), _models.PathOf(ModelRoles.AsrMmproj), _models.CleanupPath });
        var takes = new TakeStore(_paths.TakesDir, TimeProvider.System, () => new RetentionPolicy(_settings.KeepTakes, _settings.KeepAudio));
        _clipboard = new();
        _overlay = new OverlayWindow(Bindings, () => _controller?.ListeningAudio)
            { CancelKey = () => _settings.CancelKey.ToBinding(), OpenStats = OpenStats };
        _tray = new(
            mode => Run(c => c.RedoLastAsync(mode, copy: true)),
            RedoKey, () => OpenWelcome(), OpenVersionHistory, OpenStats, OpenSettings,
            () => Process.Start(new ProcessStartInfo(_paths.DataDir) { UseShellExecute = true }),
            () => _ = ExitAsync(),
            ToggleHotkeyPause);
        Ui.RedoKey = RedoKey;
        ShowTrayIconOnTaskbar();
        _stats = new(Path.Combine(_paths.DataDir, "stats.json"),
            // 阶梯表随程序发布
            Path.Combine(_paths.ProgramDir, "books", "ladders.json"),
            _settings, () => ((ISettingsHost)this).Save(), Log);
        var presenter = new StatusPresenter(Dispatcher, _overlay, _tray, Log, RedoTip, AmendNotice, _stats, CudaPendingHint);
        _downloads = CreateDownloads(_models, _tray);
        // 模型都下完了再去下 CUDA 版
        _downloads.Completed += _cuda.ModelsReady;
        IRecorder recorder  = new WasapiRecorder(() => _settings.MicrophoneId);
        IClipboard clipboard = _clipboard;
        IPasteKeys paste = new WindowsPasteKeys();
        IStatusSink sink = presenter;
        Func<bool> livePreview = () => _settings.LivePreview;
        _sink = sink;
        // 识别引擎的起动计划：设置里指定了就听它；高档显卡全放在 GPU 上；
        // 其余的常驻指定了就按档次定，自动就看这一刻的空余显存
        Func<StartPlan> startPlan = () =>
        {
            if (forced is { } plan) return plan;
            // Above Usable (HardwareTier is declared best first), recognition stays resident. At
            // Usable or below with a fixed residency, Usable splits and lower tiers stay resident.
            if (tier < HardwareTier.Usable) return StartPlan.BothOnGpu;
            if (_settings.Residency != ResidencyMode.OnDemand)
                return tier == HardwareTier.Usable ? StartPlan.AsrOnCpu : StartPlan.BothOnGpu;
            long? freeMiB = null;
            try { freeMiB = hw.Gpu is { } g ? HardwareProbe.FreeVideoMemoryBytes(g) / 1048576 : null; }
            catch (Exception e) when (e is not OutOfMemoryException) { Log("free video memory: " + e.Message); }
            var asrMiB = (FileSize(_models.PathOf(ModelRoles.Asr)) + FileSize(_models.PathOf(ModelRoles.AsrMmproj))) / 1048576;
            var cleanupMiB = FileSize(_models.CleanupPath) / 1048576;
            var chosen = StartPlanner.Choose(freeMiB, asrMiB, cleanupMiB);
            Log($"start key: {freeMiB?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "?"} MiB video memory free → {chosen}");
            return chosen;
        };
        // The controller reads vocabulary, numerals, recognition language and UI language through
        // lambdas on each use, and reaches the engines through _prep.Yielding(_resident).
        _controller = new(config, () => Vocabulary.Normalize(_settings.Vocabulary),
            new(recorder,
                new SpeechDetector(_vad, config.Vad),
                _prep.Yielding(_resident),
                clipboard, paste, sink, _models, prewarmer, takes, TimeProvider.System, startPlan, livePreview),
            ChineseConverter, () => _settings.ArabicNumerals, LoadSimplifier(),
            () => _settings.RecognitionLanguage,
            () => Ui.Current is Ui.Lang.ZhHans or Ui.Lang.ZhHant or Ui.Lang.Ja);
        _controller.PhaseChanged += presenter.PhaseChanged;
        // 听写回到空闲就接着准备引擎
        var prep = _prep;
        _controller.PhaseChanged += phase => { if (phase == DictationPhase.Idle) prep.Kick(); };
        _downloads.AsrBecameReady += prep.Kick;     // 转写模型下完就开始准备
        _downloads.Completed += prep.Kick;          // 全下完了再来一次，准备的是整理模型
        _hotkeys = new();
        _hotkeys.Pressed += mode => Run(c => c.PressAsync(mode));
        _hotkeys.CancelPressed += () => Run(c => c.CancelAsync());
        // 听写进行中才让取消键生效
        _controller.PhaseChanged += phase => _hotkeys?.CancelArmed = phase != DictationPhase.Idle;
        _hotkeys.RedoPressed += mode =>
        {
            Run(c => c.RedoLastAsync(mode, copy: false));
            // 记下用过重做键
            Dispatcher.BeginInvoke(() => { if (!_settings.RedoUsed) { _settings.RedoUsed = true; ((ISettingsHost)this).Save(); } });
        };
        // Runs before RegisterHotkeys, which reads the _tellUpgrade it sets.
        NoteVersion();
        if (Sandbox) Log("sandbox: no dictation keys, no update check, no first-run preparation, survey never sent");
        else { RegisterHotkeys(); StartUpdates(); }
        StartSurvey();
        Theme.Preference = _settings.Appearance;
        ApplyThemeMode();
        // 系统深浅色切换时跟着换
        SystemEvents.UserPreferenceChanged += (_, _) => Dispatcher.BeginInvoke(() => { ApplyThemeMode(); _tray?.ThemeChanged(); });
        Log($"started; models ready: {_models.AllReady()}");
        if (!Sandbox)
        {
            // A download started in an earlier run resumes, and engine preparation starts at once.
            _downloads.ResumeIfStarted();
            _ = OfferCommunityAsync();
            prep.Kick();
        }
        // Command-line flags come first. Otherwise the welcome opens when setup isn't done, or
        // when models are missing and no download source was chosen.
        if (_versionsArg) OpenVersionHistory();
        else if (_settingsArg is { } sp) { SettingsWindow.StartPage = sp; OpenSettings(); }
        else if (_welcomeArg is { } wp) OpenWelcome(wp);
        else if (!_settings.WelcomeDone || (!_models.AllReady() && _settings.DownloadSource is null))
            OpenWelcome();
    }
}
