using Weldevo.Core.Config;

namespace Weldevo.Core.Vad;

/// <summary>
/// Groups VAD speech segments into padded windows. Close segments merge,
/// clusters that are too short join a neighbour, and long clusters split
/// at pauses. Each <see cref="SpeechGroup"/> keeps its padded
/// <see cref="SpeechGroup.Range"/> together with the speech segments inside it.
/// </summary>
public static class VadGrouping
{
    /// <summary>One run of speech segments: its span and the segments in it.</summary>
    private sealed record Cluster(double Start, double End, List<TimeRange> Subs);

    public static List<TimeRange> Group(IReadOnlyList<TimeRange> segments, double duration, VadSettings v)
        => GroupWithSpeech(segments, duration, v).Select(g => g.Range).ToList();

    public static List<SpeechGroup> GroupWithSpeech(IReadOnlyList<TimeRange> segments, double duration, VadSettings v)
    {
        var clusters = new List<Cluster>();
        foreach (var (s, e) in segments)
        {
            if (clusters.Count > 0 && s - clusters[^1].End < v.MinGapSeconds)
            {
                var p = clusters[^1];
                p.Subs.Add(new TimeRange(s, e));
                clusters[^1] = p with { End = Math.Max(p.End, e) };
            }
            else
            {
                clusters.Add(new Cluster(s, e, [new TimeRange(s, e)]));
            }
        }

        // Absorb clusters too short to transcribe into the next one, or the previous one for the last.
        for (int i = 0; clusters.Count > 1 && i < clusters.Count; )
        {
            if (clusters[i].End - clusters[i].Start >= v.MinGroupSeconds) { i++; continue; }
            int lo = i + 1 < clusters.Count ? i : i - 1, hi = lo + 1;   // neighbour to merge with
            var merged = new Cluster(clusters[lo].Start, clusters[hi].End,
                [.. clusters[lo].Subs, .. clusters[hi].Subs]);
            clusters.RemoveRange(lo, 2);
            clusters.Insert(lo, merged);
            i = 0;
        }

        var groups = new List<SpeechGroup>();
        foreach (var g in clusters)
        {
            var chunks = Chunk(g, v.ChunkSeconds);
            for (int k = 0; k < chunks.Count; k++)
            {
                double padLo = k == 0 ? v.PadSeconds : Math.Min(v.PadSeconds, (chunks[k].Start - chunks[k - 1].End) / 2);
                double padHi = k == chunks.Count - 1 ? v.PadSeconds : Math.Min(v.PadSeconds, (chunks[k + 1].Start - chunks[k].End) / 2);
                var pieces = SplitLong(chunks[k], v.MaxGroupSeconds);
                for (int j = 0; j < pieces.Count; j++)
                {
                    double lo = j == 0 ? padLo : v.PadSeconds;
                    double hi = j == pieces.Count - 1 ? padHi : v.PadSeconds;
                    groups.Add(new SpeechGroup(
                        new TimeRange(Math.Max(0, pieces[j].Start - lo), Math.Min(duration, pieces[j].End + hi)),
                        pieces[j].Subs));
                }
            }
        }
        return groups;
    }

    /// <summary>
    /// Share of the chunk length after which a run may already be cut at
    /// a pause of at least <see cref="ChunkPauseSeconds"/>.
    /// </summary>
    public const double ChunkSoftShare = 0.6;

    /// <summary>Shortest gap that counts as a pause for the soft cut.</summary>
    public const double ChunkPauseSeconds = 0.3;

    /// <summary>
    /// Split a cluster into consecutive runs of segments. A run is cut at
    /// the next gap once it reaches the chunk length, or earlier at a pause
    /// once it reaches <see cref="ChunkSoftShare"/> of it. Without a chunk
    /// length, or with a single segment, the cluster stays whole.
    /// </summary>
    private static List<Cluster> Chunk(Cluster g, double? chunkSeconds)
    {
        if (chunkSeconds is not { } chunk || g.Subs.Count < 2) return [g];

        var out_ = new List<Cluster>();
        var run = new List<TimeRange> { g.Subs[0] };
        for (int i = 0; i + 1 < g.Subs.Count; i++)
        {
            double cur = g.Subs[i].End - run[0].Start;
            double gap = g.Subs[i + 1].Start - g.Subs[i].End;
            if (gap > 0 && (cur >= chunk || (cur >= ChunkSoftShare * chunk && gap >= ChunkPauseSeconds)))
            {
                out_.Add(new Cluster(run[0].Start, g.Subs[i].End, run));
                run = [];
            }
            run.Add(g.Subs[i + 1]);
        }
        out_.Add(new Cluster(run[0].Start, run[^1].End, run));
        return out_;
    }

    /// <summary>
    /// Split a cluster longer than <paramref name="maxSeconds"/> at its
    /// largest inter-segment silence, again and again until every piece
    /// fits or holds a single segment.
    /// </summary>
    private static List<Cluster> SplitLong(Cluster g, double maxSeconds)
    {
        if (g.End - g.Start <= maxSeconds || g.Subs.Count < 2) return [g];
        int cut = 0;
        double best = double.NegativeInfinity;
        for (int i = 0; i < g.Subs.Count - 1; i++)
        {
            double gap = g.Subs[i + 1].Start - g.Subs[i].End;
            if (gap >= best) { best = gap; cut = i; }
        }
        var a = g.Subs.GetRange(0, cut + 1);
        var b = g.Subs.GetRange(cut + 1, g.Subs.Count - cut - 1);
        return [.. SplitLong(new Cluster(a[0].Start, a[^1].End, a), maxSeconds),
                .. SplitLong(new Cluster(b[0].Start, b[^1].End, b), maxSeconds)];
    }
}
