/*
 * Holds the three fixed mirrors, each with its manifest address and a rule for package addresses;
 * one of them turns off the time-based query.
 */
namespace Weldevo.Core.Update;

/// <summary>
/// The known places an update can come from.
/// </summary>
/// <seealso cref="UpdateSource"/>
public static class UpdateSources
{
    public static readonly UpdateSource Weldevo = new(
        "weldevo",
        "https://dl.weldevo.example/update/update.json",
        p => $"https://dl.weldevo.example/update/{p.File}");

    public static readonly UpdateSource AtomGit = new(
        "atomgit",
        "https://atomgit.com/TorvoZa/Weldevo-Releases/releases/download/update/update.json",
        p => $"https://atomgit.com/TorvoZa/Weldevo-Releases/releases/download/{p.AtomGitTag}/{p.File}",
        CacheBust: false);

    public static readonly UpdateSource GitHub = new(
        "github",
        "https://github.com/TorvoZa/Weldevo-Releases/releases/download/update/update.json",
        p => $"https://github.com/TorvoZa/Weldevo-Releases/releases/download/{p.AtomGitTag}/{p.File}");

    /// <summary>
    /// Order doesn't decide which wins: the checker asks all at once and takes the first valid
    /// answer.
    /// </summary>
    public static readonly IReadOnlyList<UpdateSource> All = [Weldevo, AtomGit, GitHub];
}
