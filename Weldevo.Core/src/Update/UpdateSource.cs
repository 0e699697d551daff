/*
 * Describes one mirror: its manifest address, how to build a package's address, and whether
 * requests carry a time-based query.
 */
namespace Weldevo.Core.Update;

/// <summary>Someone who has an update to give, and where to see it.</summary>
/// <remarks>The manifest is checked against its signature, which lies beside it
/// with the extension <c>.sig</c> (<see cref="ManifestSignature"/>).</remarks>
public sealed record UpdateSource(string Id, string ManifestUrl, Func<ComponentPackage, string> PackageUrl,
                                  bool CacheBust = true)
{
    public string SignatureUrl => ManifestUrl + ".sig";
}
