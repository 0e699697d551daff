using System.Windows.Threading;
using Weldevo.Core.Pipeline;
using Weldevo.Core.Text;

namespace Weldevo.App;

/// <summary>
/// Puts the engine's events on screen. Engines call back from their own threads; every WPF
/// object is touched only on the UI thread.
/// </summary>
internal sealed class StatusPresenter(
    Dispatcher ui, OverlayWindow overlay, TrayIcon tray, Action<string> log, Func<bool> redoTip) : IStatusSink
{
    /// <summary>What <see cref="PhaseChanged"/> last said; an error marks the tray only at Idle.</summary>
    private DictationPhase _phase;

    public void Pasted(DictationMode mode) => ui.BeginInvoke(() =>
    {
        if (redoTip()) overlay.ShowRedoTip(mode);
        else overlay.HideStatus();
    });
    public void ShowStatus(DictationStatus status)  => ui.BeginInvoke(() => overlay.ShowStatus(status));
    public void ClearStatus()                       => ui.BeginInvoke(overlay.HideStatus);

    public void ReportError(DictationError error)
    {
        log($"notice: {error}");
        ui.BeginInvoke(() =>
        {
            overlay.HideStatus();
            var notice = Ui.For(error);
            tray.Notify(notice);
            // Only an error that arrives while the pipeline is idle marks the tray.
            if (notice.IsError && _phase == DictationPhase.Idle) tray.State = TrayState.Error;
        });
    }

    public void PhaseChanged(DictationPhase phase) => ui.BeginInvoke(() =>
    {
        _phase = phase;
        tray.State = phase switch
        {
            DictationPhase.Recording  => TrayState.Listening,
            DictationPhase.Processing => TrayState.Processing,
            // An error mark stays; anything else returns to Idle.
            _                         => tray.State == TrayState.Error ? TrayState.Error : TrayState.Idle,
        };
    });
}
