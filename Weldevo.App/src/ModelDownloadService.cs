/*
 * Runs the speech-model download as a set of states (Idle, Downloading, Paused, Failed, Done)
 * around a ModelDownloader, and reports state, progress and errors through events. Start clears
 * the list of tried sources and hands off to StartFrom. StartFrom saves the chosen source and
 * starts two things on workers: the fetch itself and a WatchSpeedAsync loop. When the fetch
 * stalls, the loop asks DownloadPlan for an untried source and restarts from it through StopAsync.
 * MeasureAsync ranks sources and fills a lock-guarded set of source/file pairs holding another
 * version, which Source, CanUse and the switch logic read. Import and cleanup changes pause the
 * fetch, recompute the state from disk and start again if anything is still missing.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows.Threading;

using Weldevo.Core.Config;
using Weldevo.Core.Models;

namespace Weldevo.App;

/// <summary>
/// Downloads the speech model on top of the shared <see cref="ModelDownloader"/>,
/// adding what the sidebar needs: where the model stands even while idle, the source the
/// user asked for, and what went wrong next to the pause button.
/// </summary>
public sealed class ModelDownloadService
{
    /// <summary> The longest a file may take to download for a source to count as able to fetch it. </summary>
    public static readonly TimeSpan CommunityAtMost = TimeSpan.FromHours(2);

    /// <summary>
    /// Sizes the measurement buffers: 64 MB per source for the full ranking, 4 MB per source for a
    /// reachability check.
    /// </summary>
    private const long OneMegabyte = 1024 * 1024;

    private readonly ModelStore _store;
    private readonly ModelDownloader _downloader;
    private readonly AppSettings _settings;
    private readonly Action _save;
    private readonly Action<string> _log;
    /// <summary>
    /// Raise posts every event through this dispatcher, so those handlers run on its thread
    /// whichever worker finished the fetch.
    /// </summary>
    private readonly Dispatcher _ui;

    /// <summary>
    /// Replaced on every StartFrom, so a Pause cancels only the current fetch and its watcher,
    /// which share this token.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// StopAsync awaits this task, so a new fetch never starts while the previous one still holds
    /// its files.
    /// </summary>
    private Task? _running;
    // One measurement at a time: a click while one is running joins it, a click after it has
    // finished asks again.
    private Task<IReadOnlyList<SourceSpeed>>? _measuring;

    // The sources tried since the last start, and the source/file pairs where a source holds
    // another version of a file.
    private readonly HashSet<string> _tried = [];
    /// <summary>
    /// _wrong is locked on itself for every write and copy, because MeasureAsync fills it from a
    /// thread-pool task.
    /// </summary>
    private readonly HashSet<string> _wrong = [];

    public ModelDownloadService
    (
        ModelStore store,
        AppSettings settings,
        Action save,
        Action<string> log,
        Dispatcher ui
    )
    {
        _store = store;
        _settings = settings;
        _save = save;
        _log = log;
        _ui = ui;

        // No request timeout: it would cover reading the whole body of a large file.
        // ConnectTimeout bounds each connection attempt instead.
        SocketsHttpHandler handler = new()
        {
            ConnectTimeout = TimeSpan.FromSeconds(20)
        };

        HttpClient client = new(handler)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        // ToString(3) keeps major.minor.build, for example "2.1.0". The fallback "1.0" is used
        // when the assembly carries no version.
        string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0";

        client.DefaultRequestHeaders.UserAgent.ParseAdd("Weldevo/" + version);

        _downloader = new ModelDownloader(client, store);

        // Files already complete on disk put the service straight into Done, with no fetch.
        State = AllReady ? DownloadState.Done : DownloadState.Idle;
    }

    public IReadOnlyList<ModelSpec> Specs => ModelDownloader.DownloadOrder(_store.DownloadSpecs);

    /// <summary>
    /// Recomputed on every read, so Source, CanUse and the watcher see files that finished since
    /// the last call.
    /// </summary>
    private IReadOnlyList<ModelSpec> MissingSpecs => Specs.Where(s => !_store.IsReady(s)).ToList();

    /// <summary> Which source every file was switched to this run, once the plan had to change. </summary>
    public SourceSwitch? Switched { get; private set; }

    /// <summary>
    /// Where a file is known to sit in another version. The HashSet may be changed on a worker
    /// right now - enumerating it while that happens is undefined, and this getter is read from
    /// other threads. A snapshot costs one allocation per read and cannot tear.
    /// </summary>
    private IReadOnlySet<string> Wrong { get { lock (_wrong) { return _wrong.ToHashSet(); } } }

    /// <summary>The sources tried, as a snapshot for the same reason: the fetch and the watcher read it on workers.</summary>
    private IReadOnlySet<string> Tried { get { lock (_tried) { return _tried.ToHashSet(); } } }

    public long TotalBytes => Specs.Sum(s => s.Size);

    /// <summary>
    /// Counts only what is left to fetch. A 500 MB file whose part file already holds 120 MB adds
    /// 380 MB.
    /// </summary>
    public long MissingBytes => Specs.Where(s => !_store.IsReady(s)).Sum(s => s.Size - PartLength(s));

    public DownloadState State { get; private set; }

    public DownloadProgress? Progress { get; private set; }

    /// <summary> The message of the last failure, null while none stands. </summary>
    public string? Error { get; private set; }

    /// <summary> The last failure was a file whose hash did not match. </summary>
    public bool LastFailureWasHashMismatch { get; private set; }

    /// <summary>
    /// How fast each source can feed the app, measured once a session and refreshed only when
    /// asked. <c>null</c> until measured.
    /// </summary>
    public IReadOnlyList<SourceSpeed>? Speeds { get; private set; }

    /// <summary>
    /// Which host a download starts from - and the one a file that exists only on it comes from,
    /// whatever the setting says. It is the running one once a switch has picked one.
    /// </summary>
    public DownloadSource Source =>
        DownloadPlan.Pick(DownloadSources.ById(_settings.DownloadSource), MissingSpecs, Speeds, Wrong);

    public bool CanUse(DownloadSource source) => DownloadPlan.Delivers(source, MissingSpecs, Wrong);

    /// <summary> Whether the source holds another version of a file that is still missing. </summary>
    public bool HasOtherVersion(DownloadSource source) =>
        MissingSpecs.Any(s => Wrong.Contains(DownloadPlan.Key(source, s)));

    /// <summary> True once every file the recognizer uses is in place. </summary>
    public bool AsrReady => Specs.Where(s => !s.IsCleanup).All(_store.IsReady);

    /// <summary> The ASR-owned cleanup that the download queue fetches with the speech files. </summary>
    public ModelSpec Cleanup => _store.Cleanup;

    public bool AllReady => Specs.All(_store.IsReady);

    public event Action? Changed;

    /// <summary> The speech model just became usable while the cleanup model is still fetching. </summary>
    public event Action? AsrBecameReady;

    public event Action? Completed;

    public event Action? FailedEvent;

    /// <summary>
    /// Length of the resume file next to the model file. Returns 0 when there is none or it cannot
    /// be read.
    /// </summary>
    private long PartLength(ModelSpec s)
    {
        try
        {
            FileInfo part = new(_store.PathOf(s) + ".part");

            return part.Exists ? part.Length : 0;
        }
        catch (IOException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Measures how fast every source delivers the model, and checks alongside which sources
    /// hold another version of a file.
    /// </summary>
    public Task<IReadOnlyList<SourceSpeed>> MeasureAsync(bool again = false)
    {
        // The first call always starts a measurement. Later calls return the same task, and with
        // again a new one starts only after the previous task has finished or faulted.
        if (_measuring is null || (again && _measuring.IsCompleted))
        {
            // Read on the calling thread before the work moves to the thread pool.
            IReadOnlyList<ModelSpec> specs = Specs;

            _measuring = Task.Run(async () =>
            {
                // Started without awaiting, so the 6-second size check overlaps the 3-second speed
                // measurement.
                Task<IReadOnlySet<string>> sizes =
                    _downloader.CheckSizesAsync(DownloadSources.All, specs, TimeSpan.FromSeconds(6), CancellationToken.None);

                IReadOnlyList<SourceSpeed> speeds =
                    await _downloader.MeasureAsync(DownloadSources.All, specs, TimeSpan.FromSeconds(3), CancellationToken.None, 64 * OneMegabyte);

                // The size check settles before the speeds are published.
                IReadOnlySet<string> wrong = await sizes;

                // Merged under the lock because the Wrong getter copies this set from other
                // threads.
                lock (_wrong)
                {
                    _wrong.UnionWith(wrong);
                }

                if (wrong.Count > 0)
                {
                    _log("another version at: " + string.Join(", ", wrong));
                }

                return speeds;
            });

            // Runs on the thread pool. A faulted measurement leaves Speeds as it was, and
            // MeasureAsync(true) may try again.
            _measuring.ContinueWith(t =>
            {
                // IsCompletedSuccessfully: a faulted task's Result throws.
                if (t.IsCompletedSuccessfully)
                {
                    Speeds = t.Result;
                    // Rates are shown in decimal megabytes with one digit: 12,340,000 B/s is
                    // logged as "12.3 MB/s".
                    _log("download speed: " + string.Join(", ", t.Result.Select(s => $"{s.Source.Id} {(s.BytesPerSecond is { } bps ? $"{bps / 1e6:F1} MB/s" : "unreachable")}")));
                    Raise(Changed);
                }
            }, TaskScheduler.Default);
        }

        return _measuring;
    }

    /// <summary>
    /// Whether any host that has the file can deliver it within <see cref="CommunityAtMost"/>,
    /// judged from a short speed measurement of each.
    /// </summary>
    public async Task<bool> CanFetchAsync(ModelSpec spec)
    {
        // Only sources whose Has reports this file are measured.
        IReadOnlyList<DownloadSource> sources = [.. DownloadSources.All.Where(s => s.Has(spec))];

        // A short buffer rather than the whole file: it tells a slow connection apart without
        // spending megabytes per host. MeasureAsync keeps the 64 MB.
        IReadOnlyList<SourceSpeed> speeds = await Task.Run(
            () => _downloader.MeasureAsync(sources, [spec], TimeSpan.FromSeconds(3), CancellationToken.None, 4 * OneMegabyte));

        // Unreachable sources count as 0 B/s, so the result is 0 when none answered.
        double best = speeds.Max(s => s.BytesPerSecond ?? 0);

        _log(spec.Key + " reachable: " + string.Join(", ", speeds.Select(s => $"{s.Source.Id} {(s.BytesPerSecond is { } bps ? $"{bps / 1e6:F1} MB/s" : "unreachable")}")));

        // Seconds needed is size divided by the best rate. A 2,000,000,000-byte file at 500,000
        // B/s needs 4000 s, within 7200, so true; at 200,000 B/s it needs 10000 s, so false.
        return best > 0 && spec.Size / best <= CommunityAtMost.TotalSeconds;
    }

    public void Start(DownloadSource? source = null)
    {
        // Does nothing while a fetch runs or when every file is already in place.
        if (State == DownloadState.Downloading || AllReady)
        {
            return;
        }

        // A fresh walk: a user who asks again gets every source afresh, whatever order was set.
        lock (_tried) { _tried.Clear(); }
        Switched = null;
        StartFrom(source);
    }

    private void StartFrom(DownloadSource? source)
    {
        // Checked again because the watcher and SwitchSourceAsync reach here directly after
        // StopAsync.
        if (State == DownloadState.Downloading || AllReady)
        {
            return;
        }

        // A requested source is kept only when CanUse accepts it; otherwise the plan's pick from
        // Source is used.
        source = source is not null && CanUse(source) ? source : Source;

        // Once recorded, DownloadPlan.Next is handed this source in _tried for the rest of the
        // run, until Start or SwitchSourceAsync clears the set.
        lock (_tried) { _tried.Add(source.Id); }

        // The user's pick (or the fastest host) becomes the model's address, so the app
        // keeps loading it from where the downloaded files actually live.
        _settings.DownloadSource = source.Id;
        _save();

        _cts = new CancellationTokenSource();

        CancellationToken ct = _cts.Token;

        // Captured before the fetch so AsrBecameReady is raised once, when the recognizer files go
        // from missing to ready; the closure flips it to true.
        bool asrWasReady = AsrReady;

        // Set before the worker starts, so a second Start arriving meanwhile hits the guard.
        State = DownloadState.Downloading;
        Error = null;
        Raise(Changed);

        _log("download: start from " + source.Id);

        // Progress<T> runs each report on the synchronization context current when it was created,
        // or on the thread pool when there was none.
        Progress<DownloadProgress> progress = new(p =>
        {
            Progress = p;
            Changed?.Invoke();

            if (!asrWasReady && AsrReady)
            {
                asrWasReady = true;
                _log("download: recognition model ready");
                AsrBecameReady?.Invoke();
            }
        });

        // Watched, not trusted: a host that accepts a TCP connection but then stalls - it happens - leaves the whole fetch hanging on its long timeout.
        _ = WatchSpeedAsync(source, ct);

        // Outcomes map to states: a finished fetch gives Done, a cancellation gives Paused, a
        // ModelDownloadException gives Failed with the hash flag and FailedEvent (or, for wrong
        // bytes, a switch to the next source), and any other
        // exception gives Failed with the full exception logged.
        _running = Task.Run(async () =>
        {
            try
            {
                await _downloader.DownloadAsync(Specs, source, progress, ct).ConfigureAwait(false);

                Finish(DownloadState.Done, null, false);
                // Raised on every completion, also when the progress callback already raised it
                // earlier in this run.
                Raise(AsrBecameReady);
                Raise(Completed);
            }
            catch (OperationCanceledException)
            {
                // Both Pause and a source switch end here. The state stays Paused until StartFrom
                // sets Downloading again.
                Finish(DownloadState.Paused, null, false);
            }
            catch (ModelDownloadException failed)
            {
                // Wrong bytes move the fetch on to the next source that carries the file, named as a
                // wrong-file switch; with none left the failure is reported.
                DownloadSource? next = failed.HashMismatch
                    ? DownloadPlan.NextAfterWrongFile(source, Tried, MissingSpecs, Speeds, Wrong) : null;
                Finish(DownloadState.Failed, failed.Message, failed.HashMismatch);

                _log("download: failed - " + failed.Message + (next is null ? "" : "; switching to " + next.Id));
                if (next is not null)
                {
                    _ui.BeginInvoke(new Action(() => { Switched = new SourceSwitch(next, source, true); StartFrom(next); }));
                    return;
                }
                Raise(FailedEvent);
            }
            catch (Exception error)
            {
                Finish(DownloadState.Failed, error.Message, false);
                _log("download: failed - " + error);
            }
        });
    }

    /// <summary>
    /// Only requests cancellation. State changes later, when the fetch task catches the
    /// cancellation and calls Finish.
    /// </summary>
    public void Pause() => _cts?.Cancel();

    /// <summary>
    /// Pauses the running download and starts the same model from another host, resuming what
    /// has finished downloading. Picking a host while nothing is running only changes where the
    /// next download starts.
    /// </summary>
    public async Task SwitchSourceAsync(DownloadSource source)
    {
        // A source chosen by the user starts a fresh walk over all sources.
        lock (_tried) { _tried.Clear(); }
        Switched = null;

        if (State != DownloadState.Downloading)
        {
            _settings.DownloadSource = source.Id;
            _save();
            Raise(Changed);

            return;
        }

        // StopAsync returns after the fetch has gone through Finish, so StartFrom's Downloading
        // guard lets the new fetch through.
        await StopAsync();
        StartFrom(source);
    }

    /// <summary> Pauses the running fetch and waits for its files to be closed. </summary>
    private async Task StopAsync()
    {
        Pause();

        if (_running is { } running)
        {
            // Resumes on the caller's context, so StartFrom after StopAsync runs on the UI thread
            // when the caller was there.
            await running.ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Watches a running fetch: once it turns out slow, the fetch moves to the next source the
    /// plan names. Whatever part is done stays, and the new fetch resumes it.
    /// </summary>
    private async Task WatchSpeedAsync(DownloadSource source, CancellationToken ct)
    {
        SlowWatch watch = new();

        Stopwatch clock = Stopwatch.StartNew();

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Polls once a second. Cancellation makes Delay throw, which ends the loop through
                // the catch below.
                await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);

                DownloadProgress? p = Progress;

                // Connecting and retrying phases reset the watch, so setup time is never judged
                // as a stall.
                bool idle = p is null || p.Phase is DownloadPhase.Connecting or DownloadPhase.Retrying;

                if (idle)
                {
                    watch.Reset();
                    continue;
                }

                // Feed gets the elapsed seconds and the bytes done so far. Only a true result goes
                // on to consider a switch.
                if (!watch.Feed(clock.Elapsed.TotalSeconds, p!.AllDone))
                {
                    continue;
                }

                // Reset so that, when no switch follows, the next stall is judged from fresh
                // samples.
                watch.Reset();

                // The plan is given the sources already tried, the files still missing, the
                // measured speeds and the other-version pairs.
                DownloadSource? next = DownloadPlan.Next(source, Tried, MissingSpecs, Speeds, 2e6, Wrong);

                _log($"download: {source.Id} is slow; " + (next is null ? (Speeds == null ? "measuring the sources" : "no faster source to switch to") : "switching to " + next.Id));

                // With nothing to switch to and no measurement yet, measuring gives the next stall a ranking.
                if (next is null)
                {
                    // Once speeds exist and still no source qualifies, the fetch simply stays on
                    // its current host.
                    if (Speeds is null)
                    {
                        _ = MeasureAsync();
                    }

                    continue;
                }

                // Posted to the dispatcher, so stopping and restarting run on the UI thread like a
                // user's switch. The loop returns right after, because StopAsync cancels this
                // watcher's token anyway.
                _ui.BeginInvoke(new Action(async () =>
                {
                    // The fetch may have ended - and been reported - between the check above and here.
                    if (State != DownloadState.Downloading || ct.IsCancellationRequested)
                    {
                        return;
                    }

                    await StopAsync();

                    // The switch is named only once a fetch has started on the new host.
                    Switched = new SourceSwitch(next, source, false);
                    // StartFrom adds to _tried without clearing it, so repeated stalls move on
                    // through sources not yet tried.
                    StartFrom(next);
                }));

                return;
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Copies the model files from a folder the user points at, then resumes a download that
    /// was running before.
    /// </summary>
    public async Task<int> ImportAsync(string folder)
    {
        // Captured before StopAsync, because State stays Downloading until the cancelled fetch reports
        // back.
        bool wasDownloading = State == DownloadState.Downloading;

        await StopAsync();

        Progress<DownloadProgress> progress = new(p =>
        {
            Progress = p;
            Changed?.Invoke();
        });

        // Imports with CancellationToken.None, so an import cannot be paused.
        IReadOnlyList<ModelSpec> done = await Task.Run(() => _downloader.ImportAsync(folder, Specs, progress, CancellationToken.None));

        _log("import from " + folder + ": " + string.Join(", ", done.Select(s => s.File)));

        // Recomputed from what is now on disk, whatever the imported list contains.
        State = AllReady ? DownloadState.Done : DownloadState.Idle;

        Raise(Changed);

        if (AllReady)
        {
            Raise(Completed);
        }
        else if (wasDownloading)
        {
            // Goes through Start, so the resumed fetch walks every source afresh.
            Start();
        }

        return done.Count;
    }

    /// <summary>
    /// The cleanup model changed: stops a running fetch, then either announces that everything
    /// is in place or starts fetching what is missing.
    /// </summary>
    /// <param name="announce">Whether to raise <see cref="Completed"/> when everything is in place.</param>
    public async Task CleanupChangedAsync(bool announce = true)
    {
        if (State == DownloadState.Downloading)
        {
            await StopAsync();
        }

        // The state comes from the files on disk, so a changed cleanup model that is missing turns
        // Done back into Idle.
        State = AllReady ? DownloadState.Done : DownloadState.Idle;

        Raise(Changed);

        if (AllReady)
        {
            if (announce)
            {
                Raise(Completed);
            }
        }
        else
        {
            // Fetches whatever is missing, including the new cleanup model.
            Start();
        }
    }

    /// <summary> Resumes a download that was running when the app last closed. </summary>
    public void ResumeIfStarted()
    {
        // AllReady: no second download of the models already on disk.
        if (_settings.DownloadSource is not null && !AllReady)
        {
            // A saved source means a download was started before, since StartFrom saves it at
            // every start.
            Start();

            return;
        }

        // Everything is in place but a model is pending: raise Completed for it.
        if (AllReady && _store.Pending is not null)
        {
            Raise(Completed);
        }
    }

    private void Finish(DownloadState state, string? error, bool hashMismatch)
    {
        // A fetch that ends in a pause or failure after every file has landed still reports Done.
        State = AllReady ? DownloadState.Done : state;
        Error = error;

        LastFailureWasHashMismatch = hashMismatch;
        Raise(Changed);
    }

    private void Raise(Action? handler)
    {
        if (handler is not null)
        {
            // BeginInvoke returns at once, so handlers run later and read the state as it is when
            // they run.
            _ui.BeginInvoke(handler);
        }
    }
}
