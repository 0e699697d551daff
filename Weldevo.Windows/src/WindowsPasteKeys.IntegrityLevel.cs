/*
 * Reads a process's integrity level from its token, for the comparison that keeps SendPaste from
 * sending keys to a more privileged window.
 */
using Weldevo.Windows.Interop;

namespace Weldevo.Windows;

public sealed partial class WindowsPasteKeys
{
    /// <summary>The mandatory-label RID of the process's token: 0x0 untrusted, 0x1000 low, 0x2000
    /// medium, 0x3000 high, 0x4000 system; null when it can't be read.</summary>
    static unsafe uint? IntegrityLevel(nint process)
    {
        if (!Native.OpenProcessToken(process, Native.TOKEN_QUERY, out nint token)) return null;
        try
        {
            // TOKEN_MANDATORY_LABEL is a SID pointer and its attributes, followed by the SID
            // itself; 256 bytes holds the largest SID with room to spare.
            byte* label = stackalloc byte[256];
            if (!Native.GetTokenInformation(token, Native.TokenIntegrityLevel, label, 256, out _)) return null;
            nint sid = *(nint*)label;
            // The level is the SID's last sub-authority.
            byte count = *Native.GetSidSubAuthorityCount(sid);
            return count == 0 ? null : *Native.GetSidSubAuthority(sid, (uint)(count - 1));
        }
        finally { Native.CloseHandle(token); }
    }
}
