namespace Weldevo.Core.Config;

/// <summary>
/// One example injected into the cleanup prompt as an earlier turn rather
/// than restated in the rules.
/// </summary>
public sealed record Shot(string Said, string Cleaned, string? CleanedDigits = null);
