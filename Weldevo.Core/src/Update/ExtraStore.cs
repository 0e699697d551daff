/*
 * Keeps each extra component in its own directory, named by its name and the first 16 characters
 * of its hash. A component counts as ready only once a marker file holding the full hash is
 * present. TryAdopt and DownloadAsync fill the directory first, write the marker last, and then
 * delete the component's other versions. A failure therefore leaves no marker, IsReady stays false
 * and a later run tries again. DeleteDir logs removal errors and goes on.
 */
namespace Weldevo.Core.Update;

/// <summary>
/// Extra artifacts live next to the application, one directory per artifact,
/// named <c>{name}-{hash[..16]}</c>, with a marker carrying the full hash once
/// it is ready. This makes an update that does not touch an artifact a no-op:
/// the stored directory is already right.
/// </summary>
public sealed class ExtraStore(string root, Action<string>? log = null)
{
    public string Root { get; } = root;

    /// <summary>
    /// A hash shorter than 16 characters makes the range throw ArgumentOutOfRangeException.
    /// </summary>
    public string DirOf(Component extra) =>
        Path.Combine(Root, $"{extra.Name}-{extra.Hash[..16]}");

    /// <summary>The directory is complete: built by an install step or downloaded whole.</summary>
    public bool IsReady(Component extra) =>
        File.Exists(Path.Combine(DirOf(extra), Marker));

    /// <summary>
    /// Where the file extracted from a partial update should live: already in
    /// the store, so the update does not have to download it again.
    /// </summary>
    public string? PathOf(Component extra, string relative) =>
        IsReady(extra) ? Path.Combine(DirOf(extra), UpdateDiff.SafeRelative(relative)) : null;

    /// <summary>
    /// Turn a directory already on disk — typically the previous install's
    /// copy — into this artifact's store, when its files match the component's
    /// file list exactly (size and relative path; contents are not re-hashed,
    /// the manifest is signed and the download is verified anyway).
    /// </summary>
    public bool TryAdopt(Component extra, string fromRoot)
    {
        if (IsReady(extra)) return true;
        var pairs = extra.Files.Select(f =>
            (f, From: Path.Combine(fromRoot, UpdateDiff.SafeRelative(f.Path)))).ToList();
        // An empty file list, a missing file or a size mismatch refuses adoption before anything
        // has been moved.
        if (pairs.Count == 0 || pairs.Any(p =>
                !File.Exists(p.From) || new FileInfo(p.From).Length != p.f.Size))
            return false;
        // A move across volumes would be a copy of large ML models; downloading
        // is the better deal then, and so is nothing getting half-moved.
        if (!string.Equals(
                Path.GetPathRoot(Path.GetFullPath(fromRoot)),
                Path.GetPathRoot(Path.GetFullPath(Root)),
                StringComparison.OrdinalIgnoreCase))
            return false;
        var dir = DirOf(extra);
        try
        {
            // Clears any unmarked leftover of this version, so moved files never mix with stale
            // ones.
            DeleteDir(dir);
            foreach (var (f, from) in pairs)
            {
                var to = Path.Combine(dir, UpdateDiff.SafeRelative(f.Path));
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                // Files are moved, not copied, which is why the volumes must match; fromRoot loses
                // each file as it goes.
                File.Move(from, to);
            }
            // Writing the marker last means IsReady turns true only once every file is in place.
            File.WriteAllText(Path.Combine(dir, Marker), extra.Hash);
            log?.Invoke($"extras: {extra.Name} taken over from {fromRoot}");
            // The previous directory is now empty (whatever did not match was
            // downloaded as its own version): remove it like any obsolete one.
            RemoveOthers(extra);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Files were renamed out already; a partial destination must not
            // look complete next time.
            log?.Invoke($"extras: taking {extra.Name} over failed ({e.Message})");
            // Removes what was moved in; those files do not go back to fromRoot.
            DeleteDir(dir);
            return false;
        }
    }

    /// <summary>
    /// Make sure the artifact's directory exists and is complete: nothing to
    /// do when it already is, otherwise download and install all of it
    /// (its files are verified on the way in).
    /// </summary>
    public async Task DownloadAsync(Component extra, UpdateDownloader downloader,
        IReadOnlyList<UpdateSource> sources, IProgress<UpdateProgress>? progress,
        CancellationToken ct)
    {
        if (IsReady(extra)) return;
        // A manifest named like the store directory and holding only this component makes the
        // downloader fetch just this component.
        var manifest = new UpdateManifest(
            $"{extra.Name}-{extra.Hash[..16]}", "", [], false, null, null);
        var staged = await downloader
            .PrepareAsync(manifest, [extra], sources, progress, ct)
            .ConfigureAwait(false);
        var dir = DirOf(extra);
        DeleteDir(dir);
        Directory.CreateDirectory(Root);
        // Same volume: Prepare staged it next to the extras dir.
        Directory.Move(staged, dir);
        File.WriteAllText(Path.Combine(dir, Marker), extra.Hash);
        downloader.Clean();
        log?.Invoke($"extras: {extra.Name} ready ({dir})");
        RemoveOthers(extra);
    }

    /// <summary>Delete every version of the artifact except the current one.</summary>
    public void RemoveOthers(Component extra)
    {
        if (!Directory.Exists(Root)) return;
        var keep = Path.GetFileName(DirOf(extra));
        // Matches every directory that starts with the name and a hyphen; only names as long as the
        // current one are versions of this artifact, and the current one is kept by a
        // case-insensitive name compare.
        foreach (var dir in Directory.GetDirectories(Root, $"{extra.Name}-*"))
        {
            var name = Path.GetFileName(dir);
            if (name.Length == keep.Length && !string.Equals(name, keep, StringComparison.OrdinalIgnoreCase))
                DeleteDir(dir);
        }
    }

    private void DeleteDir(string dir)
    {
        try
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log?.Invoke($"extras: could not remove {dir} ({e.Message})");
        }
    }

    public const string Marker = ".complete";
}
