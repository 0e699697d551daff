/*
 * Keeps the user's answer to the anonymous hardware survey and builds its report, Core's
 * HardwareReport: the processor, threads, memory, the graphics cards (the one the program uses
 * first), the disk that holds the models and the llama build that runs. A report goes out only
 * when its fingerprint differs from the one in HardwareSurveySent. The program names no address
 * for the report, so SendIfChanged stops at building it and saying so in the log, and
 * HardwareSurveySent, which records a report that went out, is left as it is.
 */
using System.IO;
using Microsoft.Win32;
using Weldevo.Core.Models;
using Weldevo.Core.Survey;
using Weldevo.Windows;

namespace Weldevo.App;

/// <summary>The hardware survey: the choice, the report, and sending it when the hardware changed.</summary>
public sealed class HardwareSurveyService
{
    readonly AppSettings _settings;
    readonly Action _save;
    readonly Func<string> _modelFolder;
    readonly Func<Task<string>> _runTier;
    readonly Action<string> _log;
    /// <summary>False builds reports for the preview but never sends one.</summary>
    readonly bool _send;

    /// <param name="modelFolder">Where the models are; the report gives the size of its disk.</param>
    /// <param name="runTier">Which llama build runs: "cuda", "vulkan" or "custom".</param>
    public HardwareSurveyService(AppSettings settings, Action save, Func<string> modelFolder,
                                 Func<Task<string>> runTier, Action<string> log, bool send)
    {
        _settings = settings;
        _save = save;
        _modelFolder = modelFolder;
        _runTier = runTier;
        _log = log;
        _send = send;
    }

    /// <summary>
    /// Stores the answer and that the question was asked, and saves; a yes sends the report when
    /// it is new.
    /// </summary>
    public void Set(bool on)
    {
        _settings.HardwareSurvey = on;
        _settings.HardwareSurveyAsked = true;
        _save();
        _log($"hardware survey: {(on ? "on" : "off")}");
        if (on) SendIfChanged();
    }

    /// <summary>Builds the report in the background and sends it when its fingerprint is new.</summary>
    public void SendIfChanged()
    {
        if (!_send) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var report = await ReportAsync().ConfigureAwait(false);
                if (report.Fingerprint() == _settings.HardwareSurveySent) return;
                // No address for the report is named anywhere in the program: nothing is sent,
                // and HardwareSurveySent, which records a report that went out, stays as it is.
                _log("hardware survey: the hardware is new to the survey, but there is no address to send the report to; not sent");
            }
            catch (Exception x) when (CannotReport(x))
            {
                _log($"hardware survey: no report ({x.Message})");
            }
        });
    }

    /// <summary>The failures that reading the hardware for a report can end in.</summary>
    public static bool CannotReport(Exception x) =>
        x is IOException or UnauthorizedAccessException or ArgumentException
          or System.Runtime.InteropServices.COMException or InvalidOperationException;

    /// <summary>The report as it would be sent now.</summary>
    public async Task<HardwareReport> ReportAsync()
    {
        var tier = await _runTier().ConfigureAwait(false);
        var gpus = HardwareProbe.Gpus();
        // The card the advisor picks is the one the llama server is pointed at.
        long ram = HardwareProbe.RamBytes();
        var used = HardwareAdvisor.Assess(gpus, ram).Gpu?.Name;
        var found = gpus.Select(g => new SurveyGpu(g.Name, HardwareReport.GB(g.DedicatedBytes))).ToList();
        var disk = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_modelFolder()))!);
        return new HardwareReport(
            typeof(HardwareSurveyService).Assembly.GetName().Version!.ToString(3),
            Environment.OSVersion.Version.ToString(),
            CpuName(),
            Environment.ProcessorCount,
            HardwareReport.GB(ram),
            HardwareReport.OrderGpus(found, used),
            HardwareReport.GB(disk.TotalSize),
            HardwareReport.GB(disk.AvailableFreeSpace),
            tier);
    }

    /// <summary>The processor's marketing name, as Windows records it; "?" when it can't be read.</summary>
    static string CpuName()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            return (key?.GetValue("ProcessorNameString") as string)?.Trim() ?? "?";
        }
        catch (Exception x) when (x is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return "?";
        }
    }
}
