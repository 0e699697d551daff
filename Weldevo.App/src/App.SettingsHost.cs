/*
 * Implements ISettingsHost over the App fields, so windows given the App can read settings and
 * models and apply changes. Changes include hotkey trials with rollback, language and theme
 * refresh, residency, and switching the cleanup model. A cleanup switch either stays pending until
 * the chosen model is downloaded or takes effect at once. SwapInPendingAsync later completes a
 * pending switch through the same method.
 */
using System.IO;
using Weldevo.Core.Config;
using Weldevo.Core.Llm;
using Weldevo.Core.Models;
using Weldevo.Core.Pipeline;
using Weldevo.Core.Update;
using Weldevo.Windows;

namespace Weldevo.App;

/// <summary>
/// <see cref="ISettingsHost"/> 的实现：设置窗口通过它读写设置、改热键、换模型、升级。
/// </summary>
public partial class App
{
    AppSettings ISettingsHost.Settings => _settings;
    AppPaths ISettingsHost.Paths => _paths;
    ModelStore ISettingsHost.Models => _models!;
    IReadOnlyDictionary<DictationMode, int> ISettingsHost.HotkeyFailures => _hotkeyFailures;

    void ISettingsHost.Save()
    {
        // Save failures are logged, not thrown, so callers in event handlers keep running.
        try { _settings.Save(_paths.SettingsFile); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log("saving settings failed: " + e.Message); }
    }

    void ISettingsHost.CancelKeyChanged()
    {
        if (_hotkeys is not null && !Sandbox) _hotkeys.CancelKey = _settings.CancelKey.ToBinding();
        Log($"cancel key: {_settings.CancelKey.ToBinding()}");
    }

    void ISettingsHost.SuspendHotkeys()
    {
        // Registering an empty set drops every mode hotkey; ResumeHotkeys registers the saved set
        // again.
        _hotkeys?.Register(new Dictionary<DictationMode, HotkeyBinding>());
    }

    void ISettingsHost.ResumeHotkeys()
    {
        if (_hotkeys is not null) _hotkeyFailures = _hotkeys.Register(Bindings());
    }

    (bool Ok, IReadOnlyDictionary<DictationMode, int> Failures) ISettingsHost.TryHotkeys(Dictionary<DictationMode, HotkeySetting> next, IReadOnlyCollection<DictationMode> changed)
    {
        if (_hotkeys is null) return (false, NoFailures);
        // The new set is registered as a trial. If any changed mode fails, the saved set is
        // registered again and nothing is saved. Failures on unchanged modes don't block the
        // change and are returned with it.
        var failures = _hotkeys.Register(next.ToDictionary(kv => kv.Key, kv => kv.Value.ToBinding()));
        if (changed.Any(failures.ContainsKey))
        {
            _hotkeyFailures = _hotkeys.Register(Bindings());   // 还原
            Log("hotkeys not changed: " + string.Join(", ", failures.Select(f => $"{next[f.Key].ToBinding()} (error {f.Value})")));
            return (false, failures);
        }
        _settings.Hotkeys = next;
        ((ISettingsHost)this).Save();
        _hotkeyFailures = failures;
        _tray?.Refresh();
        Log("hotkeys: " + string.Join(", ", Bindings().Select(b => $"{b.Key}={b.Value}")));
        return (true, failures);
    }

    void ISettingsHost.LanguageChanged()
    {
        Ui.Use(_settings.Language);
        Loc.Instance.Refresh();
        _tray?.Refresh();
    }

    void ISettingsHost.AppearanceChanged()
    {
        Theme.Preference = _settings.Appearance;
        ApplyThemeMode();
    }

    Task ISettingsHost.ResidencyChangedAsync()
    {
        Log($"residency: {_settings.Residency}");
        // ApplyModeAsync runs on the thread pool.
        return _resident is { } resident ? Task.Run(resident.ApplyModeAsync) : Task.CompletedTask;
    }

    ModelDownloadService ISettingsHost.Downloads => _downloads!;
    CudaService ISettingsHost.Cuda => _cuda!;

    async Task ISettingsHost.CleanupModelChangedAsync(string key)
    {
        var m = _models!;
        var previousPending = m.Pending;          // 之前挂起的那个，null 就是没有
        var spec = m.AllSpecs.First(s => s.Key == key);
        // 要的那个还没下好、在用的能用：先挂起，下好了再换上
        if (key != m.CleanupKey && !m.IsReady(spec) && m.IsReady(m.Cleanup))
        {
            // Example: Q is in use and ready, and the user picks R, which isn't downloaded. R
            // becomes pending, Q stays in use, and R's download starts.
            m.PendingKey = key; _settings.CleanupPending = key; _settings.Save(_paths.SettingsFile);
            Log($"cleanup model: {key} pending (chosen in the settings); {m.CleanupKey} stays in use until it is in");
            await _downloads!.CleanupChangedAsync(announce: true);
        }
        else
        {
            // 直接换；换了模型就先放掉整理服务器
            var switchingEngine = key != m.CleanupKey;
            m.PendingKey = null; _settings.CleanupPending = null;
            _settings.CleanupModel = key; _settings.Save(_paths.SettingsFile);
            m.CleanupKey = key;
            Log($"cleanup model: {key} (chosen in the settings)");
            // The cleanup server is released only when the model actually changes.
            if (switchingEngine && _resident is { } r) await Task.Run(() => r.ReleaseAsync(ServerRole.Llm));
            // Picking the model that was already pending doesn't restart its download (previousPending.Key
            // equals key).
            await _downloads!.CleanupChangedAsync(announce: previousPending?.Key != key);
            _prep?.Kick();
        }
        // 原先挂起的那个没用上：删掉它的半截下载
        if (previousPending is not null && previousPending.Key != m.PendingKey && previousPending.Key != m.CleanupKey)
        {
            // Example: R was pending and the user picks S, which is ready. R is neither pending
            // nor in use now, so its partial download is deleted.
            try { m.DeletePart(previousPending); Log($"gave up the download of {previousPending.File}; its part is deleted"); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log($"deleting the part of {previousPending.File}: {e.Message}"); }
        }
    }

    // 挂起的那个下齐了就换上；返回被换下的那个
    private async Task<ModelSpec?> SwapInPendingAsync()
    {
        var m = _models!;
        // Nothing happens unless a pending model exists and its files are ready.
        if (m.Pending is not { } spec || !m.IsReady(spec)) return null;
        var old = m.Cleanup;
        // The pending model is ready, so this takes the direct branch. It becomes the cleanup
        // model, its download isn't restarted, and its files are kept.
        await ((ISettingsHost)this).CleanupModelChangedAsync(spec.Key);
        Log($"cleanup model: {spec.Key} is in; {old.Key} replaced");
        return old;
    }

    void ISettingsHost.Log(string message) => Log(message);

    UpdateService ISettingsHost.Updates => _updates!;
    HardwareSurveyService ISettingsHost.Survey => _survey!;
    Task ISettingsHost.UpgradeAsync() => UpgradeAsync();
}
