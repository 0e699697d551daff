/*
 * Takes one dictation from key press to delivered text. A press starts recording a take; a second
 * press stops it and hands the take to a background pipeline. The pipeline finds speech groups,
 * reusing what was recognized while the user spoke, and transcribes them on a speech server. It
 * then either keeps the raw text or rewrites it with a language model, in verbatim or cleanup
 * form. If the model's output is rejected, it falls back to a verbatim rewrite or rule-based text,
 * and finally pastes or copies the result. One semaphore gate serializes presses, redo, cancel,
 * shutdown, the final paste and settling. The recording and processing fields change only while
 * the gate is held. A demo sink, when set, receives all three columns instead of a paste.
 */
using Weldevo.Core.Audio;
using Weldevo.Core.Config;
using Weldevo.Core.Llm;
using Weldevo.Core.Text;
using Weldevo.Core.Vad;
using System.Text.Json.Nodes;

namespace Weldevo.Core.Pipeline;

/// <summary>
/// Phase goes from Idle to Listening when recording starts, and to Processing when the take is
/// handed off. It returns to Idle through Settle, or on cancel while listening, and it changes only
/// through SetPhase, which raises PhaseChanged.
/// </summary>
public sealed class DictationController
{
    /// How long recording start waits for the recorder's first data.
    public static readonly TimeSpan RecorderDataTimeout = TimeSpan.FromSeconds(3);
    /// How long stopping waits for a running pipeline.
    public static readonly TimeSpan CancelWait = TimeSpan.FromSeconds(5);

    /// The server a cleanup pass started, reused by a verbatim pass that follows it.
    private sealed class ServerSlot : IAsyncDisposable
    {
        /// <summary>
        /// Public so RewriteAsync can store the server it started here; the cleanup call and its
        /// verbatim fallback then share one server.
        /// </summary>
        public ILlamaServer? Server;

        public async ValueTask DisposeAsync()
        {
            // Exchange makes disposal happen once: the rewrite path disposes the slot right after
            // the verbatim fallback and again in its finally block, and the second call finds
            // null.
            ILlamaServer? server = Interlocked.Exchange(ref Server, null);
            if (server is not null) { await server.DisposeAsync().ConfigureAwait(false); }
        }
    }

    private readonly DictationConfig _config;
    /// <summary>
    /// Settings are read through delegates each time they are needed, so a change applies to the
    /// next call rather than being fixed at construction.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _vocabulary;
    private readonly Func<ScriptConverter?> _chineseScript;
    private readonly Simplifier? _simplifier;
    private readonly Func<bool> _digits;
    private readonly DictationServices _s;
    private readonly Paster _paster;
    /// <summary>
    /// A single permit: only one of PressAsync, RedoLastAsync, CancelAsync, ShutdownAsync,
    /// PasteFinalAsync or SettleAsync runs its guarded part at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Func<RecognitionLanguage> _language;
    private readonly Func<bool> _interfaceCjk;
    /// The running recording (under _gate).
    private IRecordingSession? _recording;
    /// <summary>
    /// The language the recognizer last reported hearing, written from the recognizer's callback
    /// and read when deciding whether to send vocabulary context; Volatile is used on both sides.
    /// </summary>
    private string? _lastAsrLanguage;
    /// The take currently being recorded (under _gate).
    private Take? _recordingTake;
    /// The take whose pipeline is running (under _gate).
    private Take? _processingTake;
    /// <summary>
    /// Live recognition and the cleanup preload belong to the current recording; StopRecordingAsync
    /// nulls them, so callers copy them first and then either pass them to the pipeline or dispose
    /// them.
    /// </summary>
    private LiveRecognition? _live;
    private CleanupPreload? _preload;
    /// <summary>
    /// Cancelled by CancelAsync, ShutdownAsync and a Raw press during processing; every gate wait
    /// inside the pipeline uses its token.
    /// </summary>
    private CancellationTokenSource? _processingCts;
    private Task _processing = Task.CompletedTask;
    private IDemoSink? _processingDemo;
    /// <summary>
    /// Redo-with-copy flag, honoured by PasteFinalAsync only while the take is still the processing
    /// take.
    /// </summary>
    private bool _processingCopy;
    /// <summary>
    /// Volatile because Phase and the demo sink are read without the gate, from the caller's thread
    /// and the pipeline thread.
    /// </summary>
    private volatile DictationPhase _phase;
    private volatile IDemoSink? _demo;
    /// <summary>
    /// The start-key timestamp of the newest recorded take. Report consumes it once to time the
    /// delivery, and Discard clears it, so later deliveries of the same take report no elapsed
    /// time.
    /// </summary>
    private (Take Take, long StartedAt)? _startedAt;
    /// The kind of the last recognized text, the fallback when the language
    /// setting names none.
    private SpeechKind? _lastKind;

    /// <summary>
    /// Optional delegates default to the Auto language, a Chinese or Japanese interface, no script
    /// converter and spoken numerals kept as spoken.
    /// </summary>
    public DictationController(
        DictationConfig config,
        Func<IReadOnlyList<string>> vocabulary,
        DictationServices services,
        Func<ScriptConverter?>? chineseScript = null,
        Func<bool>? digits = null,
        Simplifier? simplifier = null,
        Func<RecognitionLanguage>? language = null,
        Func<bool>? interfaceChineseOrJapanese = null)
    {
        _language = language ?? (static () => RecognitionLanguage.Auto);
        _interfaceCjk = interfaceChineseOrJapanese ?? (static () => true);
        _config = config;
        _vocabulary = vocabulary;
        _chineseScript = chineseScript ?? (static () => null);
        _simplifier = simplifier;
        _digits = digits ?? (static () => false);
        _s = services;
        // The paste delay from config is in milliseconds; the Paster is built once and shared by
        // every delivery.
        _paster = new Paster(
            services.Clipboard,
            services.PasteKeys,
            services.Status,
            TimeSpan.FromMilliseconds(config.PasteDelayMs),
            services.Time);
    }

    /// The live audio of the running recording, if any.
    public LiveAudio? ListeningAudio => Volatile.Read(ref _recording)?.Audio;

