namespace Weldevo.Core.Config;

/// <summary>
/// The download folder from before the rename, moved to the new folder on
/// launch, and paths that pointed into it rewritten to match: the folder
/// itself gives the new root, a path inside it gives the same subpath under
/// the new root, and any other path is left as it is.
/// </summary>
public static class LegacyFolders
{
    public const string OldName = "VoiceDictation";

    /// <summary>Move oldDir to newDir, unless there is nothing to move or newDir
    /// already holds something, and if the move fails keep using oldDir. Logs
    /// through the callback.</summary>
    public static string Move(string oldDir, string newDir, Action<string> log)
    {
        if (!Directory.Exists(oldDir)
            || (Directory.Exists(newDir) && Directory.EnumerateFileSystemEntries(newDir).Any()))
            return newDir;
        try
        {
            if (Directory.Exists(newDir)) Directory.Delete(newDir);
            Directory.Move(oldDir, newDir);
            log($"moved {oldDir} to {newDir}");
            return newDir;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log($"could not move {oldDir} to {newDir}, using the old folder: {e.Message}");
            return oldDir;
        }
    }

    public static string? Repoint(string? path, string oldDir, string newDir)
    {
        if (path is null) return null;
        var old = Path.TrimEndingDirectorySeparator(oldDir);
        if (String.Equals(path, old, StringComparison.OrdinalIgnoreCase)) return newDir;
        var prefix = old + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? Path.Join(newDir, path[prefix.Length..])
            : path;
    }
}
