/*
 * Planning an update starts by comparing two manifests. A component is needed when the latest
 * one's hash differs from the installed one's, or when it is not installed at all, since a missing
 * match yields a null hash. Changes then writes only the files of needed components whose size or
 * checksum differs, and it removes installed files that no latest component lists. SafeRelative is
 * a separate check that turns a manifest path into a relative backslash path.
 */
using System.Linq;

namespace Weldevo.Core.Update;

/// <summary>One change to an installed file: the file to write, or a removal when
/// <see cref="New"/> is null.</summary>
public sealed record FileChange(string Path, ComponentFile? New);

/// <summary>
/// Comparing an installed manifest to the latest one, and the per-file changes between
/// them.
/// </summary>
public static class UpdateDiff
{
    /// <summary>The components whose hash differs from the installed one, installed or not.</summary>
    public static IReadOnlyList<Component> Needed(UpdateManifest installed, UpdateManifest latest) =>
        latest.Components.Where(c =>
            installed.Components.FirstOrDefault(i => i.Name == c.Name)?.Hash != c.Hash).ToList();

    /// <summary>Total bytes that would be downloaded: the full packages of the
    /// needed components that ship one.</summary>
    public static long DownloadSize(IEnumerable<Component> needed) =>
        needed.Sum(c => c.Package?.Size ?? 0);


    /// <summary>
    /// Expands a manifest diff into per-file changes, the set of files to write and
    /// the files to remove, from the installed set and the destination manifest.
    /// Removals are the installed files the latest manifest no longer lists.
    /// </summary>
    public static IReadOnlyList<FileChange> Changes(UpdateManifest installed, UpdateManifest latest)
    {
        // ToDictionary throws ArgumentException if two installed files share a path, even across
        // components or differing only in case.
        var local = installed.Components.SelectMany(c => c.Files)
            .ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        // The keep list covers every file the latest manifest requires anywhere, not only the
        // needed components'.
        var keep = latest.Components.SelectMany(c => c.Files).Select(f => f.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var changes = new List<FileChange>();
        // A file in a component whose hash is unchanged is never rewritten, even if the local copy
        // differs.
        foreach (var component in Needed(installed, latest))
        {
            foreach (var file in component.Files)
            {
                // For example, if one of three files in a changed component has a new checksum,
                // only that file is written. An unchanged file is skipped.
                if (!local.TryGetValue(file.Path, out var theirs)
                    || theirs.Size != file.Size
                    || !theirs.Sha256.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                    changes.Add(new(file.Path, file));
            }
        }
        // Matching the path case-insensitively here too, which keeps a
        // case-variant path from being both rewritten and deleted in the same run.
        changes.AddRange(local.Keys
            .Where(path => !keep.Contains(path))
            .Select(path => new FileChange(path, null)));
        // All writes come before all removals, in manifest order.
        return changes;
    }

    /// <summary>The path with backslash separators; a path that is empty, rooted,
    /// contains a colon, or has an empty, "." or ".." part is rejected.</summary>
    public static string SafeRelative(string path)
    {
        var relative = path.Replace('/', '\\');
        // A rooted path catches forms like "\x" and "C:\x", and a colon also rules out "C:x".
        // Splitting the path catches "a\\b" and a trailing separator as empty parts. For example,
        // "a/../b" becomes "a\..\b" and throws because of its ".." part.
        if (relative.Length == 0 || Path.IsPathRooted(relative) || relative.Contains(':')
            || relative.Split('\\').Any(s => s is "" or "." or ".."))
            throw new InvalidDataException("unsafe path in an update: " + path);
        return relative;
    }

}