    public DictationPhase Phase => _phase;
    /// <summary>
    /// Raised from SetPhase, which can run on the caller's thread or on the pipeline's thread pool
    /// thread, so handlers must not assume a thread.
    /// </summary>
    public event Action<DictationPhase>? PhaseChanged;
    /// The demo panel that receives the next take's columns, if any.
    public IDemoSink? Demo
    {
        get => _demo;
        set => _demo = value;
    }
    /// The running pipeline, or a completed task.
    public Task Processing => _processing;

    /// <summary>
    /// Acts on the current state under the gate. While recording, it stops and processes. While
    /// processing, only Raw acts. When idle, it checks the models and starts recording.
    /// </summary>
    public async Task PressAsync(DictationMode mode)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The stopping key decides the take's mode: for example, starting with the clean key
            // and stopping with the Raw key delivers the raw text.
            if (_recording is not null)
            {
                // Copied before StopRecordingAsync clears the fields; ownership of live
                // recognition and the preload passes to the pipeline.
                Take take = _recordingTake!;
                LiveRecognition? live = _live;
                CleanupPreload? preload = _preload;
                take.Mode = mode;
                await StopRecordingAsync().ConfigureAwait(false);
                StartProcessing(take, live, preload, _demo);
                return;
            }
            if (_phase == DictationPhase.Processing)
            {
                Take? pending = _processingTake;
                // Any other key during processing, or no take, leaves the running pipeline alone.
                if (mode != DictationMode.Raw || pending is null) { return; }
                pending.Mode = DictationMode.Raw;
                string? raw = pending.RawText;
                // Recognition is still running, so there is no raw text to paste yet; the mode
                // change stays on the take for the pipeline's later stages, and only the tray
                // status changes here, never with a demo panel.
                if (raw is null)
                {
                    if (_processingDemo is null)
                    {
                        _s.Status.ShowStatus(DictationStatus.Recognizing, DictationMode.Raw);
                    }
                    return;
                }
                // The token is cancelled first, so the pipeline's gate waits in PasteFinalAsync
                // and SettleAsync throw at once instead of blocking on the gate held here. The
                // wait is capped at CancelWait.
                _processingCts?.Cancel();
                await WaitQuietlyAsync(_processing, CancelWait).ConfigureAwait(false);
                // Returns the phase to Idle before pasting; the pipeline's own settle later finds
                // a different or null take and changes nothing.
                Settle(pending);
                if (_processingDemo is not null)
                {
                    _s.Status.ClearStatus();
                    return;
                }
                // Passing the raw text as both text and original means no script restoring
                // happens, only the conversion and punctuation steps.
                string pasted = ForOutput(pending, raw, raw);
                if (await _paster.PasteAsync(pasted).ConfigureAwait(false))
                {
                    Report(pasted, pending);
                    _s.Status.Pasted(DictationMode.Raw, pasted.Length);
                }
                return;
            }
            // Idle: recording is refused until the recognition models are present, so no take is
            // created without them.
            if (!_s.Models.RecognitionReady())
            {
                ReportError(new DictationError(ErrorKind.ModelsMissing, null, null));
                return;
            }
            await StartRecordingAsync(mode).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Run the same take through another pipeline without making a new
    /// recording: from the take's raw text when there is one, or by
    /// recognizing its recording again when there is not.
    /// </summary>
    public async Task RedoLastAsync(DictationMode mode, bool copy = false)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Redo only runs when idle, so it never competes with a recording or another pipeline.
            if (_phase != DictationPhase.Idle)
            {
                ReportError(new DictationError(ErrorKind.Busy, null, null));
                return;
            }
            Take? take = _s.Takes.Current;
            string? raw = take?.RawText;
            // A take can be redone from its raw text, or from its audio when recognition produced
            // none.
            if (take is null || raw is null && !take.HasAudio)
            {
                ReportError(new DictationError(ErrorKind.NothingToRetry, null, null));
                return;
            }
            // Models matter only when the audio has to be recognized again; reusing raw text needs
            // no recognition model.
            if (raw is null && !_s.Models.RecognitionReady())
            {
                ReportError(new DictationError(ErrorKind.ModelsMissing, null, null));
                return;
            }
            take.Mode = mode;
            take.Log($"redo ({DictationModes.ToFileValue(mode)}{(copy ? ", copy" : "")}{(raw is null ? ", recognizing again" : "")})");
            // Raw redo with text is delivered immediately under the gate without starting a
            // pipeline; Delivered then shows Copied or clears the status.
            if (raw is not null && mode == DictationMode.Raw)
            {
                string text = ForOutput(take, raw, raw);
                if (await DeliverAsync(text, copy).ConfigureAwait(false))
                {
                    Report(text, take);
                    Delivered(copy, null);
                }
                return;
            }
            // Redo never feeds the demo panel and never has live recognition or a preload; passing
            // the raw text skips recognition, while null recognizes the recording again.
            StartProcessing(take, null, null, null, raw, copy);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Stop whatever is running and discard it. False when there was
    /// nothing to stop.</summary>
    public async Task<bool> CancelAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Cancel while listening: live recognition and the preload have no pipeline to own
            // them, so they are disposed here, and the take is discarded.
            if (_recording is not null)
            {
                Take take = _recordingTake!;
                LiveRecognition? live = _live;
                CleanupPreload? preload = _preload;
                IDemoSink? cancelled = _demo;
                await StopRecordingAsync().ConfigureAwait(false);
                if (live is not null) { await live.DisposeAsync().ConfigureAwait(false); }
                if (preload is not null) { await preload.DisposeAsync().ConfigureAwait(false); }
                take.Log("cancelled while listening");
                Discard(take);
                SetPhase(DictationPhase.Idle);
                Cancelled(cancelled);
                return true;
            }
            if (_phase == DictationPhase.Processing)
            {
                Take? pending = _processingTake;
                if (pending is not null)
                {
                    IDemoSink? handedOff = _processingDemo;
                    // The start timestamp only still points at this take if it came from a
                    // recording and nothing has been delivered yet; only such a take is discarded,
                    // so a cancelled redo keeps its take.
                    bool fresh = _startedAt is { } started && ReferenceEquals(started.Take, pending);
                    _processingCts?.Cancel();
                    // Waiting with the gate held is possible because the pipeline's gate waits use
                    // the now-cancelled token.
                    await WaitQuietlyAsync(_processing, CancelWait).ConfigureAwait(false);
                    Settle(pending);
                    pending.Log("cancelled while processing");
                    if (fresh) { Discard(pending); }
                    Cancelled(handedOff);
                    return true;
                }
            }
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Discard(Take take)
    {
        // Clearing the start timestamp keeps a later Report from timing a take that no longer
        // exists.
        if (_startedAt is { } started && ReferenceEquals(started.Take, take))
        {
            _startedAt = null;
        }
        _s.Takes.Discard(take);
    }

