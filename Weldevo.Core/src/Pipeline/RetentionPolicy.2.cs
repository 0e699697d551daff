namespace Weldevo.Core.Pipeline;

/// <summary>How long a take folder lives: the recent-takes count and whether audio survives.</summary>
public sealed record RetentionPolicy(int KeepTakes, bool KeepAudio);
