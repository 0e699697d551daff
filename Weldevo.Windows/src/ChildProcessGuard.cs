/*
 * Ties the processes this one starts to its lifetime. Enable puts this process into a job object
 * that kills everything in it when its last handle closes, which is when this process ends, crash
 * or not, so no llama-server is left holding video memory. Children join the job on their own.
 * The job lets a child break away, which StartOutsideJob does for the update helper, which must
 * outlive this process.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Weldevo.Windows.Interop;

namespace Weldevo.Windows;

public static class ChildProcessGuard
{
    /// <summary>Held open until this process ends; closing it would kill everything in the job.</summary>
    static nint _job;

    /// <summary>Puts this process into a kill-on-close job. False when Windows refuses.</summary>
    public static unsafe bool Enable()
    {
        nint job = Native.CreateJobObjectW(0, null);
        if (job == 0) return false;
        var info = new Native.JOBOBJECT_EXTENDED_LIMIT_INFORMATION();
        info.BasicLimitInformation.LimitFlags = Native.JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE | Native.JOB_OBJECT_LIMIT_BREAKAWAY_OK;
        if (!Native.SetInformationJobObject(job, Native.JobObjectExtendedLimitInformation, &info, (uint)sizeof(Native.JOBOBJECT_EXTENDED_LIMIT_INFORMATION))
            || !Native.AssignProcessToJobObject(job, Native.GetCurrentProcess()))
        {
            Native.CloseHandle(job);
            return false;
        }
        _job = job;
        return true;
    }

    /// <summary>Starts <paramref name="exe"/> with <paramref name="args"/> outside the job, so it
    /// lives on after this process. Throws Win32Exception when it doesn't start.</summary>
    public static unsafe void StartOutsideJob(string exe, string args)
    {
        // CreateProcessW may write into the command line, so it gets a copy of its own.
        char[] commandLine = $"\"{exe}\" {args}\0".ToCharArray();
        var startup = new Native.STARTUPINFOW { cb = (uint)sizeof(Native.STARTUPINFOW) };
        Native.PROCESS_INFORMATION info;
        fixed (char* line = commandLine)
        {
            if (!Native.CreateProcessW(null, line, 0, 0, false, Native.CREATE_BREAKAWAY_FROM_JOB, 0, null, &startup, &info))
                throw new Win32Exception(Marshal.GetLastPInvokeError());
        }
        Native.CloseHandle(info.hThread);
        Native.CloseHandle(info.hProcess);
    }
}
