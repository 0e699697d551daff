/*
 * Runs the update helper process: it loads a saved update plan, waits for the process that asked
 * for the update to exit, swaps in the new files through UpdateApplier, and starts the new version
 * through its executable. Helper and new version share a named event and a handover note written
 * into the plan's folder. The event name must be in the note before launch, because the new
 * version finds it there. If the event is signalled in time, the swap is committed and the staged
 * files are deleted. Otherwise the running copies are stopped, the old files are restored, and the
 * old version is started again with an error note.
 */
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using Weldevo.Core.Update;

namespace Weldevo.App;

/// <summary>
/// The second face of the same executable — started by <see cref="UpdateService.UpgradeAsync"/> as
/// a separate process while the program that asked for the update is still running. There is no
/// second binary to download, skip or disagree about: whatever program asked for the update is the
/// program that swaps the files. The helper waits for that program to leave, swaps, starts the new
/// one, waits to see whether it settles in, and cleans up — or puts the old one back.
/// </summary>
internal static class UpdateHelper {
    /// <summary>How long to wait for the new version to report that it started.</summary>
    public static readonly TimeSpan HealthTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Command-line prefixes that UpdateService puts in front of the plan path and its own process
    /// id when it starts this helper.
    /// </summary>
    public const string ApplyArg = "--update-apply=";
    public const string WaitArg = "--update-wait=";

