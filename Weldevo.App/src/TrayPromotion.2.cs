/*
 * Searches the current user's notification-icon settings for the entry whose executable path
 * matches this app and sets that entry's promoted flag to 1. TryPromote returns true when it finds
 * a matching entry or when registry access fails, logging the error. It returns false when the
 * root key is missing or no entry matches. SamePath expands a leading known-folder GUID through
 * SHGetKnownFolderPath before comparing full paths without regard to case.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Weldevo.App;

/// <summary>Windows hides new notification icons in the overflow; this marks the app's icon as shown on the taskbar.</summary>
public static class TrayPromotion
{
    /// <summary>SHGetKnownFolderPath — resolves a known-folder id to its path.</summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid id,
        uint flags,
        nint token,
        out string path);

    const string Root = @"Control Panel\NotifyIconSettings";

    public static bool TryPromote(string exePath, Action<string> log)
    {
        try
        {
            // The root key is opened read-only; only the subkeys are opened for writing.
            using var root = Registry.CurrentUser.OpenSubKey(Root);

            if (root is null)
                return false;

            foreach (var name in root.GetSubKeyNames())
            {
                using var subKey = root.OpenSubKey(name, true);

                // A subkey that fails to open, or that has no string path, is skipped.
                if (subKey?.GetValue("ExecutablePath") is not string stored
                    || !SamePath(stored, exePath))
                    continue;

                // The value is written only when it is missing, not an integer, or 0, so an entry
                // already promoted is left alone and nothing is logged.
                if (subKey.GetValue("IsPromoted") is not int shown || shown == 0)
                {
                    subKey.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
                    log($"tray icon: shown on the taskbar ({name})");
                }

                return true;
            }
        }
        catch (Exception error) when (error is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            log($"tray icon: could not show it on the taskbar: {error.Message}");

            // A security, access or IO failure also returns true, the same result as a match;
            // false only ever means no entry matched.
            return true;
        }

        return false;
    }

    static bool SamePath(string stored, string exePath)
    {
        // A stored path such as "{guid}\dir\app.exe" becomes the resolved folder followed by
        // "\dir\app.exe". An unparsable GUID or an unresolved folder leaves the string as it is.
        if (stored.StartsWith('{'))
        {
            var close = stored.IndexOf('}');

            if (close > 0 && Guid.TryParse(stored[..(close + 1)], out var id)
                && KnownFolder(id) is { } folder)
                stored = folder + stored[(close + 1)..];
        }

        return string.Equals(Path.GetFullPath(stored), Path.GetFullPath(exePath),
            StringComparison.OrdinalIgnoreCase);
    }

    static string? KnownFolder(Guid id)
    {
        try
        {
            // A zero token means the current user. The call returns an HRESULT, and 0 (S_OK) is
            // the only result that counts as success.
            return SHGetKnownFolderPath(id, 0, 0, out var path) == 0 ? path : null;
        }
        catch (Exception error) when (error is COMException or ArgumentException)
        {
            return null;
        }
    }
}