    /// With a demo panel, the panel shows the cancellation instead of the tray.
    private void Cancelled(IDemoSink? demo)
    {
        if (demo is null)
        {
            _s.Status.Cancelled();
            return;
        }
        _s.Status.ClearStatus();
        demo.Cancelled();
    }

    /// <summary>Stop anything in flight, for application exit.</summary>
    public async Task ShutdownAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_recording is not null)
            {
                LiveRecognition? live = _live;
                CleanupPreload? preload = _preload;
                await StopRecordingAsync().ConfigureAwait(false);
                if (live is not null) { await live.DisposeAsync().ConfigureAwait(false); }
                if (preload is not null) { await preload.DisposeAsync().ConfigureAwait(false); }
                SetPhase(DictationPhase.Idle);
            }
            // Only signals the pipeline; the pipeline finishes or gives up on its own, and the
            // bounded wait below does not hold the gate.
            _processingCts?.Cancel();
        }
        finally
        {
            _gate.Release();
        }
        // Outside the gate: the running pipeline may need it between
        // stages before noticing the cancellation.
        await WaitQuietlyAsync(_processing, CancelWait).ConfigureAwait(false);
    }

    // ---- recording ------------------------------------------------------

    private async Task StartRecordingAsync(DictationMode startKey)
    {
        // The take is created before the recorder starts, so a recorder failure can be logged into
        // it.
        Take take = _s.Takes.Create();
        IRecordingSession recording;
        try
        {
            // The recorder writes to the take's audio file and waits up to RecorderDataTimeout for
            // first data before failing.
            recording = await _s.Recorder.StartAsync(take.AudioPath, RecorderDataTimeout, CancellationToken.None).ConfigureAwait(false);
            _recording = recording;
        }
        catch (Exception ex)
        {
            // Any exception that is not a RecorderException counts as a general failure, mapped to
            // RecorderFailed below.
            RecorderFailure failure = ex is RecorderException recorderError
                ? recorderError.Failure
                : RecorderFailure.Failed;
            take.Log($"recorder failed: {failure}: {ex.GetType().Name}: {ex.Message}");
            ErrorKind kind = failure switch
            {
                RecorderFailure.PermissionDenied => ErrorKind.MicrophoneDenied,
                RecorderFailure.NoDevice => ErrorKind.MicrophoneUnavailable,
                RecorderFailure.NoAudio => ErrorKind.MicrophoneSilent,
                _ => ErrorKind.RecorderFailed,
            };
            ReportError(new DictationError(kind, null, null, ex.Message));
            return;
        }

        string? device = _recording!.Device;
        if (device is not null) { take.Log("microphone: " + device); }

        // Set only after the recorder has started, so in PressAsync and CancelAsync a non-null
        // recording always comes with its take.
        _recordingTake = take;
        _startedAt = (take, _s.Time.GetTimestamp());
        SetPhase(DictationPhase.Listening);
        _s.Status.ShowStatus(DictationStatus.Listening);

        // Warm the local models while the user speaks.
        _s.Prewarmer.Prewarm();

        LiveAudio? audio = _recording!.Audio;
        ILiveSpeechDetector? detector = null;
        if (audio is not null)
        {
            // Live speech detection is optional: if it cannot follow the audio, the failure is
            // logged and live recognition runs without a detector.
            try { detector = _s.SpeechDetector.Follow(audio); }
            catch (Exception ex) { take.Log("live vad unavailable: " + ex.Message); }
        }
        // Preloading happens only when every model is present and a plan delegate exists;
        // otherwise the plan is AfterEndKey and no cleanup server starts early.
        StartPlan plan = _s.Models.AllReady() && _s.Plan is { } decide ? decide() : StartPlan.AfterEndKey;
        if (plan != StartPlan.AfterEndKey)
        {
            take.Log(plan == StartPlan.BothOnGpu
                ? "both models on the GPU: loading the cleanup model at the start key"
                : "recognition on the CPU: loading the cleanup model at the start key");
            // The preload starts the cleanup server now and warms its prompt cache with the bodies
            // for the start key, so rewriting after the stop key starts sooner.
            _preload = new CleanupPreload(
                take, _s.Servers, _s.Time, WarmBodies(startKey));
        }

        IDemoSink? preview = _demo;
        // The live preview exists only when the LivePreview delegate returns true; it goes to the
        // demo panel when one is set, otherwise to the tray status.
        Action<string>? livePreview = _s.LivePreview?.Invoke() == true
            ? preview is not null ? preview.Heard : _s.Status.Heard
            : null;
        ScriptConverter? previewConv = livePreview is null ? null : _chineseScript();
        // With a Chinese script converter, every preview string is converted before it is shown;
        // otherwise the preview callback is used as is.
        Action<string>? show = previewConv is null || livePreview is null
            ? livePreview
            : text => livePreview(previewConv.ConvertChinese(text));
        // The plan also tunes live recognition: recognition on the CPU, or, when both models are
        // on the GPU, a move to the CPU if recognition does not fit next to the cleanup model.
        _live = new LiveRecognition(
            take,
            audio,
            detector,
            _s.Servers,
            NewRecognizer(take),
            _s.Time,
            onCpu: plan == StartPlan.AsrOnCpu,
            heard: show,
            cpuIfNoRoom: plan == StartPlan.BothOnGpu);
    }

    private async Task StopRecordingAsync()
    {
        // The fields are cleared before stopping, so even if the recorder throws, the controller
        // no longer counts as recording; live recognition and the preload are not disposed here
        // because the caller owns them.
        IRecordingSession session = _recording!;
        Take? take = _recordingTake;
        _recording = null;
        _recordingTake = null;
        _live = null;
        _preload = null;
        try
        {
            await session.StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            take?.Log("recorder stop failed: " + ex.Message);
        }
    }

    // ---- processing (handoff after recorder stop) ------------------------

    private void StartProcessing(
        Take take, LiveRecognition? live, CleanupPreload? preload,
        IDemoSink? demo, string? reuseRaw = null, bool copy = false)
    {
        // A fresh recognition clears any old raw text, so a Raw press during recognition sees null
        // and waits rather than pasting stale text.
        if (reuseRaw is null) { take.RawText = null; }
        // The status shows recognizing when the audio is recognized again, otherwise which rewrite
        // runs for the take's mode.
        _s.Status.ShowStatus(
            reuseRaw is null ? DictationStatus.Recognizing
                : take.EffectiveMode == DictationMode.Verbatim ? DictationStatus.CleaningVerbatim
                : DictationStatus.Cleaning, take.EffectiveMode);
        CancellationTokenSource cts = new();
        _processingCts = cts;
        _processingTake = take;
        _processingDemo = demo;
        _processingCopy = copy;
        SetPhase(DictationPhase.Processing);
        // The demo panel learns the take has ended before the pipeline starts, so its columns fill
        // in afterwards.
        demo?.TakeEnded(take.EffectiveMode);
        // Quitting the application waits for this task.
        _processing = Task.Run(() => RunPipelineAsync(take, demo, live, preload, reuseRaw, cts.Token));
    }

    /// <summary>
    /// Runs the stages, turns failures into errors, and always cleans up in a fixed order: live
    /// recognition, settling, the preload, the demo panel, then pruning the take store.
    /// </summary>
    private async Task RunPipelineAsync(
        Take take, IDemoSink? demo, LiveRecognition? live, CleanupPreload? preload,
        string? reuseRaw, CancellationToken ct)
    {
        try
        {
            await RunStagesAsync(take, demo, live, preload, reuseRaw, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            take.Log("cancelled");
        }
        catch (Exception ex)
        {
            take.Log("unexpected: " + ex);
            Report(demo, new DictationError(ErrorKind.Unexpected, null, null, ex.Message));
        }
        finally
        {
            if (live is not null) { await live.DisposeAsync().ConfigureAwait(false); }
            // Settling here covers paths that ended without a paste, such as no speech or
            // failures; after cancellation it gives up on the gate, because the canceller settles.
            await SettleAsync(take, ct).ConfigureAwait(false);
            if (preload is not null) { await preload.DisposeAsync().ConfigureAwait(false); }
            demo?.Done();
            try
            {
                // Pruning is given only this take; its failure is logged and never reported.
                _s.Takes.Prune([take]);
            }
            catch (Exception ex)
            {
                take.Log("prune failed: " + ex.Message);
            }
        }
    }

    private async Task RunStagesAsync(
        Take take, IDemoSink? demo, LiveRecognition? live, CleanupPreload? preload,
        string? reuseRaw, CancellationToken ct)
    {
        // One start timestamp serves every elapsed figure logged by this run's stages.
        long t0 = _s.Time.GetTimestamp();

        string raw = reuseRaw ?? "";
        if (reuseRaw is null)
        {
            string? recognized = await RecognizeStageAsync(take, demo, live, t0, ct).ConfigureAwait(false);
            if (recognized is null) { return; }
            raw = recognized;
        }

        // Empty text leaves the last kind unchanged; it is the fallback kind for warming prompts
        // on the next recording.
        if (raw.Length > 0)
        {
            _lastKind = SpokenLanguage.Kind(Simplified(raw));
        }

        await RewriteStagesAsync(take, demo, preload, raw, t0, ct).ConfigureAwait(false);
    }

    private async Task<string?> RecognizeStageAsync(
        Take take, IDemoSink? demo, LiveRecognition? live, long t0, CancellationToken ct)
    {
        // The whole recording is read once and shared by every group's recognition.
        WavFile wav = WavFile.Read(take.AudioPath);
        IReadOnlyList<SpeechGroup>? groups = null;
        if (live is not null)
        {
            // Live recognition's groups are preferred; if finishing it throws, speech detection
            // runs again on the saved file.
            try { groups = await live.FinishAsync().ConfigureAwait(false); }
            catch (Exception ex) { take.Log("live vad failed, running it on the file: " + ex.Message); }
        }
        groups ??= _s.SpeechDetector.DetectGroups(take.AudioPath);
        take.WriteSegments(groups.Select(g => g.Range).ToList());
        take.Log(FormattableString.Invariant(
            $"vad: {groups.Count} 段，{wav.DurationSeconds:F1}s 录音"));
        // No speech: live recognition is disposed here because TranscribeAsync, which normally
        // disposes it, will not run.
        if (groups.Count == 0)
        {
            if (live is not null) { await live.DisposeAsync().ConfigureAwait(false); }
            Report(demo, new DictationError(ErrorKind.NoSpeech, null, null));
            return null;
        }
        string raw;
        try
        {
            // Server failures become RecognitionFailed; any other exception propagates to the
            // pipeline's unexpected handler.
            raw = await TranscribeAsync(take, wav, groups, live, ct).ConfigureAwait(false);
        }
        catch (LlamaServerException ex)
        {
            take.Log("asr failed: " + ex.Failure.ZhMessage("识别") + " " + ex.Failure.Detail);
            Report(demo, new DictationError(ErrorKind.RecognitionFailed, ex.Failure, null));
            return null;
        }
        // Raw text is stored before the empty check, so a later redo reuses an empty result as it
        // is and reports no text again.
        take.RawText = raw;
        take.Log(FormattableString.Invariant($"raw ({Elapsed(t0):F1}s): {raw}"));
        if (raw.Length == 0)
        {
            Report(demo, new DictationError(ErrorKind.NoText, null, null));
            return null;
        }
        return raw;
    }

    private async Task RewriteStagesAsync(
        Take take, IDemoSink? demo, CleanupPreload? preload,
        string raw, long t0, CancellationToken ct)
    {
        // Only reused raw text can be empty here; recognition returns null rather than empty.
        if (raw.Length == 0)
        {
            Report(demo, new DictationError(ErrorKind.NoText, null, null));
            return;
        }

        // With a demo panel, every column is produced and shown instead of pasting a single
        // result.
        if (demo is not null)
        {
            await DemoAsync(take, raw, Elapsed(t0), demo, preload, ct).ConfigureAwait(false);
            return;
        }

        DictationMode mode = take.EffectiveMode;
        if (mode == DictationMode.Raw)
        {
            await PasteFinalAsync(take, _ => raw, null, ct).ConfigureAwait(false);
            return;
        }
        // The model works on the simplified-script text; ForOutput later restores the script from
        // the raw text.
        string work = Simplified(raw);
        if (!_s.Models.AllReady())
        {
            take.Log("cleanup model missing, pasting the raw text");
            // The notice callback receives the mode at paste time, which a Raw press may have
            // changed; in Raw mode the missing-model notice is not shown.
            await PasteFinalAsync(take, _ => raw,
                m => m == DictationMode.Raw ? null : new DictationError(ErrorKind.CleanupModelMissing, null, null),
                ct).ConfigureAwait(false);
            return;
        }
        bool verbatimOnly = _s.Models.CleanupVerbatimOnly;
        // Verbatim runs when asked for, or whenever the cleanup model only supports verbatim.
        if (mode == DictationMode.Verbatim || verbatimOnly)
        {
            if (mode == DictationMode.Clean)
            {
                take.Log("F8 is not offered with the light cleanup model: pasting the verbatim");
            }
            _s.Status.ShowStatus(DictationStatus.CleaningVerbatim, mode);
            var (text, fallback) = await VerbatimAsync(take, work, preload, ct).ConfigureAwait(false);
            take.WriteResult(DictationMode.Verbatim, text);
            take.Log(FormattableString.Invariant($"verbatim ({Elapsed(t0):F1}s){(fallback is null ? "" : " [规则版]")}: {text}"));
            // At paste time, a switch to Raw pastes the raw text. Otherwise the verbatim text is
            // pasted with its fallback notice, or CleanupUnsupported when clean was asked for.
            await PasteFinalAsync(take, m => m == DictationMode.Raw ? raw : text,
                m => m == DictationMode.Raw
                    ? null
                    : fallback ?? (m == DictationMode.Clean ? new DictationError(ErrorKind.CleanupUnsupported, null, null) : null),
                ct).ConfigureAwait(false);
            return;
        }
        _s.Status.ShowStatus(DictationStatus.Cleaning, mode);
        // The slot keeps the cleanup server alive so a verbatim fallback reuses it instead of
        // starting another.
        var slot = new ServerSlot();
        string? clean;
        Failure? failure;
        try
        {
            (clean, failure) = await CleanupAsync(take, work, preload, ct, slot).ConfigureAwait(false);
            // The model answered but its output was rejected, so the same input goes through
            // verbatim on the same server; transport or server failures skip this and end in
            // CleanupFailed below.
            if (clean is null && Untrusted(failure!))
            {
                take.Log("clean not trusted (" + failure!.ZhMessage("整理") + "), going through F7: " + failure.Detail);
                _s.Status.ShowStatus(DictationStatus.CleaningVerbatim, mode);
                var (verbatim, verbatimFallback) = await VerbatimAsync(take, work, null, ct, slot).ConfigureAwait(false);
                // Disposed before waiting on the gate to paste, freeing the model early; the
                // finally block's second dispose finds nothing.
                await slot.DisposeAsync().ConfigureAwait(false);
                take.WriteResult(DictationMode.Verbatim, verbatim);
                take.Log(FormattableString.Invariant($"verbatim instead ({Elapsed(t0):F1}s){(verbatimFallback is null ? "" : " [规则版]")}: {verbatim}"));
                DictationError notice = new(ErrorKind.CleanupFellBack, failure, null);
                await PasteFinalAsync(take, m => m == DictationMode.Raw ? raw : verbatim,
                    m => m == DictationMode.Raw ? null : notice, ct).ConfigureAwait(false);
                return;
            }
        }
        finally
        {
            await slot.DisposeAsync().ConfigureAwait(false);
        }
        // Reaching here with no text means a failure other than a rejected answer, so nothing is
        // pasted.
        if (clean is null)
        {
            take.Log("cleanup failed: " + failure!.ZhMessage("整理") + " " + failure.Detail);
            ReportError(new DictationError(ErrorKind.CleanupFailed, failure, null));
            return;
        }
        take.WriteResult(DictationMode.Clean, clean);
        take.Log(FormattableString.Invariant($"clean ({Elapsed(t0):F1}s): {clean}"));
        await PasteFinalAsync(take, m => m == DictationMode.Raw ? raw : clean, null, ct).ConfigureAwait(false);
    }

    private async Task DemoAsync(
        Take take, string raw, double asrSeconds, IDemoSink demo, CleanupPreload? preload, CancellationToken ct)
    {
        // The raw column appears first, timed by recognition alone.
        demo.ColumnReady(DictationMode.Raw, ForOutput(take, raw, raw), asrSeconds, null);

        // The unsimplified text is kept for ForOutput's restoring, while the model sees the
        // simplified text.
        string original = raw;
        raw = Simplified(raw);
        if (!_s.Models.AllReady())
        {
            DictationError notice = new(ErrorKind.CleanupModelMissing, null, null);
            demo.ColumnReady(DictationMode.Verbatim, null, 0, notice);
            demo.ColumnReady(DictationMode.Clean, null, 0, notice);
            return;
        }

        bool verbatimOnly = _s.Models.CleanupVerbatimOnly;
        // Verbatim goes first when the take asked for it or the model supports only verbatim;
        // otherwise clean goes first.
        DictationMode[] order = take.EffectiveMode == DictationMode.Verbatim || verbatimOnly
            ? [DictationMode.Verbatim, DictationMode.Clean]
            : [DictationMode.Clean, DictationMode.Verbatim];
        (string Text, double Seconds, DictationError? Fallback)? verbatimDone = null;
        foreach (DictationMode column in order)
        {
            if (column == DictationMode.Clean && verbatimOnly)
            {
                demo.ColumnReady(DictationMode.Clean, null, 0, new DictationError(ErrorKind.CleanupUnsupported, null, null));
                continue;
            }
            long t0 = _s.Time.GetTimestamp();
            if (column == DictationMode.Verbatim)
            {
                if (verbatimDone is null)
                {
                    _s.Status.ShowStatus(DictationStatus.CleaningVerbatim);
                    var (verbatim, fallback) = await VerbatimAsync(take, raw, preload, ct).ConfigureAwait(false);
                    take.Log(FormattableString.Invariant($"demo verbatim ({Elapsed(t0):F1}s){(fallback is null ? "" : " [规则版]")}: {verbatim}"));
                    verbatimDone = (verbatim, Elapsed(t0), fallback);
                }
                var done = verbatimDone.Value;
                take.WriteResult(DictationMode.Verbatim, done.Text);
                // Column times include recognition, so each shows the total from the end of the
                // recording to that result.
                demo.ColumnReady(DictationMode.Verbatim, ForOutput(take, done.Text, original), asrSeconds + done.Seconds, done.Fallback);
                continue;
            }
            _s.Status.ShowStatus(DictationStatus.Cleaning);
            var (clean, failure) = await CleanupAsync(take, raw, preload, ct).ConfigureAwait(false);
            double seconds = asrSeconds + Elapsed(t0);
            if (clean is null && Untrusted(failure!))
            {
                take.Log("demo clean not trusted (" + failure!.ZhMessage("整理") + "): " + failure.Detail);
                if (verbatimDone is null)
                {
                    _s.Status.ShowStatus(DictationStatus.CleaningVerbatim);
                    long t1 = _s.Time.GetTimestamp();
                    var (verbatim, fallback) = await VerbatimAsync(take, raw, null, ct).ConfigureAwait(false);
                    take.Log(FormattableString.Invariant($"demo verbatim ({Elapsed(t1):F1}s){(fallback is null ? "" : " [规则版]")}: {verbatim}"));
                    verbatimDone = (verbatim, Elapsed(t1), fallback);
                }
                // A rejected cleanup shows the verbatim text in the clean column; its time adds
                // the failed cleanup to the verbatim run.
                demo.ColumnReady(DictationMode.Clean, ForOutput(take, verbatimDone.Value.Text, original),
                    seconds + verbatimDone.Value.Seconds, new DictationError(ErrorKind.CleanupFellBack, failure, null));
            }
            else if (clean is null)
            {
                take.Log("demo cleanup failed: " + failure!.ZhMessage("整理") + " " + failure.Detail);
                demo.ColumnReady(DictationMode.Clean, null, seconds, new DictationError(ErrorKind.CleanupFailed, failure, null));
            }
            else
            {
                take.WriteResult(DictationMode.Clean, clean);
                take.Log(FormattableString.Invariant($"demo clean ({Elapsed(t0):F1}s): {clean}"));
                demo.ColumnReady(DictationMode.Clean, ForOutput(take, clean, original), seconds, null);
            }
        }
        _s.Status.ClearStatus();
    }

    // ---- paste step (under gate) ----------------------------------------

    private async Task PasteFinalAsync(
        Take take, Func<DictationMode, string> choose, Func<DictationMode, DictationError?>? noticeAfterPaste,
        CancellationToken ct)
    {
        // The cancellable wait means a pipeline cancelled while waiting for the gate never pastes.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            DictationMode mode = take.EffectiveMode;
            // The copy flag only applies while this take is still the processing take, which a Raw
            // press or cancel could have changed.
            bool copy = _processingCopy && ReferenceEquals(_processingTake, take);
            // Settling before delivery puts the phase back to Idle before the paste keys are sent.
            Settle(take);
            // The stored raw text is the original that ForOutput restores from; if it is missing,
            // an empty original is used.
            string pasted = ForOutput(take, choose(mode), take.RawText ?? "");
            if (await DeliverAsync(pasted, copy).ConfigureAwait(false))
            {
                Report(pasted, take);
                DictationError? notice = noticeAfterPaste?.Invoke(mode);
                // A plain paste without a notice shows the pasted status; a copy or a notice goes
                // through Delivered instead.
                if (notice is null && !copy)
                {
                    _s.Status.Pasted(mode, pasted.Length);
                    return;
                }
                Delivered(copy, notice);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Elapsed seconds are only reported for the first delivery of a freshly recorded take; the
    /// third Delivery value marks that no time is known.
    /// </summary>
    private void Report(string text, Take take)
    {
        double? elapsed = null;
        if (_startedAt is { } t && ReferenceEquals(t.Take, take))
        {
            elapsed = _s.Time.GetElapsedTime(t.StartedAt).TotalSeconds;
            _startedAt = null;
        }
        _s.Status.Delivered(new Delivery(text, elapsed, elapsed is null));
    }

    private Task<bool> DeliverAsync(string text, bool copy)
    {
        if (!copy)
        {
            return _paster.PasteAsync(text);
        }
        return _paster.CopyAsync(text);
    }

    /// <summary>
    /// A notice takes precedence over the Copied message: a copied fallback shows the fallback.
    /// </summary>
    private void Delivered(bool copy, DictationError? notice)
    {
        notice ??= copy ? new DictationError(ErrorKind.Copied, null, null) : null;
        if (notice is null)
        {
            _s.Status.ClearStatus();
            return;
        }
        ReportError(notice);
    }

    // ---- text -----------------------------------------------------------

    private string ForOutput(Take take, string text, string original)
    {
        // The language comes from the setting; when that gives no recognition name, the take's
        // detected language is used.
        string? language = RecognitionLanguages.AsrName(_language()) ?? take.Language;
        ScriptConverter? converter = _chineseScript();
        if (converter is not null)
        {
            // With a script converter, the whole output is converted and the simplifier's
            // restoring is skipped.
            return WesternPunctuation.Fix(converter.ConvertChinese(text), language);
        }
        // Restoring runs only when the text differs from the original, so raw output passes
        // through unchanged.
        return WesternPunctuation.Fix(
            _simplifier is null || text == original ? text : _simplifier.Restore(original, text, _vocabulary()),
            language);
    }

    /// <summary>
    /// Without a simplifier, the text is returned unchanged.
    /// </summary>
    private string Simplified(string raw) => _simplifier?.ToSimplified(raw, _vocabulary()) ?? raw;

    /// <summary>
    /// The recognizer's context holds the user's own vocabulary; whether to send it is decided on
    /// each request from the setting, the last heard language and the interface language.
    /// </summary>
    private GroupRecognizer NewRecognizer(Take take)
    {
        RecognitionLanguage setting = _language();
        return new GroupRecognizer(
            Vocabulary.FillAsrContext(_config.AsrContextTemplate, VocabularyPresets.UserOwn(_vocabulary())),
            take.Log,
            _s.Time,
            RecognitionLanguages.AsrName(setting),
            () => AsrVocabularyPolicy.Send(setting, Volatile.Read(ref _lastAsrLanguage), _interfaceCjk()),
            heard =>
            {
                // A null heard language leaves both the controller's and the take's language
                // unchanged.
                if (heard is not null)
                {
                    Volatile.Write(ref _lastAsrLanguage, heard);
                    take.Heard(heard);
                }
            });
    }

    /// Request bodies that warm the cleanup model's prompt cache at the start key.
    private List<JsonObject> WarmBodies(DictationMode startKey)
    {
        // The kind comes from the setting, then the last recognized kind, then the interface. For
        // example, with Auto, no earlier take and a Chinese or Japanese interface, the Cjk cleanup
        // prompt is warmed.
        SpeechKind? setting = Kind();
        SpeechKind kind = setting ?? _lastKind ?? (_interfaceCjk() ? SpeechKind.Cjk : SpeechKind.English);
        IReadOnlyList<string> vocabulary = _vocabulary();

        JsonObject Body(PromptTemplate template, bool digits)
        {
            var (system, shots) = template.Render(vocabulary, digits);
            // The body uses an empty user text, so only the system prompt and examples are warmed.
            return CleanupPreload.WarmBody(RewriteRequest.Build(system, shots, ""));
        }

        List<JsonObject> bodies = [];
        if (startKey == DictationMode.Verbatim)
        {
            // A verbatim body is added only when the start key was verbatim; digits are off for
            // the Other kind, as in VerbatimAsync.
            bodies.Add(Body(_config.Verbatim, _digits() && kind != SpeechKind.Other));
        }
        bodies.Add(Body(_config.CleanupFor("", kind), _digits()));
        // With no fixed language, the cleanup prompts for the other kinds are warmed too; the set
        // skips templates shared by several kinds, so no prompt is warmed twice.
        if (setting is null)
        {
            HashSet<PromptTemplate> seen = [_config.CleanupFor("", kind)];
            foreach (SpeechKind other in new[] { SpeechKind.Cjk, SpeechKind.English, SpeechKind.Other })
            {
                PromptTemplate template = _config.CleanupFor("", other);
                if (seen.Add(template))
                {
                    bodies.Add(Body(template, _digits()));
                }
            }
        }
        return bodies;
    }

    private SpeechKind? Kind() => RecognitionLanguages.Kind(_language());

    // ---- recognition ----------------------------------------------------

    private async Task<string> TranscribeAsync(
        Take take, WavFile wav, IReadOnlyList<SpeechGroup> groups, LiveRecognition? live, CancellationToken ct)
    {
        // Each group either reuses text live recognition already produced, or is recognized on
        // live recognition's server, or on a server started here once and only if needed.
        GroupRecognizer recognizer = NewRecognizer(take);
        List<string> parts = [];
        ILlamaServer? own = null;
        int early = 0;
        try
        {
            foreach (SpeechGroup group in groups)
            {
                string? done = live?.Recognized(group.Range);
                if (done is not null)
                {
                    early++;
                    parts.Add(done);
                    continue;
                }
                ILlamaServer server;
                if (live is not null)
                {
                    server = await live.ServerAsync(ct).ConfigureAwait(false);
                }
                else
                {
                    own ??= await _s.Servers.StartAsync(
                        new ServerRequest(ServerRole.Asr, AsrRequest.ContextSize, false), take.FilePath("asr-server.log"), ct).ConfigureAwait(false);
                    server = own;
                }
                parts.Add(await recognizer.RecognizeAsync(server, wav, group, ct, "").ConfigureAwait(false));
            }
        }
        finally
        {
            // Live recognition and any server started here are released even when a group fails.
            if (live is not null) { await live.DisposeAsync().ConfigureAwait(false); }
            if (own is not null) { await own.DisposeAsync().ConfigureAwait(false); }
        }
        if (early > 0)
        {
            take.Log($"说话时已识别 {early}/{groups.Count} 段");
        }
        return JoinGroups(groups, parts);
    }

    /// <summary>
    /// Before joining, the end of a part is trimmed when its group was cut mid-speech from the next
    /// group; the last part is never trimmed because it has no next group.
    /// </summary>
    public static string JoinGroups(IReadOnlyList<SpeechGroup> groups, IReadOnlyList<string> parts) =>
        AsrText.JoinParts(parts.Select((p, i) =>
            i + 1 < groups.Count && VadGrouping.CutMidSpeech(groups[i], groups[i + 1]) ? AsrText.TrimCutEnd(p) : p));

    // ---- rewriting ------------------------------------------------------

    private async Task<string> RewriteAsync(
        Take take, PromptTemplate template, string raw, CleanupPreload? preload, CancellationToken ct,
        bool? digits = null, ServerSlot? slot = null)
    {
        // The slot's server is tried first. Then comes the preload's server for this context size
        // and prompt; if the preload cannot supply one it is disposed and a new server starts,
        // logging to a second file name when a preload existed.
        IReadOnlyList<string> vocabulary = _vocabulary();
        var (system, shots) = template.Render(vocabulary, digits ?? _digits());
        JsonObject body = RewriteRequest.Build(system, shots, raw);
        int context = RewriteRequest.ContextSize(raw);
        ILlamaServer? server = slot?.Server;
        if (server is null)
        {
            server = preload is null ? null : await preload.ServerAsync(context, ct, system).ConfigureAwait(false);
            if (server is null && preload is not null)
            {
                await preload.DisposeAsync().ConfigureAwait(false);
            }
            server ??= await _s.Servers.StartAsync(
                new ServerRequest(ServerRole.Llm, context, false),
                take.FilePath(preload is null ? "llm-server.log" : "llm-server-2.log"),
                ct).ConfigureAwait(false);
            // Stored in the slot, the server outlives this call and is disposed by the slot's
            // owner; without a slot it is disposed in the finally block.
            if (slot is not null)
            {
                slot.Server = server;
            }
        }
        try
        {
            string output = RewriteRequest.CleanOutput(
                await server.ChatAsync(body, RewriteRequest.Timeout(raw), ct).ConfigureAwait(false));
            // With digits off, numbers keep their spoken form, and vocabulary words and names from
            // the input are kept in the output.
            if (!(digits ?? _digits()))
            {
                output = Numerals.KeepSpoken(raw, output);
            }
            return VocabularyPresets.KeepSameName(raw, Numerals.KeepWords(raw, output, vocabulary), vocabulary);
        }
        finally
        {
            if (slot is null)
            {
                await server.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// Failures where the model answered but its cleanup cannot be trusted.
    private static bool Untrusted(Failure f) =>
        f.Reason is FailureReason.EmptyResult
            or FailureReason.NotLikeSpeech
            or FailureReason.Translated
            or FailureReason.ChangedRegister;

    private async Task<(string? Text, Failure? Failure)> CleanupAsync(
        Take take, string raw, CleanupPreload? preload, CancellationToken ct, ServerSlot? slot = null)
    {
        string output;
        try
        {
            // The cleanup template is chosen from the input text and the language setting's kind.
            output = await RewriteAsync(take, _config.CleanupFor(raw, Kind()), raw, preload, ct, null, slot).ConfigureAwait(false);
        }
        catch (LlamaServerException ex)
        {
            return (null, ex.Failure);
        }
        if (output.Length == 0)
        {
            // An empty answer counts as EmptyResult, one of the reasons that switches to verbatim.
            return (null, new Failure(FailureReason.EmptyResult, "", null));
        }
        string simplified = Simplified(output);
        // The verdict compares simplified output with the simplified input; a rejection keeps a
        // prefix of the output as detail.
        if (CleanupVerdict.Judge(raw, simplified) is { } reason)
        {
            return (null, new Failure(reason, Py.Prefix(output, 200), null));
        }
        IReadOnlyList<Omission> omissions = new VerbatimChecker(
            _vocabulary(),
            _config.VerbatimFillersFor(raw, Kind()),
            _config.SentenceStartFillers,
            _digits(),
            _config.StandaloneFillers).Omissions(raw, simplified);
        // Omissions are only logged; they never change or reject the result.
        if (omissions.Count > 0)
        {
            take.Log("clean omitted: " + string.Join(" / ", omissions.Select(o =>
                o.Fragment + (o.Replacement.Length > 0 ? " → " + o.Replacement : "") + (o.Repeat ? "（重复）" : ""))));
        }
        // The unsimplified output is returned, with punctuation and numeral fixes applied.
        return (Numerals.LatinNumerals(HangulPunctuation.Fix(output)), null);
    }

    private async Task<(string Text, DictationError? Fallback)> VerbatimAsync(
        Take take, string raw, CleanupPreload? preload, CancellationToken ct, ServerSlot? slot = null)
    {
        SpeechKind? kind = Kind();
        // Digits are used only when the input's kind is not Other.
        bool digits = _digits() && SpokenLanguage.Kind(raw, kind) != SpeechKind.Other;
        string output;
        try
        {
            output = await RewriteAsync(take, _config.Verbatim, raw, preload, ct, digits, slot).ConfigureAwait(false);
        }
        catch (LlamaServerException ex)
        {
            take.Log("verbatim model failed: " + ex.Failure.ZhMessage("整理") + " " + ex.Failure.Detail);
            return (
                RuleVerbatim.Apply(raw, _config.RuleFillersFor(raw, kind), _config.SentenceStartFillers, _config.StandaloneFillers),
                new DictationError(ErrorKind.VerbatimFellBack, ex.Failure, null));
        }
        VerbatimChecker checker = new(
            _vocabulary(),
            _config.VerbatimFillersFor(raw, kind),
            _config.SentenceStartFillers,
            digits,
            _config.StandaloneFillers);
        // Chooses between the model's output and rule text; a rejection is logged and returned as
        // a fell-back notice.
        var (text, rejection) = VerbatimDecision.Choose(
            raw, output, checker, _config.RuleFillersFor(raw, kind), _config.SentenceStartFillers, _config.StandaloneFillers);
        if (rejection is not null)
        {
            take.Log("verbatim rejected: " + rejection.ZhMessage + "\n  model: " + output);
            return (Numerals.LatinNumerals(text), new DictationError(ErrorKind.VerbatimFellBack, null, rejection));
        }
        return (Numerals.LatinNumerals(text), null);
    }

    // ---- state ----------------------------------------------------------

    private void Settle(Take take)
    {
        // Only the take still being processed changes state, so a settle call for an already
        // settled take does nothing; callers hold the gate.
        if (ReferenceEquals(_processingTake, take))
        {
            _processingTake = null;
            SetPhase(DictationPhase.Idle);
        }
    }

    private async Task SettleAsync(Take take, CancellationToken ct)
    {
        try
        {
            // A cancelled run does not wait for the gate; whoever cancelled it has already settled
            // the take under the gate.
            await _gate.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        try
        {
            Settle(take);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void SetPhase(DictationPhase phase)
    {
        // Setting the same phase again raises no event.
        if (_phase == phase) { return; }
        _phase = phase;
        PhaseChanged?.Invoke(phase);
    }

    /// <summary>
    /// With a demo panel, errors go to the panel and the tray is only cleared.
    /// </summary>
    private void Report(IDemoSink? demo, DictationError error)
    {
        if (demo is null)
        {
            ReportError(error);
            return;
        }
        _s.Status.ClearStatus();
        demo.Error(error);
    }

    private void ReportError(DictationError error)
    {
        _s.Status.ClearStatus();
        _s.Status.ReportError(error);
    }

    private double Elapsed(long startTimestamp) => _s.Time.GetElapsedTime(startTimestamp).TotalSeconds;

    /// <summary>
    /// The wait is capped by the timeout, and timeouts and the pipeline's own exceptions are
    /// swallowed; a task that times out keeps running in the background.
    /// </summary>
    private static async Task WaitQuietlyAsync(Task task, TimeSpan timeout)
    {
        try
        {
            await task.WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
        }
        catch (Exception)
        {
        }
    }
}