    /// <summary>
    /// Returns 0 when the new version reported in, 1 for any failed or undone attempt, and 2 when
    /// the plan could not be read, so nothing was touched.
    /// </summary>
    public static int Run(string planPath, int waitPid, Action<string> log) {
        UpdatePlan plan;
        try {
            plan = UpdatePlan.Load(planPath);
        }
        catch (Exception x) when (x is IOException or FormatException or System.Text.Json.JsonException or UnauthorizedAccessException) {
            log($"update helper: no plan ({x.Message})");
            return 2; // a broken plan is never worth restoring something over
        }
        // The handover note goes into the folder that holds the plan, which is where the program
        // looks for it.
        string work = Path.GetDirectoryName(planPath)!;
        string exe = Path.Combine(plan.InstallDir, "Weldevo.exe");
        log($"update helper: {plan.From} → {plan.To}{(Environment.IsPrivilegedProcess ? " (as administrator)" : "")}");

        // The empty set starts the recursion; it collects each assembly's full name so that shared
        // references are loaded once.
        Preload(typeof(UpdateHelper).Assembly, []);

        // Used once up front, before the files are swapped.
        using (new EventWaitHandle(false, EventResetMode.ManualReset)) {
            Process.GetProcessesByName("Weldevo");
            _ = Registry.CurrentUser.Name;
        }

        // Nothing on disk has changed yet, so returning here leaves the old install exactly as it
        // was.
        if (!WaitForExit(waitPid)) {
            // The program did not leave. Swapping files out from under it would not be recoverable,
            // and staying exactly as we are is.
            log("update helper: the program did not exit; nothing changed");
            return 1;
        }
        Thread.Sleep(500); // let the program's last file handles close

        try {
            // The display version in the uninstall entry is updated only after the files are in
            // place, so a failed swap leaves it at the old version.
            UpdateApplier.Apply(plan, log);
            SetDisplayVersion(plan, plan.To, log);
        }
        catch (Exception x) {
            log($"update helper: {x.Message}");
            // A note without a signal name, carrying only the message key, lets the restarted
            // program explain the failure.
            new UpdateHandover(plan.From, plan.To, null, "UpdErrSwap").Write(work);
            Launch(exe, log);
            return 1;
        }

        // A fresh name per attempt: a stale signal from or leftover handle of an earlier try must
        // not satisfy this one.
        string signal = $@"Local\Weldevo.UpdateHealthy.{Guid.NewGuid():N}";
        // The helper creates the event itself before launching, so the new version only has to
        // open it by name and set it. An elevated helper starts the new version with the user's
        // ordinary rights (see Launch), and the default security of an elevated process's event
        // lets only administrators open it, so signed-in users are allowed to wait on and set it.
        var access = new EventWaitHandleSecurity();
        access.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify, AccessControlType.Allow));
        using var signaled = EventWaitHandleAcl.Create(false, EventResetMode.ManualReset, signal, out _, access);
        // The name goes in the handover before the new version starts, so that it can find the event.
        new UpdateHandover(plan.From, plan.To, signal).Write(work);
        Launch(exe, log);

        // On success, Commit runs first and the note is deleted next, so a note left on disk
        // always means the attempt is unfinished. The folder that holds the new files is removed
        // last.
        if (WaitHealthy(signaled, exe)) {
            UpdateApplier.Commit(plan, log);
            UpdateHandover.Delete(work);
            TryDelete(Path.GetDirectoryName(plan.NewFilesDir), log);
            log($"update helper: {plan.To} is running");
            return 0;
        }

        // Started, but never reported in: going back is the whole point of the old version being
        // on disk.
        log($"update helper: {plan.To} did not report within {HealthTimeout.TotalSeconds:0} s; putting {plan.From} back");
        // Running copies of the new version are killed first, so they hold no files open while
        // Undo moves the old files back.
        StopOthers(exe, log);
        try {
            UpdateApplier.Undo(plan, log);
            SetDisplayVersion(plan, plan.From, log);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException) {
            log($"update helper: restoring failed: {x.Message}");
        }
        // Even if restoring failed, the program is relaunched with a note, so the user still sees
        // why the update did not take.
        new UpdateHandover(plan.From, plan.To, null, "UpdErrNoStart").Write(work);
        Launch(exe, log);
        return 1;
    }

    /// <summary>
    /// Loads every assembly this program references, before the swap replaces the files they
    /// come from.
    /// </summary>
    static void Preload(System.Reflection.Assembly assembly, HashSet<string> seen) {
        // Each reference is recorded before it is loaded, so cycles between assemblies end.
        // References that cannot be found or loaded are skipped rather than failing the update.
        foreach (var name in assembly.GetReferencedAssemblies())
            if (seen.Add(name.FullName))
                try { Preload(System.Reflection.Assembly.Load(name), seen); }
                catch (Exception x) when (x is FileNotFoundException or FileLoadException or BadImageFormatException) { }
    }

    /// <summary>Whether the process has left within the timeout; one that no longer exists has.</summary>
    static bool WaitForExit(int pid) {
        // Process.GetProcessById throws ArgumentException when no process has that id, so a
        // program that has already exited counts as gone.
        try {
            using var p = Process.GetProcessById(pid);
            return p.WaitForExit(TimeSpan.FromSeconds(30));
        } catch (ArgumentException) {
            return true;
        }
    }

    /// <summary>
    /// The new version reports by signalling <paramref name="healthy"/>. This does not wait out the
    /// whole timeout for a process that has died: once no process runs as <paramref name="exe"/>,
    /// the wait ends.
    /// </summary>
    static bool WaitHealthy(EventWaitHandle healthy, string exe) {
        // Example: with the 30 s timeout, a new version that exits at once is noticed after about
        // 5 s instead of 30. The wait ends early only from 5 s on, and only when no matching
        // process is left. A last zero-length WaitOne still catches a signal set just before the
        // exit.
        DateTime end = DateTime.UtcNow + HealthTimeout;
        while (DateTime.UtcNow < end) {
            if (healthy.WaitOne(TimeSpan.FromSeconds(1))) return true;
            // The first seconds of a start are a racing window: the launched process may not be in
            // the list yet.
            if (DateTime.UtcNow > end - HealthTimeout + TimeSpan.FromSeconds(5)) {
                var others = Others(exe);
                others.ForEach(p => p.Dispose());
                if (others.Count == 0) return healthy.WaitOne(0);
            }
        }
        return false;
    }

    /// <summary>
    /// Start the program. An elevated helper goes through explorer, so that the program runs with
    /// the user's ordinary rights rather than the helper's.
    /// </summary>
    static void Launch(string exe, Action<string> log) {
        try {
            // Handing explorer the quoted path makes it start the program in the user's ordinary
            // session. A direct start would inherit the helper's elevated token.
            if (Environment.IsPrivilegedProcess)
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + exe + "\"") { UseShellExecute = false })?.Dispose();
            else
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) })?.Dispose();
        } catch (Exception x) when (x is System.ComponentModel.Win32Exception or InvalidOperationException) {
            log($"update helper: could not start {exe}: {x.Message}");
        }
    }

    /// <summary>Everything running as <paramref name="exe"/> that is not this helper.</summary>
    static List<Process> Others(string exe) {
        List<Process> found = [];
        foreach (var p in Process.GetProcessesByName("Weldevo")) {
            try {
                // MainModule can throw for processes of other users or elevated ones. Such
                // processes, and those not matching the path, are disposed. Matches are returned
                // undisposed and belong to the caller.
                if (p.Id != Environment.ProcessId
                    && string.Equals(p.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase))
                    { found.Add(p); continue; }
            } catch (Exception x) when (x is System.ComponentModel.Win32Exception or InvalidOperationException) { }
            p.Dispose();
        }
        return found;
    }

    /// <summary>Stops everything still running as <paramref name="exe"/> before the old version is put back.</summary>
    static void StopOthers(string exe, Action<string> log) {
        foreach (var p in Others(exe)) {
            using (p) {
                // Killing the whole tree also ends any children the new version started. The wait
                // of up to 10 s gives the files time to be released before Undo.
                try { p.Kill(entireProcessTree: true); p.WaitForExit(TimeSpan.FromSeconds(10)); }
                catch (Exception x) when (x is System.ComponentModel.Win32Exception or InvalidOperationException)
                    { log($"update helper: could not stop {p.Id}: {x.Message}"); }
            }
        }
    }

    /// <summary>
    /// Sets the version shown under "Installed apps", when the plan knows the setup's uninstall key.
    /// </summary>
    static void SetDisplayVersion(UpdatePlan plan, string version, Action<string> log) {
        // The key arrives as a hive prefix plus path, for example
        // "HKCU\Software\…\Uninstall\<AppId>". Anything not starting with "HKLM\" is opened under
        // the current user.
        if (plan.UninstallKey is not { } key) return;
        try {
            using var hive = key.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase)
                ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                : RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            // Both prefixes are four letters and a backslash, so dropping 5 characters leaves the
            // subkey path. A missing key yields null, and nothing is written.
            using var k = hive.OpenSubKey(key[5..], writable: true);
            k?.SetValue("DisplayVersion", version);
        } catch (Exception x) when (x is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            { log($"update helper: DisplayVersion not changed: {x.Message}"); }
    }

    static void TryDelete(string? dir, Action<string> log) {
        // Directory.Exists returns false for null, so a plan without a parent folder for its new
        // files is skipped quietly.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
            { log($"update helper: {dir} stays: {x.Message}"); }
    }
}
