/*
 * Keeps the update state of a running program and takes it from checking to handing over. A timer
 * runs periodic checks, which compare the fetched manifest with the installed record in
 * components.json. UpgradeAsync downloads only the needed pieces and writes the new record next to
 * them. It then waits for the program to be idle, saves a plan, starts the helper outside this
 * process's job (elevated when the install folder is not writable), and exits. Every stage change
 * goes through Set, which raises Changed. UpgradeAsync acts only after CheckAsync has set Latest.
 */
using System.IO;
using System.Net.Http;
using Microsoft.Win32;
using Weldevo.Core;
using Weldevo.Core.About;
using Weldevo.Core.Update;
using Weldevo.Windows;

namespace Weldevo.App;

/// <summary>
/// Checking, Downloading, Waiting and Installing count as busy, which blocks new checks and
/// upgrades. Idle means no installed record was found.
/// </summary>
public enum UpdateStage {
    Idle, UpToDate, Checking, Available, Failed, AdminDenied, Downloading, Waiting, Installing,
}

/// <summary>
/// Whether a new version exists, whether it has been downloaded, and getting from here to there.
/// It announces, downloads in the background, and hands over to the helper the next time the
/// program is idle.
/// </summary>
public sealed class UpdateService {
    /// <summary>The first check of a session is shortly after start.</summary>
    public static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(1);
    /// <summary>A running session asks once a day.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromHours(24);

    /// <summary>The AppId the installer setup registers under, so the updater can find the install again.</summary>
    const string AppId = "{6F0B7C2E-4D2A-4E8B-9C51-3A7D2E9B8F14}_is1";

    readonly AppPaths _paths;
    /// <summary>
    /// This is a function rather than a snapshot, so a change to the automatic-check setting takes
    /// effect at the next tick.
    /// </summary>
    readonly Func<AppSettings> _settings;
    readonly Action<string> _log;
    readonly HttpClient _http;
    readonly IReadOnlyList<UpdateSource> _sources;
    readonly UpdateDownloader _downloader;
    /// <summary>
    /// A WPF dispatcher timer raises Tick on the dispatcher thread, so checks start on the UI
    /// thread like the rest of the state changes.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _timer = new();

    public UpdateManifest? Installed { get; }
    public UpdateStage Stage { get; private set; }
    public LatestManifest? Latest { get; private set; }
    public long DownloadSize { get; private set; }
    public double Progress { get; private set; }
    public string? Error { get; private set; }
    public DateTime? CheckedAt { get; private set; }

    public bool IsBusy => Stage is UpdateStage.Checking or UpdateStage.Downloading or UpdateStage.Waiting or UpdateStage.Installing;

    public event Action? Changed;
    /// <summary>A newer version was found.</summary>
    public event Action<UpdateManifest>? Found;

    /// <param name="settings">Read at each periodic check.</param>
    public UpdateService(AppPaths paths, Func<AppSettings> settings, Action<string> log) {
        _paths = paths;
        _settings = settings;
        _log = log;
        // Only connecting is limited, to 20 s. The overall timeout is removed, so HttpClient's
        // default of 100 s cannot cut off a long download.
        _http = new(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(20) }) {
            Timeout = Timeout.InfiniteTimeSpan,
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Weldevo-Update");
        // A non-empty test variable replaces every regular source rather than being added to them.
        _sources = TestSource() is { } test ? [test] : UpdateSources.All;
        _downloader = new(_http, Path.Combine(paths.UpdateDir, "staging"), log);
        Installed = LoadInstalled(paths.ProgramDir, log);
        Stage = Installed is null ? UpdateStage.Idle : UpdateStage.UpToDate;
        _timer.Tick += (_, _) => {
            // The first tick comes FirstCheck after StartSchedule; from then on the interval is a
            // day. Example: start, a check after 1 minute, then every 24 hours.
            _timer.Interval = Every;
            if (_settings().AutoCheckUpdates) _ = CheckAsync(false);
        };
    }

    /// <summary>Where to take the next release from <i>during tests</i> — a URL prefix.</summary>
    static UpdateSource? TestSource() {
        string? url = Environment.GetEnvironmentVariable("WELDEVO_UPDATE_SOURCE");
        // Trailing slashes are trimmed so that a prefix ending in "/" gives "prefix/update.json",
        // not "prefix//update.json".
        return url is { Length: > 0 }
            ? new("test", url.TrimEnd('/') + "/update.json", p => url.TrimEnd('/') + "/" + p.File, true)
            : null;
    }

    /// <summary>The version currently installed, read from the program's own record next to it.</summary>
    internal static UpdateManifest? LoadInstalled(string programDir, Action<string> log) {
        string file = Path.Combine(programDir, "components.json");
        // A missing or unreadable record gives null. The stage then stays Idle, and checks and the
        // schedule are turned off.
        try { return File.Exists(file) ? UpdateManifest.Parse(File.ReadAllText(file)) : null; }
        catch (Exception x) when (x is IOException or FormatException or System.Text.Json.JsonException)
            { log($"update: {file}: {x.Message}"); return null; }
    }

