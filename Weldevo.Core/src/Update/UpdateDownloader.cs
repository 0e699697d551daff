/*
 * Turns a manifest's list of needed components into a checked folder of files. PrepareAsync works
 * under a per-version directory of the staging root, with a packages folder for archives and a
 * files folder for their contents. It fetches each component's package in order, then extracts
 * every package into files, then checks each listed file's size and SHA-256. TransferAsync
 * performs one HTTP fetch into a partial file, appending only when the server honours the range,
 * and times every read with a restartable stall timer. Extraction has to wait for all downloads,
 * and the check for all extraction, because a later package may overwrite a file from an earlier
 * one.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;

namespace Weldevo.Core.Update;

/// <summary>
/// Fetches and verifies the packages an update needs, then extracts them into a folder that is
/// then an ordinary install layout.
///
/// A download left by an earlier attempt is continued where it stopped, so a dropped connection
/// costs what it had not got rather than all of it.
/// </summary>
public sealed partial class UpdateDownloader
{
    private readonly HttpClient _http;
    private readonly string _stagingRoot;
    private readonly Action<string>? _log;

    // A dropped connection is worth another try without another prompt; each source gets the
    // same number of tries.
    private const int AttemptsPerSource = 3;

    // A megabyte per read keeps the disk busy in large writes rather than thousands of small ones.
    private const int BufferSize = 1 << 20;

    // No byte arrives for this long and the read is abandoned. The timer restarts before every read,
    // so a large package on a slow connection is not cut off while it still makes progress.
    private readonly TimeSpan _stall;
    /// <summary>
    /// Maps a try number to the wait before the next try. The default of 2 &lt;&lt; n seconds
    /// doubles each time: 4 seconds for 1, 8 for 2.
    /// </summary>
    private readonly Func<int, TimeSpan> _retryDelay;

    public UpdateDownloader(HttpClient http, string stagingRoot, Action<string>? log = null, TimeSpan? stallTimeout = null, Func<int, TimeSpan>? retryDelay = null)
    {
        _http = http;
        _stagingRoot = stagingRoot;
        _log = log;
        _stall = stallTimeout ?? TimeSpan.FromSeconds(45);
        // Omitted timeouts and delays fall back here, so callers only pass what they want to
        // change.
        _retryDelay = retryDelay ?? (attempt => TimeSpan.FromSeconds(2 << attempt));
    }

    /// <summary>Where the update to the given version is built.</summary>
    public string DirOf(string version) => Path.Combine(_stagingRoot, UpdateDiff.SafeRelative(version));

    /// <summary>
    /// Download whatever is missing or damaged, unpack everything, and check the result.
    /// Returns the folder whose contents are to become the installation.
    /// </summary>
    public async Task<string> PrepareAsync(UpdateManifest latest, IReadOnlyList<Component> needed, IReadOnlyList<UpdateSource> sources, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        var dir = DirOf(latest.Version);
        var packages = Path.Combine(dir, "packages");
        var files = Path.Combine(dir, "files");
        Directory.CreateDirectory(packages);

        // Progress counts bytes across all packages. With packages of 10 and 30 bytes, 12 bytes
        // into the second one reports 22.
        long total = UpdateDiff.DownloadSize(needed), before = 0;
        foreach (var component in needed)
        {
            // A component without a package stops the whole preparation, but packages fetched
            // before it stay on disk.
            var package = component.Package ?? throw new UpdateDownloadException($"{component.Name}: no package in the manifest");
            var path = Path.Combine(packages, UpdateDiff.SafeRelative(package.File));

            // The lambda gets its own copy of the offset. If it captured before, which grows after
            // each package, a report arriving late would be shifted by the next package's size.
            long start = before;
            await DownloadAsync(package, path, sources, done => progress?.Report(new UpdateProgress(start + done, total)), ct).ConfigureAwait(false);
            before += package.Size;
        }
        // Sent even when nothing was downloaded, so a listener always ends at 100%.
        progress?.Report(new UpdateProgress(total, total));

        // A build only gets what extraction produced; there is no installation-looking folder to
        // come to rest in until this says so.
        if (Directory.Exists(files))
            Directory.Delete(files, recursive: true);
        // Recreating the folder empty means a file left by an earlier, different extraction can't
        // pass the checks below.
        Directory.CreateDirectory(files);

        foreach (var component in needed)
        {
            ct.ThrowIfCancellationRequested();
            // The order of needed decides which package wins when two contain the same path, since
            // extraction overwrites.
            Extract(Path.Combine(packages, component.Package!.File), files);
        }

        // A package whose bytes checked out is not enough: the folder is what is about to become
        // the installation, so it is looked at file by file.
        foreach (var file in needed.SelectMany(c => c.Files))
        {
            var path = Path.Combine(files, UpdateDiff.SafeRelative(file.Path));
            // The size is compared first, so a file of the wrong length is rejected without being
            // hashed.
            bool bad = !File.Exists(path) || new FileInfo(path).Length != file.Size;
            if (!bad)
                bad = !string.Equals(await HashAsync(path, ct).ConfigureAwait(false), file.Sha256, StringComparison.OrdinalIgnoreCase);
            if (bad)
                throw new UpdateDownloadException($"{file.Path}: not the file the manifest names");
        }

        return files;
    }

    /// <summary>Remove every staged build.</summary>
    public void Clean()
    {
        // A failed delete is only logged, so Clean never throws for locked or protected folders.
        try
        {
            if (Directory.Exists(_stagingRoot))
                Directory.Delete(_stagingRoot, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log?.Invoke($"update: could not clean {_stagingRoot}: {e.Message}");
        }
    }

    public static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, true);
        var bytes = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        // 32 hash bytes become 64 lowercase hex characters.
        return Convert.ToHexStringLower(bytes);
    }

    private static void Extract(string zip, string into)
    {
        // Components share folders, so unlike an installation there is nothing to clear first.
        using var archive = ZipFile.OpenRead(zip);
        // Entries with an empty Name are folder entries. The folders they describe come into being
        // through CreateDirectory below.
        foreach (var entry in archive.Entries.Where(e => e.Name.Length > 0))
        {
            var dest = Path.Combine(into, UpdateDiff.SafeRelative(entry.FullName));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            entry.ExtractToFile(dest, overwrite: true);
        }
    }

    /// <summary>
    /// Put the package at path, checked against its SHA-256: a file already there that checks out
    /// is kept; otherwise each source is tried in order, AttemptsPerSource times, and a download
    /// whose hash does not match is thrown away and the next source tried.
    /// </summary>
    private async Task DownloadAsync(ComponentPackage package, string path, IReadOnlyList<UpdateSource> sources, Action<long> report, CancellationToken ct)
    {
        if (File.Exists(path) && new FileInfo(path).Length == package.Size
            && string.Equals(await HashAsync(path, ct).ConfigureAwait(false), package.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            report(package.Size);
            return;
        }

        var part = path + ".part";
        Exception? last = null;
        foreach (var source in sources)
        {
            var url = source.PackageUrl(package);
            last = null;
            for (int attempt = 1; attempt <= AttemptsPerSource; attempt++)
            {
                try
                {
                    await TransferAsync(url, part, package.Size, report, ct).ConfigureAwait(false);
                    last = null;
                    break;
                }
                catch (Exception e) when (e is HttpRequestException or IOException || e is OperationCanceledException && !ct.IsCancellationRequested)
                {
                    last = e;
                    _log?.Invoke($"update: {package.File} from {source.Id}, try {attempt}: {e.Message}");
                    if (attempt < AttemptsPerSource)
                        await Task.Delay(_retryDelay(attempt), ct).ConfigureAwait(false);
                }
            }
            if (last != null)
                continue;

            if (string.Equals(await HashAsync(part, ct).ConfigureAwait(false), package.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Move(part, path, overwrite: true);
                return;
            }
            File.Delete(part);
            last = new UpdateDownloadException($"{package.File} from {source.Id}: SHA-256 is not the manifest's");
            _log?.Invoke($"update: {last.Message}");
        }
        throw new UpdateDownloadException($"{package.File}: no source could deliver it", last);
    }

    private async Task TransferAsync(string url, string part, long size, Action<long> report, CancellationToken ct)
    {
        // Whatever an earlier try left in the partial file is taken as already received.
        long resume = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (resume > size)
        {
            File.Delete(part);            // the one on hand is longer than the package: it belongs to something else
            resume = 0;
        }
        if (resume == size)
            return;                       // finished by an earlier attempt

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // An open-ended range asks for everything from byte resume onward. A 400-byte partial file
        // asks for bytes=400-.
        if (resume > 0)
            request.Headers.Range = new(resume, null);

        // ResponseHeadersRead returns once the headers arrive, so the body is streamed in chunks
        // rather than held in memory.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        // The file on hand is longer than what the mirror has, so it is not ours and must not be
        // appended to. Gone before the request is re-made, or a retry would carry the stale range
        // straight back.
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            File.Delete(part);
            throw new IOException("range not satisfiable; starting over");
        }
        // Any other non-success status throws here, and the partial file is kept for the next try.
        response.EnsureSuccessStatusCode();

        // A mirror that ignores the range answers 200 with the whole file; the bytes already
        // there are then the start of that file and appending the rest of it would put the
        // downloaded part in the middle. What is on hand is thrown away rather than patched: its
        // first bytes are shared with a file that is no longer what is being fetched.
        bool appending = response.StatusCode == HttpStatusCode.PartialContent
                         && response.Content.Headers.ContentRange?.From == resume;
        // When the content is not appended, the resume count resets and FileMode.Create truncates
        // the old bytes. A 200 reply to a request from byte 400 therefore starts the file over.
        if (!appending)
            resume = 0;

        await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using (var output = new FileStream(part, appending ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, BufferSize, true))
        {
            var buffer = new byte[BufferSize];

            // Each read has to deliver within the stall timeout; the timer is restarted before every read.
            var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                while (true)
                {
                    // Each CancelAfter call replaces the previous deadline, so only a single
                    // silent read longer than the stall timeout ends the transfer.
                    attempt.CancelAfter(_stall);
                    int read = await input.ReadAsync(buffer, attempt.Token).ConfigureAwait(false);
                    if (read == 0)
                        break;

                    // The write is not tied to the stall timer or the caller's token; only reads
                    // are timed.
                    await output.WriteAsync(buffer.AsMemory(0, read), default).ConfigureAwait(false);
                    resume += read;
                    // The extra bytes are already written when this throws, so on the next try the
                    // file is longer than size and is deleted.
                    if (resume > size)
                        throw new IOException($"the server sent more than {size} bytes");
                    report(resume);
                }
            }
            finally
            {
                attempt.Dispose();
            }

            // A stream that ends early keeps its bytes in the partial file, so the next try can
            // resume from there.
            if (resume != size)
                throw new IOException($"the connection closed at {resume} of {size} bytes");
        }
    }
}
