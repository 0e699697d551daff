/*
 * Describes one update as data: the two versions, the directories involved, and the relative paths
 * to put in or remove. For derives it from two manifests, Save and Load carry it between steps as
 * a JSON file, and the applier reads its lists and directories to move, place and restore files.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Weldevo.Core.Update;

/// <summary>How an update is put in and what you can take back, stored as one
/// JSON file.</summary>
public sealed record UpdatePlan(string From, string To, string InstallDir, string NewFilesDir,
    string BackupDir, IReadOnlyList<string> Put, IReadOnlyList<string> Remove,
    string? UninstallKey = null)
{
    /// <summary>
    /// Property names are written in snake case and null values are left out, so an absent
    /// uninstall key doesn't appear in the file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    /// <summary>
    /// A file holding only the JSON literal null gives a FormatException carrying the path.
    /// </summary>
    public static UpdatePlan Load(string path) =>
        JsonSerializer.Deserialize<UpdatePlan>(File.ReadAllText(path), Json) ??
        throw new FormatException(path);

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Json));

    /// <summary>Builds the plan from the difference between the installed and the
    /// latest manifest: files with new content are put in, together with
    /// <c>components.json</c>; files that are gone from the latest manifest are removed.
    /// The backup goes to a directory named after the installed version.</summary>
    public static UpdatePlan For(UpdateManifest installed, UpdateManifest latest, string installDir, string newFilesDir, string uninstallKey)
    {
        IReadOnlyList<FileChange> Changes = UpdateDiff.Changes(installed, latest);
        // Example: a changed a.dll and a dropped b.dll give Put [a.dll, components.json] and
        // Remove [b.dll]. components.json is put in even when nothing else changed.
        return new(installed.Version, latest.Version, installDir, newFilesDir,
            Path.Combine(installDir, UpdateApplier.BackupFolder, installed.Version),
            [.. Changes.Where(c => c.New is not null).Select(c => c.Path), "components.json"],
            [.. Changes.Where(c => c.New is null).Select(c => c.Path)],
            uninstallKey);
    }
}