    public void StartSchedule() {
        if (Installed is null) return; // no knowledge of what is installed: nothing is compared against
        _timer.Interval = FirstCheck;
        _timer.Start();
    }

    /// <summary>
    /// The changelog entries newer than the installed version, in the interface's language or
    /// else in English.
    /// </summary>
    public IReadOnlyList<Release> WhatsNew() {
        // The entry in the interface language is tried first, then "en". Example: installed 1.2.0
        // with entries 1.3.0, 1.2.5 and 1.2.0 gives the first two. Entries whose version does not
        // parse are dropped.
        if (Latest?.Manifest is { Changelog: { } log } && Installed is not null
            && (log.TryGetValue(Ui.LanguageTag(Ui.Current), out string? text) || log.TryGetValue("en", out text)))
            return Changelog.Parse(text).Where(r => Version.TryParse(r.Version, out var v)
                && v > Installed.ParsedVersion).ToList();
        return [];
    }

    public async Task CheckAsync(bool manual) {
        // IsBusy also covers Checking, so a timer tick during a manual check is ignored.
        if (Installed is null || IsBusy) return;
        var before = Stage;
        Set(UpdateStage.Checking);
        var checker = new UpdateChecker(_http, _sources, _log,
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE9qWPVcjftHQsegzqse+22JK3A92leUJhtgC+o+cFCHlkn+DTFEfDUDvFKlIQ8LclwKiI8NewW9uecRYlhzH/kw==");
        LatestManifest? latest = await checker.FetchAsync(CancellationToken.None).ConfigureAwait(true);
        // A failed manual check shows Failed. A failed automatic one quietly puts back the stage
        // shown before, so an Available update stays offered.
        if (latest is null) { Set(manual ? UpdateStage.Failed : before == UpdateStage.Checking ? UpdateStage.UpToDate : before); return; }
        CheckedAt = DateTime.Now;

        // An equal or older version clears Latest, which keeps UpgradeAsync from acting on a stale
        // result.
        if (latest.Manifest.ParsedVersion <= Installed.ParsedVersion) {
            Latest = null;
            Set(UpdateStage.UpToDate);
            return;
        }
        Latest = latest;
        // Only the pieces that differ are counted. The log shows the total in whole KB, for
        // example 1,536,000 bytes as 1500 KB.
        DownloadSize = UpdateDiff.DownloadSize(UpdateDiff.Needed(Installed, latest.Manifest));
        _log($"update: {latest.Manifest.Version} is out ({DownloadSize / 1024} KB to download, from {latest.Source.Id})");
        Set(UpdateStage.Available);
        Found?.Invoke(latest.Manifest);
    }

    /// <summary>
    /// Download what differs — per piece, from whichever source will serve it — then wait until
    /// the program is idle and hand over to the helper.
    /// </summary>
    public async Task UpgradeAsync(Func<bool> idle, Func<Task> exit) {
        if (Installed is null || Latest is null || IsBusy) return;
        var latest = Latest;
        Error = null;
        Progress = 0;
        Set(UpdateStage.Downloading);
        var needed = UpdateDiff.Needed(Installed, latest.Manifest);
        // The source that answered the check is tried first. OrderBy is stable, so the rest keep
        // their listed order.
        var sources = _sources.OrderBy(s => s.Id == latest.Source.Id ? 0 : 1).ToList();
        // Progress<T> posts to the context it was created on, so updates from the background
        // download reach the UI thread. A total of 0 counts as complete; 3 of 12 units gives 0.25.
        var progress = new Progress<UpdateProgress>(p => {
            Progress = p.Total > 0 ? (double)p.Done / p.Total : 1;
            Changed?.Invoke();
        });
        string prepared;
        try {
            // The download runs on the thread pool, so the UI keeps responding. This also requires
            // the progress callback above to marshal back.
            prepared = await Task.Run(() => _downloader.PrepareAsync(latest.Manifest, needed, sources, progress, CancellationToken.None));
            // The new version's own record goes with its files, so that after the swap the installed
            // record is already the one to compare against — and, if the swap is undone, so that a
            // failed update reverts the record too. `Changelog` is stripped first: it is display
            // data, and would outgrow this record over time.
            await File.WriteAllTextAsync(Path.Combine(prepared, "components.json"),
                (latest.Manifest with { Changelog = null }).ToJson());
        } catch (Exception x) when (x is UpdateDownloadException or IOException or HttpRequestException or UnauthorizedAccessException or InvalidDataException) {
            // A half-fetched update is not an update: the staging folder is wiped by the next try.
            _log($"update: download failed: {x.Message}");
            // Error is set before Stage, so Changed handlers already see the message.
            Fail(Ui.Text("UpdFailedDownload")); return;
        }
        // Idleness is polled every 500 ms with no time limit; the stage stays Waiting until the
        // program is idle.
        Set(UpdateStage.Waiting);

        while (!idle()) await Task.Delay(500);

        Set(UpdateStage.Installing);
        // The trailing backslash is trimmed so the path matches FindUninstallKey's trimmed
        // InstallLocation. For example, "…\App\" and "…\App" compare equal.
        string dir = _paths.ProgramDir.TrimEnd('\\');
        var plan = UpdatePlan.For(Installed, latest.Manifest, dir, prepared, FindUninstallKey(dir));
        string planPath = Path.Combine(_paths.UpdateDir, "plan.json");
        // The plan must be on disk before the helper starts, because the helper gets only its
        // path.
        plan.Save(planPath);
        // A note from an update that was already taken reads as THIS one, until it is deleted.
        UpdateHandover.Delete(_paths.UpdateDir);
        string me = Environment.ProcessPath!;
        // Example: --update-apply="…\plan.json" --update-wait=4242. The path is quoted because it
        // may contain spaces.
        string args = $"{UpdateHelper.ApplyArg}\"{planPath}\" {UpdateHelper.WaitArg}{Environment.ProcessId}";
        try {
            // Shell execution is required for the "runas" verb, which asks for elevation when the
            // install folder is not writable. Declining raises error 1223, handled below.
            if (CanWrite(dir))
                // This process holds a kill-on-close Job; the helper must outlive it (see
                // the exit wait below) or the swap itself, running inside the Job, would be
                // killed halfway through replacing binaries.
                ChildProcessGuard.StartOutsideJob(me, args);
            else
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(me, args) { UseShellExecute = true, Verb = "runas" })?.Dispose();
        } catch (System.ComponentModel.Win32Exception ne) when (ne.NativeErrorCode == 1223) {
            // Declined. Nothing has been taken, the downloaded files stay, and offering again is
            // the whole point of trying again.
            _log("update: an administrator's OK was declined; nothing changed");
            Set(UpdateStage.AdminDenied); return;
        } catch (System.ComponentModel.Win32Exception x) {
            _log($"update: the helper did not start: {x.Message}");
            Fail(Ui.Text("UpdFailedStart", x.Message)); return;
        }
        _log($"update: handing over to the helper for {latest.Manifest.Version}");
        // The helper is waiting for this pid; it starts the instant we are gone, and until then
        // touching files here would be the thing it most wants us not to do.
        await exit();
    }

