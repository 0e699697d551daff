namespace Weldevo.Core.Vad;

public readonly record struct TimeRange(double Start, double End)
{
    public double Duration => End - Start;
}
