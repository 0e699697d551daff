using System.IO;
using System.Windows.Threading;
using Weldevo.Core.Config;
using Weldevo.Core.Models;

using System.Net.Http;

namespace Weldevo.App;

/// <summary>
/// Wires the downloader to the UI.
///
/// It owns the <see cref="HttpClient"/> for the session (created once, kept
/// alive so the connection pool is reused across files — new client per file
/// would pay TLS setup every time) and the <see cref="CancellationTokenSource"/>
/// that backs Pause.
///
/// Events are marshalled to the UI thread here, not in the page: the download
/// task completes on a thread-pool thread, and every subscriber updating a
/// ProgressBar would otherwise have to remember.
/// </summary>
public sealed class ModelDownloadService
{
    private readonly ModelStore _store;
    private readonly ModelDownloader _downloader;
    private readonly AppSettings _settings;
    private readonly Action _save;
    private readonly Action<string> _log;
    private readonly Dispatcher _ui;

    private CancellationTokenSource? _cts;
    private Task? _running;

    public ModelDownloadService(ModelStore store, AppSettings settings,
                                Action save, Action<string> log, Dispatcher ui)
    {
        _store = store;
        _settings = settings;
        _save = save;
        _log = log;
        _ui = ui;

        var handler = new SocketsHttpHandler
        {
            // The failure mode this timeout guards against is a black-holed
            // SYN, not a slow ramp.
            ConnectTimeout = TimeSpan.FromSeconds(20),
        };
        var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        var version = System.Reflection.Assembly.GetExecutingAssembly()
                          .GetName().Version?.ToString(3) ?? "1.0";
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"Weldevo/{version}");

        _downloader = new ModelDownloader(http, _store);

