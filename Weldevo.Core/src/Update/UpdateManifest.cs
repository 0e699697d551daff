using System.Collections.Immutable;
using System.Text.Json;

namespace Weldevo.Core.Update;

/// <summary>One file of a component: where it goes, how big, and what it must hash to.</summary>
public sealed record ComponentFile(string Path, long Size, string Sha256);

/// <summary>
/// The archive a component's files come from.
/// </summary>
public sealed record ComponentPackage(string File, long Size, string Sha256, string AtomGitTag);
