using Weldevo.Core.Models;
using Weldevo.Core.Pipeline;

namespace Weldevo.App;

/// <summary>
/// What the Settings flow needs from the app, and nothing more. Naming the surface
/// makes it an explicit boundary; the host still performs the applying, it just says
/// what it is applying.
/// </summary>
internal interface ISettingsHost
{
    AppSettings Settings { get; }
    AppPaths Paths { get; }

    /// <summary>Activation and residency state for the panel's Models view.</summary>
    ModelStore Models { get; }

    void Save();

    /// <summary>Mid-change job: hotkeys off while keys are recorded, re-registered after.</summary>
    void SuspendHotkeys();
    void ResumeHotkeys();

    /// <summary>Per-mode failures of the hotkeys the platform cannot register; empty when all taken.</summary>
    IReadOnlyDictionary<DictationMode, int> HotkeyFailures { get; }

    /// <summary>
    /// Registers the enabled keys and reports whether every one was taken, with the
    /// failures per mode.
    /// </summary>
    (bool Ok, IReadOnlyDictionary<DictationMode, int> Failures) TryHotkeys(
        Dictionary<DictationMode, HotkeySetting> next, IReadOnlyCollection<DictationMode> changed);

    void LanguageChanged();

    /// <summary>Reload speech residency after a settings change, awaited (not fire-and-forget).</summary>
    Task ResidencyChangedAsync();

    /// <summary>The shared download service.</summary>
    ModelDownloadService Downloads { get; }
    Task CleanupModelChangedAsync(string key);

    /// <summary>Same sink the whole app logs to.</summary>
    void Log(string message);

    void OpenVersionHistory();

    void CancelKeyChanged();
    void AppearanceChanged();
    CudaService? Cuda { get; }
    UpdateService? Updates { get; }
    HardwareSurveyService? Survey { get; }
    Task UpgradeAsync();
}
