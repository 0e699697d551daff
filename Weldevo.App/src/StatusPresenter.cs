/*
 * Receives status, phase, error and paste reports from the dictation pipeline and replays each one
 * on the UI dispatcher as overlay and tray changes. Delivered and Pasted work as a pair: Delivered
 * records the take and marks whether it is fresh, and the Pasted that follows reads and clears
 * that mark to decide whether a stats note replaces the redo tip. PhaseChanged and ReportError
 * share the last phase and the tray state, so an error only sticks on the icon while idle.
 */
using System;
using System.Windows.Threading;
using Weldevo.Core.Pipeline;

namespace Weldevo.App;

/// Turns the dictation pipeline's `IStatusSink` calls into overlay and tray updates, on the
/// UI thread (the pipeline runs on a background thread; every WPF element update must be
/// dispatched). It owns no pipeline knowledge — everything it needs arrives as a delegate.
internal sealed class StatusPresenter(
    Dispatcher ui,
    OverlayWindow overlay,
    TrayIcon tray,
    Action<string> log,
    Func<bool> redoTip,
    Func<DictationError, Ui.Notice, (Ui.Notice, Action?)>? amend = null,
    InputStatsKeeper? stats = null,
    Action<DictationStatus>? onStatus = null) : IStatusSink
{
    /// The last phase the pipeline reported — an error only marks the tray icon while idle.
    private DictationPhase _phase;

    /// Whether the take now being pasted is fresh — set when a take is delivered (not a
    /// redo), cleared by the paste that follows; only a fresh take gets a stats note.
    private bool _fresh;

    /// <summary>
    /// Reports zero characters for callers that have no count.
    /// </summary>
    public void Pasted(DictationMode mode) => Pasted(mode, 0);

    public void Pasted(DictationMode mode, int characters) => ui.BeginInvoke(() =>
    {
        // Both handlers run on the same dispatcher at the same priority, so a Delivered queued
        // before this Pasted has already set the flag.
        var note = _fresh ? stats?.NoteAfterPaste() : null;
        _fresh = false; // the note names this take; the next one needs its own
        if (note is not null) log($"stats: {note.Text} (level {note.Level})");
        // The && short-circuits, so redoTip is only called when no stats note is shown.
        overlay.ShowPasted(mode, characters, tip: note is null && redoTip(),
            milestone: note?.Text, catLevel: note?.Level ?? 0);
    });

    /// A take reached its destination — record it in the stats, on the UI thread.
    public void Delivered(Delivery delivery) => ui.BeginInvoke(() =>
    {
        _fresh = !delivery.Redo;
        stats?.Record(delivery);
    });

    /// Forwards to `onStatus` on the calling thread, and to the overlay on the UI thread.
    public void ShowStatus(DictationStatus status)
    {
        // Runs synchronously on the caller's thread, often the pipeline's, so the handler must not
        // touch WPF elements itself.
        onStatus?.Invoke(status);
        ui.BeginInvoke(() => overlay.ShowStatus(status));
    }

    // Like ShowStatus; this overload only adds the mode for the overlay.
    public void ShowStatus(DictationStatus status, DictationMode mode)
    {
        onStatus?.Invoke(status);
        ui.BeginInvoke(() => overlay.ShowStatus(status, mode));
    }

    public void ClearStatus() => ui.BeginInvoke(overlay.FadeOut);

    public void Heard(string text) => ui.BeginInvoke(() => overlay.ShowHeard(text));

    public void Cancelled()
    {
        log("take cancelled (cancel key)");
        ui.BeginInvoke(overlay.ShowCancelled);
    }

    public void ReportError(DictationError error)
    {
        log($"notice: {error}");
        ui.BeginInvoke(() =>
        {
            // No speech is shown on the overlay only; it never reaches the tray or its error
            // state.
            if (error.Kind == ErrorKind.NoSpeech)
            {
                overlay.ShowNoSpeech();
                return;
            }
            overlay.HideStatus();
            var notice = Ui.For(error);
            Action? action = null;
            // amend may swap the notice and attach a tray action; without it the notice goes out
            // with no action.
            if (amend is not null) (notice, action) = amend(error, notice);
            tray.Notify(notice, action);
            if (notice.IsError && _phase == DictationPhase.Idle) tray.State = TrayState.Error;
        });
    }

    public void PhaseChanged(DictationPhase phase) => ui.BeginInvoke(() =>
    {
        _phase = phase;
        // Example: an error while idle sets Error; the next take's Listening replaces it, and the
        // Idle after that finds Listening, not Error, so the icon returns to idle.
        tray.State = phase switch
        {
            DictationPhase.Listening => TrayState.Listening,
            DictationPhase.Processing => TrayState.Processing,
            // Any other phase keeps an error on the icon and otherwise goes back to idle.
            _ => tray.State == TrayState.Error ? TrayState.Error : TrayState.Idle,
        };
    });
}
