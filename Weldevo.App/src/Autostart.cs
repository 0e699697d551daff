/*
 * Reads and writes the per-user Run registry value that launches the app at sign-in, together with
 * the StartupApproved value that can mark that entry disabled. Set and MoveFromOldName write,
 * IsEnabled and HasEntry only read, and the Frozen flag turns both writers into no-ops. Set always
 * clears the StartupApproved value so that the Run entry's presence alone decides.
 */
using System;
using Microsoft.Win32;

namespace Weldevo.App;

/// The "Start with Windows" switch: HKCU's Run key (per user, no elevation) plus the
/// StartupApproved\Run value the Task Manager's Startup tab writes when the user disables
/// the entry there.
internal static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string Name = "Weldevo";

    /// The pre-release name of the Run entry.
    private const string OldName = "VoiceDictation";

    /// When set, nothing here writes to the registry.
    internal static bool Frozen { get; set; }

    /// Moves a pre-release Run entry (and its StartupApproved state) to the current name,
    /// pointing at this exe. False = nothing moved.
    public static bool MoveFromOldName()
    {
        if (Frozen) return false;
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        // Past this check key is known to be non-null.
        if (key?.GetValue(OldName) is null) return false;
        // The exe path is quoted so a path with spaces stays one command.
        key.SetValue(Name, '"' + Environment.ProcessPath! + '"');
        key.DeleteValue(OldName, throwOnMissingValue: false);
        using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey, writable: true);
        if (approved?.GetValue(OldName) is byte[] state) // the approval state follows the entry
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
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            if (key?.GetValue(Name) is not string) return false;
            using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey);
            // Enabled when there is no approval value, an empty one, or an even first byte; e.g. a
            // first byte of 0x02 reads as enabled, 0x03 as disabled.
            return approved?.GetValue(Name) is not byte[] data
                || data.Length == 0 || (data[0] & 0x01) == 0;
        }
    }

    /// Whether the "Weldevo" Run entry exists, enabled or disabled.
    public static bool HasEntry
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(Name) is not null;
        }
    }

    public static void Set(bool enabled)
    {
        if (Frozen) return;
        // CreateSubKey opens the Run key writable, creating it if it is missing.
        using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            if (enabled) key.SetValue(Name, '"' + Environment.ProcessPath! + '"');
            else key.DeleteValue(Name, throwOnMissingValue: false);
        }
        // A stale StartupApproved value would keep the entry disabled; a missing one means enabled.
        using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey, writable: true);
        // Done on disable too, so a later enable starts with no approval value.
        approved?.DeleteValue(Name, throwOnMissingValue: false);
    }
}
