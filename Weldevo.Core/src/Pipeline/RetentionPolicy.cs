namespace Weldevo.Core.Pipeline;

/// <summary>留存策略：保留多少条、是否保留音频。</summary>
public sealed record RetentionPolicy(
    int KeepTakes,
    bool KeepAudio);
