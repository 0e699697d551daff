using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using Weldevo.Core.Config;
using Weldevo.Core.Pipeline;
using Weldevo.Core.Text;
using Weldevo.Windows;

namespace Weldevo.App;

public sealed record HotkeySetting(HotkeyModifiers Modifiers, uint VirtualKey)
{
    public HotkeyBinding ToBinding() => new(Modifiers, VirtualKey);
    public static HotkeySetting From(HotkeyBinding b) => new(b.Modifiers, b.VirtualKey);
}

/// <summary>User settings, stored as JSON.</summary>
public sealed class AppSettings
{
    public const int RedoTips = 5;

    public bool VocabularySeeded { get; set; }

    public ResidencyMode Residency { get; set; }

    public Dictionary<DictationMode, HotkeySetting> Hotkeys { get; set; } =
        HotkeyBinding.Defaults.ToDictionary(kv => kv.Key, kv => HotkeySetting.From(kv.Value));

    public string? CleanupModel { get; set; }
    public bool? AsrOnCpu { get; set; }
    public int KeepTakes { get; set; } = 20;
    public bool KeepAudio { get; set; } = true;

    public bool RoomMuted { get; set; }
    public List<string> Vocabulary { get; set; } = [];
    public string? MicrophoneId { get; set; }
    public string? Language { get; set; }
    public ChineseScript? ChineseOutput { get; set; }
    public bool ArabicNumerals { get; set; } = true;
    public string? LlamaServerDir { get; set; }
    public string? ModelDir { get; set; }
    public string? DownloadSource { get; set; }
    public bool WelcomeDone { get; set; }
    public string? LastSeenVersion { get; set; }
    public List<string> TrayShownFor { get; set; } = [];
    public string? DemoLanguage { get; set; }

    public int RedoTipsShown { get; set; }

    public bool RedoUsed { get; set; }

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
        // Values are arbitrary user strings (hotwords). The default policy \u-escapes every
        // non-ASCII character, which makes the file hard to read and edit by hand.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Missing or corrupt file = defaults. Fields missing from an old file keep
    /// their property initializers, so adding a setting never loses the rest.
    /// </summary>
    public static AppSettings Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Json) ?? new();
        }
        catch (JsonException) { } // corrupt → defaults
        return new();
    }

    public void Save(string path)
    {
        // Directory.CreateDirectory on an existing dir is a no-op.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }
}

public sealed class AppPaths
{
    private static readonly string Local   = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static readonly string Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    public string ProgramDir { get; } = AppContext.BaseDirectory;
    /// <summary>Models, takes, log.</summary>
    public string DataDir { get; private set; } = Path.Combine(Local, AppPaths.Name);
    public string SettingsFile { get; private set; } = Path.Combine(Roaming, AppPaths.Name, "settings.json");
    public string ConfigFile => Path.Combine(ProgramDir, "config.json");
    /// <summary>OpenCC dictionaries.</summary>
    public string OpenCcDir => Path.Combine(ProgramDir, "opencc");
    public string BundledModelDir => Path.Combine(ProgramDir, "models");
    public string LicensesDir => Path.Combine(ProgramDir, "licenses");

    public string LlamaCudaExe   => Path.Combine(ProgramDir, "llama", "cuda", "llama-server.exe");
    public string LlamaVulkanExe => Path.Combine(ProgramDir, "llama", "vulkan", "llama-server.exe");

    /// <summary>The setting wins over the default under DataDir.</summary>
    public string ModelDir(AppSettings s) => s.ModelDir ?? Path.Combine(DataDir, "models");

    public string LlamaServerExe(AppSettings s) =>
        Path.Combine(s.LlamaServerDir ?? Path.Combine(ProgramDir, "llama"), "llama-server.exe");
    public string TakesDir => Path.Combine(DataDir, "takes");
    public string AppLog => Path.Combine(DataDir, "app.log");
    private const string Name = "Weldevo";
    public static string OldDataDir => Path.Combine(Local, "VoiceDictation");

    /// <summary>
    /// Moves the data and settings folders from the old name to the current one and
    /// returns notes on what was done, for the session log.
    /// </summary>
    public List<string> MoveFromOldName()
    {
        var notes = new List<string>();
        DataDir     = LegacyFolders.Move(OldDataDir, DataDir, notes.Add);
        SettingsFile = Path.Combine(LegacyFolders.Move(
            Path.Combine(Roaming, "VoiceDictation"), Path.GetDirectoryName(SettingsFile)!, notes.Add),
            "settings.json");
        return notes;
    }
}
