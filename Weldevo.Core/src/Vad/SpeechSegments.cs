using System.Linq;
namespace Weldevo.Core.Vad;

/// <summary>Interval of seconds in the media timeline.</summary>
public readonly record struct TimeRange(double Start, double End)
{
    public double Duration => End - Start;
}

public sealed record SpeechGroup(TimeRange Range, IReadOnlyList<TimeRange> Speech)
{
    public double Start => Range.Start;
    public double End => Range.End;
    public double Duration => Range.Duration;
    public double SpeechSeconds => Speech.Sum(s => s.Duration);
    public SpeechGroup(double start, double end) : this(new TimeRange(start, end), [new TimeRange(start, end)]) { }
}
