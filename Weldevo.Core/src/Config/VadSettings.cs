/*
 * Immutable settings record: a threshold plus gap, group-length, padding and optional chunk
 * durations in seconds.
 */
using System.Text.Json.Serialization;

namespace Weldevo.Core.Config;

public sealed record VadSettings(
    double Threshold,
    double MinGapSeconds,
    double MinGroupSeconds,
    double MaxGroupSeconds,
    double PadSeconds,
    double? ChunkSeconds = null
);
