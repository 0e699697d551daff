using Microsoft.Win32;

namespace Weldevo.App;

/// <summary>
/// Per-user autostart via the HKCU Run key. Disabled startup apps are separately listed
/// in StartupApproved\Run; when one is disabled, that entry wins and the Run value must still
/// remain so the user can see it and re-enable it in Task Manager.
/// </summary>
internal static class Autostart
{
    private const string RunKey     = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string Name       = "Weldevo";

    private const string OldName = "VoiceDictation"; // the old registry name
    /// <remarks>
    /// Renames the old autostart entry, with its enabled state, to the current name.
    /// </remarks>
    public static bool MoveFromOldName()
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        if (run?.GetValue(OldName) is null) return false;

        run.SetValue(Name, "\"" + Environment.ProcessPath + "\"");
        run.DeleteValue(OldName, throwOnMissingValue: false);

        using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey, writable: true);
        // The enabled state moves with the entry.
        if (approved?.GetValue(OldName) is byte[] state)
        {
            approved.SetValue(Name, state, RegistryValueKind.Binary);
            approved.DeleteValue(OldName, throwOnMissingValue: false);
        }
        return true;
    }

    public static bool IsEnabled
    {
        get
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            if (run?.GetValue(Name) is not string) return false;
            using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey);
            return approved?.GetValue(Name) is not byte[] state || state.Length == 0 || (state[0] & 1) == 0;
        }
    }

    public static void Set(bool enabled)
    {
        using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            if (enabled) run.SetValue(Name, "\"" + Environment.ProcessPath + "\"");
            else run.DeleteValue(Name, throwOnMissingValue: false);
        }
        using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey, writable: true);
        approved?.DeleteValue(Name, throwOnMissingValue: false);
    }
}
