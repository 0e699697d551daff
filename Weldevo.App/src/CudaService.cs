/*
 * Tracks an optional CUDA build of the llama server through the states Off, Waiting, Downloading,
 * Ready and Failed, and downloads it on a worker task into the extras store. The installed release
 * manifest decides whether a CUDA package exists; without one, only a build already in the install
 * folder can be used. Wanted queues the download, ModelsReady or Retry start it, and each
 * transition raises Changed, with BecameReady after a finished download. Start keeps at most one
 * download running.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Weldevo.Core.Update;

namespace Weldevo.App;

/// The optional CUDA build of the llama server: downloaded in the background once the models
/// are in, kept in the extras store; the Vulkan build serves until it is ready.
public sealed class CudaService
{
    public const string Name = "cuda";
    private const string ServerPath = @"llama\cuda\llama-server.exe";

    private readonly AppPaths _paths;
    private readonly Action<string> _log;
    private readonly Dispatcher _ui;
    private readonly Component? _extra;
    /// <summary>
    /// Set exactly when _extra is set, which is why later code dereferences it with the
    /// null-forgiving operator.
    /// </summary>
    private readonly ExtraStore? _store;
    /// <summary>
    /// The current download; a finished or absent task lets Start begin another.
    /// </summary>
    private Task? _running;

    public CudaService(AppPaths paths, Action<string> log, Dispatcher ui)
    {
        _paths = paths;
        _log = log;
        _ui = ui;
        _extra = UpdateService.LoadInstalled(paths.ProgramDir, log)?.Extra(Name);
        if (_extra is not null)
        {
            _store = new ExtraStore(paths.ExtrasDir, log);
            _store.RemoveOthers(_extra);
            RemoveInstallFolderBuild();                 // an older release's CUDA build in the install folder
        }
        // A leftover install-folder build counts as Off yet still serves through ServerExe, since
        // there is nothing to download.
        State = InInstallFolder ? CudaState.Off
            : IsReady ? CudaState.Ready : CudaState.Off;
    }

    public CudaState State { get; private set; }
    /// Fraction of the downloaded total — the installer line's progress.
    public double Progress { get; private set; }
    /// The download's size; 0 when the release carries no CUDA build.
    public long Size => _extra?.Package?.Size ?? 0;
    /// State or progress changed — the installer re-reads both.
    public event Action? Changed;
    /// The CUDA build is in place.
    public event Action? BecameReady;

    /// A CUDA build sits in the install folder and the release carries none.
    private bool InInstallFolder => _extra is null && File.Exists(_paths.LlamaCudaExe);

    private void RemoveInstallFolderBuild()
    {
        var dir = Path.GetDirectoryName(_paths.LlamaCudaExe)!;
        try
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, recursive: true);
                _log($"extras: removed the old CUDA build in the install folder ({dir})");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log($"extras: could not remove the old CUDA build in {dir} ({e.Message}); it is not used");
        }
    }

    private bool IsReady => _extra is not null && _store!.IsReady(_extra);

    /// The CUDA server to run; null = none.
    public string? ServerExe => InInstallFolder ? _paths.LlamaCudaExe
        : _extra is null ? null : _store!.PathOf(_extra, ServerPath);

    /// Takes the CUDA build over from an update's backup folder when it is not in place yet.
    public void AdoptFromUpdateBackup()
    {
        // Nothing to adopt here; a ready build only has other stored versions pruned.
        if (_extra is null || IsReady)
        {
            if (_extra is not null) _store!.RemoveOthers(_extra);
            return;
        }
        var backup = Path.Combine(_paths.ProgramDir, ".update-backup");
        try
        {
            foreach (var dir in Directory.Exists(backup) ? Directory.GetDirectories(backup) : Array.Empty<string>())
            {
                // The first backup whose files folder the store accepts wins.
                if (_store!.TryAdopt(_extra, Path.Combine(dir, "files")))
                {
                    State = CudaState.Ready;
                    return;
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log($"extras: looking at {backup} failed ({e.Message})");
        }
    }

    /// Announces the CUDA build when it is available and not in place yet, and starts the
    /// download right away if the models are already in.
    public void Wanted(Func<bool> modelsReady) => _ui.InvokeAsync(() =>
    {
        // Runs on the UI thread; only an Off state with a package to fetch moves on, so repeated
        // calls do nothing.
        if (State != CudaState.Off || _extra?.Package is null || InInstallFolder || IsReady) return;
        Set(CudaState.Waiting);
        if (modelsReady()) Start();
    });

    /// The models reached ready while CUDA was queued behind them.
    public void ModelsReady()
    {
        if (State == CudaState.Waiting) Start();
    }

    /// Fetch again after an earlier failure (the tray action). No-op otherwise.
    public void Retry()
    {
        if (State == CudaState.Failed) Start();
    }

    private void Start()
    {
        // A download still in flight is left alone, so overlapping calls start nothing new.
        if (_running is { IsCompleted: false } || _extra?.Package is not { } package) return;
        var extra = _extra;
        var store = _store!;
        Progress = 0;
        Set(CudaState.Downloading);
        // Integer division rounds down, e.g. 524,288,000 bytes logs as 500 MB.
        _log($"extras: downloading the CUDA build ({package.Size / 1_048_576} MB) for the NVIDIA card");
        // Progress<T> posts to the synchronization context current where it is created, so when
        // Start runs on the UI thread this handler does too.
        var progress = new Progress<UpdateProgress>(p =>
        {
            // Example: 50 MB of 200 MB done gives 0.25; a total of 0 reports the download as
            // complete.
            Progress = p.Total > 0 ? (double)p.Done / p.Total : 1;
            Changed?.Invoke();
        });
        _running = Task.Run(async () =>
        {
            // Only connecting is limited, to 20 seconds; the infinite overall timeout lets a long
            // download finish.
            using var http = new HttpClient(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(20) })
            {
                Timeout = Timeout.InfiniteTimeSpan,
            };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Weldevo-Update");
            var downloader = new UpdateDownloader(http, Path.Combine(store.Root, "staging"), _log);
            try
            {
                await store.DownloadAsync(extra, downloader, UpdateSources.All, progress, CancellationToken.None)
                    .ConfigureAwait(false);
                // The state changes back on the UI thread, where the other transitions happen.
                await _ui.InvokeAsync(() =>
                {
                    Set(CudaState.Ready);
                    BecameReady?.Invoke();
                });
            }
            catch (Exception e) when (e is UpdateDownloadException or IOException or HttpRequestException
                                       or UnauthorizedAccessException or InvalidDataException)
            {
                _log($"extras: the CUDA build did not download ({e.Message}); the Vulkan build until then");
                // Failed is the one state from which Retry starts the download again.
                await _ui.InvokeAsync(() => Set(CudaState.Failed));
            }
        });
    }

    private void Set(CudaState state)
    {
        State = state;
        Changed?.Invoke();
    }
}
