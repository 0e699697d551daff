/*
 * Searches the current user's NotifyIconSettings registry key, where each subkey describes one
 * tray icon. It takes the first entry whose ExecutablePath resolves to this executable and sets
 * that entry's IsPromoted DWORD to 1. SamePath expands a leading known-folder GUID with
 * SHGetKnownFolderPath, then compares full paths ignoring case.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Weldevo.App;

/// Gets the tray icon out of the hidden overflow. We promote exactly the entries whose
/// ExecutablePath is ours — the same data the Settings → Personalization → Taskbar page
/// writes — leaving other apps' settings untouched.
public static class TrayPromotion
{
    private const string Root = @"Control Panel\NotifyIconSettings";

    /// Marks the app's promotable entries (idempotent). True when an entry was found or
    /// the registry could not be written.
    public static bool TryPromote(string exePath, Action<string> log)
    {
        try
        {
            // The root is opened read-only, and each entry is opened writable. A missing key
            // returns false, since there is no entry to promote yet.
            using var root = Registry.CurrentUser.OpenSubKey(Root);
            if (root is null) return false;
            foreach (var name in root.GetSubKeyNames())
            {
                // Opening an entry for writing can throw UnauthorizedAccessException or
                // SecurityException; both are caught below.
                using var item = root.OpenSubKey(name, writable: true);
                if (item?.GetValue("ExecutablePath") is not string path) continue;
                if (!SamePath(path, exePath)) continue;
                // The per-entry equivalent of the Settings page's "show icon" toggle.
                if (item.GetValue("IsPromoted") is not (int and not 0))
                {
                    item.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
                    log($"tray icon: shown on the taskbar ({name})");
                }
                // Returns on the first match whether or not it wrote anything, so a second call
                // finds the entry already promoted and logs nothing.
                return true;
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            log($"tray icon: could not show it on the taskbar: {ex.Message}");
            // An access failure also returns true, so the caller gets the same result as for a
            // found entry.
            return true;
        }
        return false;
    }

    private static bool SamePath(string stored, string exePath)
    {
        // The stored path may start with a "{Known Folder GUID}" placeholder — resolve it
        // before comparing.
        if (stored.StartsWith('{'))
        {
            var close = stored.IndexOf('}');
            // The check close > 0 rules out a missing '}', and the braced part must parse as a
            // GUID. Example: "{G}\App\x.exe" becomes the folder's path followed by "\App\x.exe".
            if (close > 0 && Guid.TryParse(stored[..(close + 1)], out var folderId))
            {
                var folder = KnownFolder(folderId);
                if (folder is not null) stored = folder + stored[(close + 1)..];
            }
        }
        // Both sides go through GetFullPath, so relative segments or different separators still
        // compare equal; case is ignored, as in Windows paths.
        return string.Equals(Path.GetFullPath(stored), Path.GetFullPath(exePath), StringComparison.OrdinalIgnoreCase);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, nint token, out string path);

    private static string? KnownFolder(Guid id)
    {
        try
        {
            // Flags 0 and a zero token ask for the current user's folder; any HRESULT other than
            // zero gives null.
            return SHGetKnownFolderPath(id, 0, 0, out var path) == 0 ? path : null;
        }
        catch (Exception ex) when (ex is COMException or ArgumentException)
        {
            return null;  // a placeholder we don't know — fall back to the plain comparison
        }
    }
}
