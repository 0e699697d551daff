/*
 * Update manifests describe versioned components, each a list of files and an optional package,
 * read from and written to snake_case JSON. HashOf turns a file set into one hex SHA-256 that does
 * not depend on the order of the files, for comparison with a component's stored Hash.
 */
using System.Linq;

namespace Weldevo.Core.Update;

/// <summary>
/// A named group of files that is installed and updated together.
/// </summary>
public sealed record Component(
    string Name,
    string Hash,
    IReadOnlyList<ComponentFile> Files,
    ComponentPackage? Package = null);

public sealed record UpdateManifest(
    string Version,
    string Date,
    IReadOnlyList<Component> Components,
    bool Important = false,
    IReadOnlyDictionary<string, string>? Changelog = null,
    IReadOnlyList<Component>? Extras = null)
{
    public const string LocalFile = "components.json";

    /// <summary>
    /// Matches the name exactly and case-sensitively, and returns the first match; null when there
    /// are no extras or none matches.
    /// </summary>
    public Component? Extra(string name) => Extras?.FirstOrDefault(e => e.Name == name);

    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = true,
    };

    /// <summary>
    /// A JSON null, or a missing version or components list, which deserialization leaves null,
    /// fails the pattern and throws FormatException.
    /// </summary>
    public static UpdateManifest Parse(string json) =>
        System.Text.Json.JsonSerializer.Deserialize<UpdateManifest>(json, Json) is { Version: not null, Components: not null } manifest
            ? manifest
            : throw new FormatException("not an update manifest");

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// This is parsed on every access and throws on a string System.Version rejects, such as
    /// "1.2-beta".
    /// </summary>
    public System.Version ParsedVersion => System.Version.Parse(Version);

    /// <summary>
    /// A hash over the files: each file's upper-cased path, size and lower-cased
    /// checksum on its own line, the lines sorted ordinally so the result does not
    /// depend on the order of the files.
    /// </summary>
    public static string HashOf(IEnumerable<ComponentFile> files)
    {
        // The path and checksum are folded to one case each, so case-only differences do not
        // change the hash, matching the case-insensitive comparisons in UpdateDiff.Changes.
        var lines = files
            .Select(f => $"{f.Path.ToUpperInvariant()}|{f.Size}|{f.Sha256.ToLowerInvariant()}\n")
            .ToList();
        // Ordinal sorting keeps the order independent of culture, so the same files give the same
        // hash on any machine.
        lines.Sort(StringComparer.Ordinal);
        return Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Concat(lines))));
    }
}
