/*
 * Installs a plan in two passes. First every existing file that will be replaced or removed is
 * moved into the version's backup, then the new files are copied in. Each step is written to a
 * journal before it happens. Undo replays that journal backwards to restore the old release, and
 * Commit discards journal and backup to keep the new one. Apply calls Undo itself on failure and
 * rethrows.
 */
namespace Weldevo.Core.Update;

/// <summary>Puts an update in — and, when there's reason to, puts it back,
/// all of it. Nothing of the old release is lost until the new one has taken.</summary>
public static class UpdateApplier
{
    public const string BackupFolder = ".update-backup";

    private const string JournalFile = "journal.txt";

    /// <summary>Moves what's to be removed or replaced into the version's own
    /// backup directory, and puts in what's new. If anywhere along the way it
    /// fails, it all goes back — the previous release is what it was before
    /// the first file was touched.</summary>
    /// <remarks>Leftover backups from a previous run are taken away first.
    /// What's moved out or placed is recorded one file at a time before it's
    /// done, so that an undo following a failure knows what to take back.</remarks>
    public static void Apply(UpdatePlan plan, Action<string>? log = null)
    {
        string backupRoot = Path.Combine(plan.InstallDir, BackupFolder);
        // Every earlier backup under the backup folder is cleared, whatever version it belongs to;
        // any that won't go is logged and left.
        if (Directory.Exists(backupRoot))
            foreach (string directory in Directory.GetDirectories(backupRoot))
                TryDelete(directory, log);
        // If this version's own directory survived, it stops before any file is touched, since
        // that old journal and those files would mix with this run's.
        if (Directory.Exists(plan.BackupDir))
            throw new IOException($"an earlier backup in {plan.BackupDir} could not be removed");
        Directory.CreateDirectory(plan.BackupDir);
        string journal = Path.Combine(plan.BackupDir, JournalFile);
        File.WriteAllText(journal, "");

        try
        {
            // All moves happen before any copy, because File.Copy without overwrite fails on an
            // existing target. Paths are deduplicated ignoring case, so a path in both lists is
            // moved once.
            foreach (string path in plan.Put.Concat(plan.Remove).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string current = Path.Combine(plan.InstallDir, UpdateDiff.SafeRelative(path));
                if (!File.Exists(current)) continue;
                string moved = Path.Combine(plan.BackupDir, "files", path);
                Directory.CreateDirectory(Path.GetDirectoryName(moved)!);
                // Recorded before the move: if the process stops in between, Undo finds no saved
                // file for this line and skips it.
                Record(journal, "moved", path);
                File.Move(current, moved);
            }
            foreach (string path in plan.Put)
            {
                string current = Path.Combine(plan.InstallDir, UpdateDiff.SafeRelative(path));
                Directory.CreateDirectory(Path.GetDirectoryName(current)!);
                Record(journal, "placed", path);
                File.Copy(Path.Combine(plan.NewFilesDir, path), current);
            }
            log?.Invoke($"update: {plan.From} → {plan.To}: {plan.Put.Count} files in, {plan.Remove.Count} out");
        }
        catch (Exception e)
        {
            log?.Invoke($"update: putting {plan.To} in failed ({e.Message}); restoring {plan.From}");
            // Undo restores from the journal, and the original exception then reaches the caller.
            Undo(plan, log);
            throw;
        }
    }

    /// <summary>The previous release is back, and what the new one put there is gone.</summary>
    /// <remarks>Works backwards through what was recorded. A line without a tab
    /// is one where the recording was broken off, and is skipped.</remarks>
    public static void Undo(UpdatePlan plan, Action<string>? log = null)
    {
        string journal = Path.Combine(plan.BackupDir, JournalFile);
        if (!File.Exists(journal)) return;
        IEnumerable<string[]> lines = File.ReadAllLines(journal).Where(l => l.Contains('\t')).Select(l => l.Split('\t', 2));
        // Going backwards deletes each placed file before the original that shared its path is
        // moved back with overwrite.
        foreach (string[] line in lines.Reverse().ToList())
        {
            string path = Path.Combine(plan.InstallDir, UpdateDiff.SafeRelative(line[1]));
            switch (line[0])
            {
                case "placed":
                    if (File.Exists(path)) File.Delete(path);
                    break;
                case "moved":
                    string saved = Path.Combine(plan.BackupDir, "files", line[1]);
                    if (File.Exists(saved)) File.Move(saved, path, true);
                    break;
            }
        }
        // With the journal gone, a second or later Undo does nothing.
        File.Delete(journal);
        log?.Invoke($"update: {plan.From} restored");
    }

    /// <summary>The new release is kept: the journal and the backup of the old
    /// one are taken away.</summary>
    public static void Commit(UpdatePlan plan, Action<string>? log = null)
    {
        string journal = Path.Combine(plan.BackupDir, JournalFile);
        // The journal goes first, so that if the backup can't be removed, a later Undo finds no
        // journal and won't roll back the kept release.
        if (File.Exists(journal)) File.Delete(journal);
        TryDelete(plan.BackupDir, log);
    }

    /// <remarks>Flushed to the disk at each step, so that the record survives a crash.</remarks>
    private static void Record(string journal, string step, string path)
    {
        using FileStream file = new(journal, FileMode.Append, FileAccess.Write, FileShare.Read);
        using StreamWriter writer = new(file);
        writer.Write(step + "\t" + path + "\n");
        writer.Flush();
        // The writer's flush pushes the text into the stream; Flush(true) then asks for it to be
        // written through to the disk before the step itself runs.
        file.Flush(true);
    }

    /// <remarks>A directory that can't be deleted now stays; the next update
    /// tries again.</remarks>
    private static void TryDelete(string directory, Action<string>? log)
    {
        try
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log?.Invoke($"update: {directory} stays for now ({e.Message})");
        }
    }
}