    /// <summary>
    /// Where the installer setup recorded itself, if the install directory it recorded is this one.
    /// </summary>
    static string? FindUninstallKey(string installDir) {
        // The current user's entry is tried first. An entry counts only if its recorded folder is
        // this install, so another copy's entry is never changed.
        foreach (var (hive, prefix) in new[] { (RegistryHive.CurrentUser, @"HKCU"), (RegistryHive.LocalMachine, @"HKLM") }) {
            try {
                using var h = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using var k = h.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppId);
                if (k?.GetValue("InstallLocation") is string loc
                    && string.Equals(loc.TrimEnd('\\'), installDir, StringComparison.OrdinalIgnoreCase))
                    return prefix + @"\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppId;
            } catch (Exception x) when (x is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        }
        return null;
    }

    /// <summary>Whether this account may write in <paramref name="dir"/> at all — which decides
    /// whether the helper can be started ordinarily or must be asked for first.</summary>
    static bool CanWrite(string dir) {
        // A random name keeps the probe from clashing with or deleting an existing file.
        string probe = Path.Combine(dir, $".write-test-{Guid.NewGuid():N}");
        try { File.WriteAllText(probe, ""); File.Delete(probe); return true; }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException) { return false; }
    }

    // Leftover folders from an update that never finished.
    public void CleanLeftovers() {
        // A handover note means an attempt is unfinished, so its folders are left alone until the
        // started version reports in.
        if (UpdateHandover.Read(_paths.UpdateDir) is not null)
            return; // the helper owns those folders until this program reports in
        _downloader.Clean();
        try {
            // The backup folder inside the install directory is removed whenever no handover is
            // pending. Failures are ignored, and the next start tries again.
            string stale = Path.Combine(_paths.ProgramDir, ".update-backup");
            if (Directory.Exists(stale)) Directory.Delete(stale, recursive: true);
        } catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
    }

    void Fail(string message) { Error = message; Set(UpdateStage.Failed); }
    /// <summary>
    /// Each stage change raises Changed once, after Stage is stored.
    /// </summary>
    void Set(UpdateStage s) { Stage = s; Changed?.Invoke(); }
}
