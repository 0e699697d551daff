/*
 * Handles updates. StartUpdates is called from Start after the hotkeys are registered. It first
 * acts on the handover file an earlier update left, then creates UpdateService, turns its Found
 * and Changed events into tray marks and notices, and starts its schedule. UpgradeAsync hands the
 * service a check that dictation is idle and ExitAsync, so an upgrade isn't started mid-dictation
 * and can close the app.
 */
using System.IO;
using Weldevo.Core.Models;
using Weldevo.Core.Pipeline;
using Weldevo.Core.Update;
using Weldevo.Engines;

namespace Weldevo.App;

/// <summary>
/// 更新：启动时接上一次更新留下的交接，定时检查新版本，在托盘上通知。
/// </summary>
public partial class App
{
    private void StartUpdates()
    {
        var running = typeof(App).Assembly.GetName().Version!.ToString(3);
        // Set once this version has told the waiting helper that it started. The helper may still
        // be using leftover files then, so they aren't cleaned.
        var announced = false;
        // 测试实例：环境变量点名的版本启动就崩，用来试回退
        if (Instance.Length > 0 && Environment.GetEnvironmentVariable("WELDEVO_UPDATE_TEST_CRASH") == running)
            Environment.FailFast("update test: this version crashes at start");
        var handover = UpdateHandover.Read(_paths.UpdateDir);
        if (handover is not null)
        {
            // Three cases: the update was undone and this is the version it came from; the new
            // version is running and the helper waits on its event; or a handover untouched for
            // over ten minutes is deleted.
            if (handover.Failed is { } why && handover.From == running)
            {
                Log($"update to {handover.To} was undone: {why}");
                // 更新被退回了：告诉用户为什么，点开看“关于”页
                _tray.Notify(new(Ui.Text("UpdRolledBackTitle", handover.To!), Ui.Text("UpdFailedStart", Ui.HasText(why) ? Ui.Text(why) : why), true), OpenAbout);
                UpdateHandover.Delete(_paths.UpdateDir);
            }
            else if (handover.Event is { } waitEvent && handover.To == running)   // 新版起来了：告诉还在等的更新助手
            {
                try
                {
                    using var h = EventWaitHandle.OpenExisting(waitEvent);
                    h.Set();
                    announced = true;
                    Log($"update: {running} reported to the helper");
                }
                catch (WaitHandleCannotBeOpenedException) { Log("update: the helper is gone"); UpdateHandover.Delete(_paths.UpdateDir); }
            }
            else if (File.GetLastWriteTimeUtc(Path.Combine(_paths.UpdateDir, "pending.json")) < DateTime.UtcNow.AddMinutes(-10))
                UpdateHandover.Delete(_paths.UpdateDir);   // 放了十分钟以上的交接作废
        }
        _updates = new(_paths, () => _settings, Log);
        if (!announced) _updates.CleanLeftovers();   // 更新助手还在用的文件先不清
        _updates.Found += m =>
        {
            _tray.ShowUpdate(m.Version, OpenAbout);
            // An important update is notified again once per run. Otherwise a version already in
            // UpdateNotified only gets the tray mark.
            var importantNow = m.Important && !_importantToldThisRun;
            // 同一个版本只说一次；重要的更新每次运行说一次
            if (_settings.UpdateNotified == m.Version && !importantNow) return;
            _importantToldThisRun |= m.Important;
            _settings.UpdateNotified = m.Version;
            ((ISettingsHost)this).Save();
            _tray.Notify(new(Ui.Text("UpdNoticeTitle", m.Version), Ui.Text(m.Important ? "UpdNoticeImportant" : "UpdNoticeBody")), OpenAbout);
        };
        // The tray's update mark is cleared when the service reports up to date.
        _updates.Changed += () => { if (_updates.Stage == UpdateStage.UpToDate) _tray.ShowUpdate(null); };
        _updates.StartSchedule();
    }

    // 正在听写时不升级
    private Task UpgradeAsync() => _updates?.UpgradeAsync(
        () => _controller is null || _controller.Phase == DictationPhase.Idle, ExitAsync) ?? Task.CompletedTask;
}
