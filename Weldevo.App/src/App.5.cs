using System.IO;
using Weldevo.Core.Config;
using Weldevo.Core.Models;
using Weldevo.Core.Pipeline;
using Weldevo.Windows;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Windows;

namespace Weldevo.App;

public partial class App
{
    AppSettings ISettingsHost.Settings => _settings;
    AppPaths ISettingsHost.Paths => _paths;
    ModelStore? ISettingsHost.Models => _models;
    IReadOnlyDictionary<DictationMode, int> ISettingsHost.HotkeyFailures => _hotkeyFailures;

    void ISettingsHost.Save()
    {
        try { _settings.Save(_paths.SettingsFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Log("saving settings failed: " + ex.Message); }
    }

    void ISettingsHost.SuspendHotkeys()
    {
        // Registering nothing releases the held combinations, so pressing the
        // key the user is about to rebind does not start dictation.
        _hotkeys?.Register(new Dictionary<DictationMode, HotkeyBinding>());
    }

    void ISettingsHost.ResumeHotkeys()
    {
        if (_hotkeys != null) _hotkeyFailures = _hotkeys.Register(Bindings());
    }

    (bool Applied, IReadOnlyDictionary<DictationMode, int> Failed) ISettingsHost.TryHotkeys(
        Dictionary<DictationMode, HotkeySetting> next, IReadOnlyCollection<DictationMode> changed)
    {
        if (_hotkeys == null) return (false, NoFailures);
        IReadOnlyDictionary<DictationMode, int> failed = _hotkeys.Register(
            next.ToDictionary(kv => kv.Key, kv => kv.Value.ToBinding()));
        // Refusing a busy combination must not break the working one: the old
        // bindings go back first, and the refused mode stays on its old key.
        if (changed.Any(failed.ContainsKey))
        {
            _hotkeyFailures = _hotkeys.Register(Bindings());
            Log("hotkeys not changed: " + string.Join(", ",
                failed.Select(f => $"{next[f.Key].ToBinding()} (error {f.Value})")));
            return (false, failed);
        }
        _settings.Hotkeys = next;
        ((ISettingsHost)this).Save();
        _hotkeyFailures = failed;
        _tray?.Refresh();
        Log("hotkeys: " + string.Join(", ", Bindings().Select(b => $"{b.Key}={b.Value}")));
        return (true, failed);
    }

    void ISettingsHost.LanguageChanged()
    {
        Ui.Use(_settings.Language);
        // Switching the language alone does not redraw text already on screen.
        Loc.Instance.Refresh();
        _tray?.Refresh();
    }

    Task ISettingsHost.ResidencyChangedAsync()
    {
        Log($"residency: {_settings.Residency}");
        ResidentServerHost? resident = _resident;
        return resident == null ? Task.CompletedTask : Task.Run(resident.ApplyModeAsync);
    }

    ModelDownloadService? ISettingsHost.Downloads => _downloads;

    async Task ISettingsHost.CleanupModelChangedAsync(string key)
    {
        _settings.CleanupModel = key;
        _settings.Save(_paths.SettingsFile);
        _models!.CleanupKey = key;
        Log($"cleanup model: {key} (chosen in the settings)");
        // Free the current copy's memory before the new file is read into RAM,
        // not only after the server restarts on the other one.
        if (_resident is { } resident)
            await Task.Run(() => resident.ReleaseAsync(Weldevo.Core.Llm.ServerRole.Cleanup));
        await _downloads!.CleanupChangedAsync();
        _prep?.Kick();
    }

    void ISettingsHost.Log(string message) => Log(message);
}
