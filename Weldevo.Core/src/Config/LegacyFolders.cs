/*
 * Moves the settings folder from its old location to the new one and maps saved paths to the new
 * one. Move decides which folder this run reads from, and it falls back to the old one when the
 * rename fails. Repoint rewrites one stored path, given the same old and new directories.
 */
namespace Weldevo.Core.Config;

/// <summary>
/// The rename from VoiceDictation to Weldevo. The config folder still carries
/// the old name, and paths saved under it have to follow it to the new one.
/// </summary>
public static class LegacyFolders
{
    public const string OldName = "VoiceDictation";

    /// <summary>
    /// Move the old folder to its new home, unless a new one is already there
    /// - the app may have run once before the first launch finished.
    /// Returns the folder the app should read from this run.
    /// </summary>
    public static string Move(
        string oldDir, string newDir, Action<string> log)
    {
        // Nothing is moved when there is no old folder, or when the new folder already holds
        // entries; in the second case the old folder is left in place.
        if (!Directory.Exists(oldDir)
            || (Directory.Exists(newDir) && Directory.EnumerateFileSystemEntries(newDir).Any()))
        {
            return newDir;
        }

        try
        {
            if (Directory.Exists(newDir))
            {
                // An empty one: make room for the rename.
                Directory.Delete(newDir);
            }

            // Directory.Move needs the target to be absent, which is why an empty newDir is
            // deleted first.
            Directory.Move(oldDir, newDir);
            log($"moved {oldDir} to {newDir}");
            return newDir;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Another instance had the folder open; using the old one for this run
            // beats crash-looping until the other instance quits.
            log($"could not move {oldDir} to {newDir}, using the old folder: {e.Message}");
            return oldDir;
        }
    }

    /// <summary>
    /// A path that points at the renamed folder now points into the new one.
    /// Replacing the leading folder rather than every occurrence, so a path
    /// the user set to their own folder - which happens to contain the
    /// old name somewhere - is left alone.
    /// </summary>
    public static string? Repoint(string? path, string oldDir, string newDir)
    {
        if (path is null)
            return null;

        // Trimming makes "/data/Old/" and "/data/Old" equal. With that old folder,
        // "/data/Old/models/a.bin" becomes Join(newDir, "models/a.bin"). Because the separator is
        // part of the prefix, "/data/OldX/a" is left alone.
        var old = Path.TrimEndingDirectorySeparator(oldDir);
        if (path.Equals(old, StringComparison.OrdinalIgnoreCase))
            return newDir;

        var inside = old + Path.DirectorySeparatorChar;
        return path.StartsWith(inside, StringComparison.OrdinalIgnoreCase)
            ? Path.Join(newDir, path[inside.Length..])
            : path;
    }
}