        State = AllReady ? DownloadState.Done : DownloadState.Idle;
    }

    public IReadOnlyList<ModelSpec> Specs => ModelDownloader.DownloadOrder(_store.Specs);

    public long TotalBytes => Specs.Sum(s => s.Size);

    /// <summary>Bytes not yet on disk, for the page's headline figure.</summary>
    public long MissingBytes => Specs.Where(s => !_store.IsReady(s))
                                     .Sum(s => s.Size - PartLength(s));

    public DownloadState State { get; private set; }
    public DownloadProgress? Progress { get; private set; }
    public string? Error { get; private set; }

    /// <summary>Null until a measurement has completed.</summary>
    public IReadOnlyList<SourceSpeed>? Speeds { get; private set; }

    /// <summary>
    /// The line a download actually uses: the explicit pick if there is one,
    /// otherwise the fastest measured, otherwise HuggingFace.
    ///
    /// This is what the source box SHOWS. It must agree with what gets
    /// downloaded.
    /// </summary>
    public DownloadSource Source =>
        DownloadSources.ById(_settings.DownloadSource)
        ?? Speeds?.FirstOrDefault(s => s.Reachable)?.Source
        ?? DownloadSources.HuggingFace;

    /// <summary>True when the **recognition** model is ready, which is what gates
    /// dictation, independent of the cleanup model. The dictation page reads this
    /// to stop treating one missing file as "go download the set".</summary>
    public bool AsrReady => Specs.Where(s => !s.IsCleanup).All(_store.IsReady);

    public ModelSpec? Cleanup => _store.Cleanup;

    public bool AllReady => Specs.All(_store.IsReady);

    /// <summary>Always marshalled to the UI thread.</summary>
    public event Action? Changed;
    /// <summary>Fires the moment the **recognition** model (the one file on the
    /// dictation critical path) completes, which can be well before the whole
    /// set. The page uses this to become usable early instead of holding the
    /// user on a download screen for a file they may never switch on.
    /// </summary>
    public event Action? AsrBecameReady;

    public event Action? Completed;

    public event Action? FailedEvent;

    public bool LastFailureWasHashMismatch { get; private set; }

    private long PartLength(ModelSpec s)
    {
        try
        {
            var f = new FileInfo(_store.PathOf(s) + ".part");
            return f.Exists ? f.Length : 0;
        }
        catch (IOException) { return 0; }
    }

    /// One range request per candidate; cached so re-entering the page does
    /// not re-probe.
    public Task<IReadOnlyList<SourceSpeed>> MeasureAsync(bool again = false)
    {
        if (_measuring is null || (again && _measuring.IsCompleted))
        {
            // The LARGEST file decides the line: a weight swap stalls on the
            // connection, and small files finish in half a second on anything.
            var probe = Specs.MaxBy(s => s.Size)!;
            _measuring = Task.Run(() => _downloader.MeasureAsync(
                DownloadSources.All, probe, TimeSpan.FromSeconds(3),
                CancellationToken.None));

            _measuring.ContinueWith(t =>
            {
                if (t.IsCompletedSuccessfully)
                {
                    Speeds = t.Result;
                    _log("download speed: " + string.Join(", ",
                        t.Result.Select(s => $"{s.Source.Id} " +
                            (s.BytesPerSecond is double v ? $"{v / 1_000_000:F1} MB/s" : "unreachable"))));
                    Raise(Changed);
                }
            }, TaskScheduler.Default);
        }
        return _measuring;
    }

    private Task<IReadOnlyList<SourceSpeed>>? _measuring;

    /// <summary>Stops the in-flight download without losing what arrived.</summary>
    public void Pause() => _cts?.Cancel();

    /// <summary>
    /// Pauses, waits for the transfer to actually stop, then re-evaluates the
    /// file set: reports it complete, or starts fetching what is missing.
    /// </summary>
    public async Task CleanupChangedAsync()
    {
        if (State == DownloadState.Downloading)
        {
            Pause();
            var t = _running; if (t is not null) await t;
        }
        State = AllReady ? DownloadState.Done : DownloadState.Idle;
        Raise(Changed);

        if (AllReady) Raise(Completed);
        else Start();
    }

    public void Start(DownloadSource? source = null)
    {
        if (State == DownloadState.Downloading || AllReady) return;

        source ??= Source;
        _settings.DownloadSource = source.Id;
        _save();

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var asrWasReady = AsrReady;

        State = DownloadState.Downloading;
        Error = null;
        Raise(Changed);
        _log($"download: start from {source.Id}");

        var progress = new Progress<DownloadProgress>(p =>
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

        _running = Task.Run(async () =>
        {
            try
            {
                await _downloader.DownloadAsync(Specs, source,
                    progress, ct).ConfigureAwait(false);

                Finish(DownloadState.Done, null);
                _log("download: all models ready");
                Raise(Completed);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Pause, not failure. The .part is on disk and the next Start
                // continues from it.
                Finish(DownloadState.Paused, null);
                _log("download: paused");
            }
            catch (ModelDownloadException ex)
            {
                var message = ex.HashMismatch
                    ? Ui.Text("DlHashMismatch")
                    : ex.InnerException?.Message ?? ex.Message;
                Finish(DownloadState.Failed, message, ex.HashMismatch);
                _log($"download failed: {ex.Message}");
                Raise(FailedEvent);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Finish(DownloadState.Failed, ex.Message);
                _log($"download failed: {ex}");
                Raise(FailedEvent);
            }
        });
    }

    /// <summary>
    /// Switches the source the download uses. While idle it only records the
    /// choice; mid-download it pauses, waits for the transfer to stop, and
    /// starts again from the new source.
    /// </summary>
    public async Task SwitchSourceAsync(DownloadSource source)
    {
        if (State != DownloadState.Downloading)
        {
            _settings.DownloadSource = source.Id;
            _save();
            return;
        }

        Pause();
        var t = _running;
        if (t is not null) await t;

        Start(source);
    }

    /// <summary>Copies verified files from a local folder, no network.</summary>
    public async Task<int> ImportAsync(string folder)
    {
        var wasDownloading = State == DownloadState.Downloading;
        Pause();
        var running = _running;
        if (wasDownloading && running is not null) await running;
        var progress = new Progress<DownloadProgress>(p =>
        {
            Progress = p; Changed?.Invoke();
        });

        var imported = await Task.Run(() => _downloader.ImportAsync(
                folder, Specs, progress, CancellationToken.None));

        _log($"import from {folder}: {string.Join(", ", imported.Select(s => s.File))}");
        State = AllReady ? DownloadState.Done : DownloadState.Idle;
        Raise(Changed);

        if (AllReady) Raise(Completed);
        else if (wasDownloading) Start();

        return imported.Count;
    }

    /// <summary>Resumes a download the user started before closing the app.</summary>
    public void ResumeIfStarted()
    {
        // A preference for the line implies they pressed Download once before.
        if (_settings.DownloadSource is not null && !AllReady) Start();
    }

    private void Finish(DownloadState state, string? error,
                        bool hashMismatch = false)
    {
        State = AllReady ? DownloadState.Done : state;
        Error = error;
        LastFailureWasHashMismatch = hashMismatch;
        Raise(Changed);
    }

    // BeginInvoke rather than Invoke: the download task must not block on a
    // UI that is itself blocked reading the log.
    private void Raise(Action? handler)
    {
        if (handler is not null)
            _ui.BeginInvoke(handler);
    }
}
