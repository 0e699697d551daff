/*
 * Computes every file and folder location from two roots: the program folder for shipped content
 * and per-user folders under LocalAppData and AppData for what the app writes. DataDir and
 * SettingsFile are the only mutable paths; UseSandbox redirects both under one folder, and
 * MoveFromOldName replaces them with the folders LegacyFolders.Move returns. Data-side paths are
 * computed on each read, so they follow whichever DataDir is current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Weldevo.Core.Config;

namespace Weldevo.App;

/// Where Weldevo reads its files from and keeps its own. The program folder holds
/// what Weldevo shipped with (config.json, opencc/, models/, licenses/, llama/) — read-only
/// at run time. Everything Weldevo WRITES (takes, the update staging area, extras, the log)
/// lives under the data folder in %LocalAppData%; the settings live in %AppData%.
public sealed class AppPaths(string? programDir = null)
{
    /// <summary>
    /// A null argument means the base folder of the running app.
    /// </summary>
    public string ProgramDir { get; } = programDir ?? AppContext.BaseDirectory;

    private const string Name = "Weldevo";

    /// %LocalAppData%\VoiceDictation — the pre-release data folder; `MoveFromOldName`
    /// carries its contents forward.
    public static string OldDataDir => Path.Combine(Local, "VoiceDictation");

    public static string InstalledDataDir => Path.Combine(Local, Name);

    /// Where the installed build keeps its settings, whatever `SettingsFile` currently names.
    public static string InstalledSettingsFile => Path.Combine(Roaming, Name, "settings.json");

    /// Data folder and settings file; a sandbox moves both (`UseSandbox`).
    public string DataDir { get; private set; } = Path.Combine(Local, Name);
    public string SettingsFile { get; private set; } = Path.Combine(Roaming, Name, "settings.json");

    /// A sandbox: everything under one folder, nothing read from or written to
    /// the user's real data.
    public void UseSandbox(string dir)
    {
        DataDir = Path.Combine(dir, "data");
        SettingsFile = Path.Combine(dir, "settings.json");
    }

    /// Carries the pre-release data and settings folders forward; returns what was logged.
    public List<string> MoveFromOldName()
    {
        var log = new List<string>();
        // Whatever folder Move returns becomes the data folder in use; its log lines are collected
        // and handed back.
        DataDir = LegacyFolders.Move(OldDataDir, DataDir, log.Add);
        // The settings folder moves the same way and the file name is reattached, e.g. a returned
        // folder X gives X\settings.json.
        SettingsFile = Path.Combine(
            LegacyFolders.Move(Path.Combine(Roaming, "VoiceDictation"), Path.GetDirectoryName(SettingsFile)!, log.Add),
            "settings.json");
        return log;
    }

    public string ConfigFile => Path.Combine(ProgramDir, "config.json");
    public string OpenCcDir => Path.Combine(ProgramDir, "opencc");
    public string BundledModelDir => Path.Combine(ProgramDir, "models");
    public string LicensesDir => Path.Combine(ProgramDir, "licenses");

    public string TakesDir => Path.Combine(DataDir, "takes");
    public string UpdateDir => Path.Combine(DataDir, "update");
    public string ExtrasDir => Path.Combine(DataDir, "extras");
    public string AppLog => Path.Combine(DataDir, "app.log");

    /// The user's model folder, else the data folder's models.
    public string ModelDir(AppSettings s) => s.ModelDir ?? Path.Combine(DataDir, "models");

    /// <summary>
    /// Fixed locations inside the shipped llama folder, unaffected by LlamaServerDir.
    /// </summary>
    public string LlamaCudaExe => Path.Combine(ProgramDir, "llama", "cuda", "llama-server.exe");
    public string LlamaVulkanExe => Path.Combine(ProgramDir, "llama", "vulkan", "llama-server.exe");

    /// The user's server folder, else the one shipped in the program folder.
    public string LlamaServerExe(AppSettings s) =>
        Path.Combine(s.LlamaServerDir ?? Path.Combine(ProgramDir, "llama"), "llama-server.exe");

    /// <summary>
    /// Static initializers run before any instance or static property reads these, so their place
    /// at the end of the class does not matter.
    /// </summary>
    private static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static readonly string Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
}
