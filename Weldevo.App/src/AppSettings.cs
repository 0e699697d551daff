/*
 * Holds the user's choices as a mutable object and turns it to and from a JSON file with
 * snake_case property names and snake_case enum strings. Load reads a file into a new instance and
 * falls back to defaults when the file is absent, holds a JSON null or cannot be parsed; Save
 * writes the whole object back, creating the folder first. Hotkeys are kept as HotkeySetting
 * records and converted to HotkeyBinding by the code that uses them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Weldevo.Core.Pipeline;
using Weldevo.Core.Text;
using Weldevo.Windows;

namespace Weldevo.App;

/// The user's hotkey as it is stored — the same two numbers a `HotkeyBinding` holds.
/// Conversion happens where the file is read and written.
public sealed record HotkeySetting(HotkeyModifiers Modifiers, uint VirtualKey)
{
    /// <summary>
    /// Copies both numbers unchanged, so From followed by ToBinding gives back an equal binding.
    /// </summary>
    public HotkeyBinding ToBinding() => new(Modifiers, VirtualKey);

    public static HotkeySetting From(HotkeyBinding b) => new(b.Modifiers, b.VirtualKey);
}

/// What Weldevo remembers between runs: the chosen microphone and language, the
/// push-to-talk hotkeys, and whether first-run onboarding was completed. Stored as JSON
/// with snake_case names.
public sealed class AppSettings
{
    /// How many times the changed-settings hint is shown at most.
    public const int RedoTips = 5;
    /// The starter vocabulary was written.
    public bool VocabularySeeded { get; set; }
    /// Version of the starter vocabulary that was merged in.
    public int VocabularyPresetsVersion { get; set; }
    /// How long the model stays in memory after a take.
    public ResidencyMode Residency { get; set; }
    /// LLM cleanup model: the path once the user chose one, else null = the bundled choice.
    public string? CleanupModel { get; set; }
    /// A cleanup model still waiting to be set up.
    public string? CleanupPending { get; set; }
    /// The first-run community offer was seen — never surface it again.
    public bool CommunityOffered { get; set; }
    /// Send the anonymous hardware survey.
    public bool HardwareSurvey { get; set; }
    /// The one-time consent question was shown — never re-asked.
    public bool HardwareSurveyAsked { get; set; }
    /// Comparison key of the last hardware survey sent — a value already here is never sent again.
    public string? HardwareSurveySent { get; set; }
    /// Decode on the CPU; null = not chosen.
    public bool? AsrOnCpu { get; set; }
    /// <summary>
    /// Empty lists by default, so a file that omits them leaves them empty rather than null.
    /// </summary>
    public List<string> Vocabulary { get; set; } = [];
    public List<string> TrayShownFor { get; set; } = [];
    public List<string> AutostartSetFor { get; set; } = [];
    /// Device id; null = the system default microphone.
    public string? MicrophoneId { get; set; }
    /// Theme mode: Dark / Light / Auto (follow the system).
    public Appearance Appearance { get; set; }
    /// UI language code; null = follow the system.
    public string? Language { get; set; }
    /// Output script for Chinese; null = follow the UI language.
    public ChineseScript? ChineseOutput { get; set; }
    /// Dictated language.
    public RecognitionLanguage RecognitionLanguage { get; set; }
    /// Digits in the recognizer's output as Arabic numerals (on): "2026年4月3日" not
    /// "二〇二六年四月三日".
    public bool ArabicNumerals { get; set; } = true;
    public bool LivePreview { get; set; } = true;
    /// The folder of the llama.cpp server; null = the one shipped with the program.
    public string? LlamaServerDir { get; set; }
    /// A per-user model folder; null = the data folder's models.
    public string? ModelDir { get; set; }
    /// Model source for new downloads — "hf" (Hugging Face) or "ms" (ModelScope).
    public string? DownloadSource { get; set; }
    /// The first-run welcome / model download was completed — never auto-downloads again.
    public bool WelcomeDone { get; set; }
    /// Version of the release the user last used.
    public string? LastSeenVersion { get; set; }
    public string? UpdateNotified { get; set; }
    public bool AutoCheckUpdates { get; set; } = true;
    /// Weldevo Input Stats enabled: count every paste — never the words.
    public bool InputStats { get; set; } = true;
    public bool RoomMuted { get; set; }
    /// Demo page recognition language tag (BCP-47); null = no pick of the user's.
    public string? DemoLanguage { get; set; }
    /// Changed-settings hints shown so far, capped at `RedoTips`.
    public int RedoTipsShown { get; set; }
    /// A settings change fixed a take (the redo hint was followed) — no more hints.
    public bool RedoUsed { get; set; }
    /// The Weldevo Input Stats ladder position.
    public string? StatsLadder { get; set; }
    /// <summary>
    /// When the file has a hotkeys object it replaces this whole dictionary, so modes missing from
    /// the file get no default binding.
    /// </summary>
    public Dictionary<DictationMode, HotkeySetting> Hotkeys { get; set; } =
        HotkeyBinding.Defaults.ToDictionary(kv => kv.Key, kv => HotkeySetting.From(kv.Value));
    public HotkeySetting CancelKey { get; set; } = HotkeySetting.From(HotkeyBinding.Escape);
    /// How many takes are kept.
    public int KeepTakes { get; set; } = 20;
    public bool KeepAudio { get; set; } = true;
    
    /// <summary>
    /// Built once and shared by Load and Save so both sides use the same names; the relaxed encoder
    /// writes characters such as Chinese vocabulary as they are instead of escape sequences,
    /// keeping the file readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) },
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    
    public static AppSettings Load(string path)
    {
        try
        {
            // Properties absent from the file keep their initializer values, e.g. a file without
            // arabic_numerals still loads it as true; a document that is just null yields a fresh
            // instance.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Json) ?? new();
        }
        catch (JsonException) { /* unreadable settings start fresh rather than crash at launch */ }
        // Reached for a missing file or a parse error; only JsonException is caught, so an error
        // while reading the file itself propagates from ReadAllText.
        return new();
    }
    
    public void Save(string path)
    {
        // Expects the path to have a directory part; CreateDirectory does nothing when the folder
        // already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Overwrites the file in one call with every property, defaults included.
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }
}
