namespace Weldevo.Core.Vad;

public sealed record SpeechGroup(TimeRange Range, IReadOnlyList<TimeRange> Speech)
{
    public SpeechGroup(double start, double end)
        : this(new TimeRange(start, end), [new TimeRange(start, end)]) { }

    public double Start => Range.Start;
    public double End => Range.End;
    public double Duration => Range.Duration;
    public double SpeechSeconds => Speech.Sum(s => s.Duration);
}
