/*
 * Turns speech segments, in seconds, into padded windows for translation, either from a whole file
 * or from audio that is still arriving. GroupWithSpeech makes three passes over one list of
 * clusters: it clusters by gap, absorbs short clusters, then chunks, splits and pads them.
 * SpeechDetector reads a file and groups it once. LiveSpeechDetector feeds 512-sample windows as
 * they arrive and regroups the whole recording on each call under one lock. It hands out only
 * groups that can no longer change, until Finish ends the stream.
 */
using Weldevo.Core.Audio;
using Weldevo.Core.Config;
using Weldevo.Core.Pipeline;

namespace Weldevo.Core.Vad;

/// <summary>
/// VadGrouping: groups close speech into windows that a translation model
/// can use.
///
/// Segments closer than min_gap_seconds are clustered into one window, and
/// each cluster keeps its sub-segments. Short clusters are merged with a
/// neighbor, and long ones are split at their largest internal silence so
/// that no window exceeds max_group_seconds. Each window then gets padding.
/// </summary>
public static class VadGrouping
{
    /// <summary>
    /// A boundary gap of 0.05 s counts as a cut; a gap of exactly 0.07 s does not.
    /// </summary>
    public const double MidSpeechGapSeconds = 0.07;

    /// <summary>
    /// Start and End cover every sub-segment, and Subs keeps the unpadded speech ranges in the
    /// order they were added.
    /// </summary>
    private sealed record Cluster(
        double Start,
        double End,
        List<TimeRange> Subs);

    public static List<TimeRange> Group(
        IReadOnlyList<TimeRange> segments, double duration, VadSettings v) =>
        GroupWithSpeech(segments, duration, v).Select(g => g.Range).ToList();

    /// <summary>
    /// True if the silence between two groups is under 0.07 seconds, which is
    /// likely one sentence that was split between them.
    /// </summary>
    public static bool CutMidSpeech(SpeechGroup before, SpeechGroup after)
    {
        // Compares the speech ranges rather than the padded ranges, so padding cannot hide a short
        // gap; both groups need at least one speech range.
        var gap = after.Speech[0].Start - before.Speech[^1].End;
        return gap < MidSpeechGapSeconds;
    }

    public static List<SpeechGroup> GroupWithSpeech(
        IReadOnlyList<TimeRange> segments, double duration, VadSettings v)
    {
        // Step 1: cluster — merge only when the gap < min_gap_seconds.
        var clusters = new List<Cluster>();
        foreach (var (start, end) in segments)
        {
            // Each segment is compared only with the last cluster, so segments are expected in
            // start order. Example, MinGapSeconds 0.3: (0,1), (1.2,2) and (3,4) give cluster (0,2)
            // with two subs, then (3,4).
            if (clusters.Count > 0 && start - clusters[^1].End < v.MinGapSeconds)
            {
                var last = clusters[^1];
                last.Subs.Add(new TimeRange(start, end));
                // The with-expression shares the same Subs list, so the Add above is kept;
                // Math.Max keeps End right when a segment lies inside the cluster.
                clusters[^1] = last with { End = Math.Max(last.End, end) };
            }
            else clusters.Add(new Cluster(start, end, [new TimeRange(start, end)]));
        }

        // Step 2: absorb clusters shorter than min_group_seconds into the
        // next cluster (the previous one for the last cluster).
        int i = 0;
        // Stops with one cluster left, so a lone short cluster stays. Each merge restarts the scan
        // at 0 because the merged cluster may still be short. Example, MinGroupSeconds 1.5: of
        // (0,2) and (3,4), the last is short and merges back into (0,4).
        while (clusters.Count > 1 && i < clusters.Count)
        {
            if (clusters[i].End - clusters[i].Start >= v.MinGroupSeconds)
            {
                i++;
                continue;
            }
            int s, o;
            if (i + 1 >= clusters.Count)
            {
                s = i - 1;
                o = i;
            }
            else
            {
                s = i;
                o = i + 1;
            }
            var merged = new Cluster(
                clusters[s].Start, clusters[o].End, [.. clusters[s].Subs, .. clusters[o].Subs]);
            // Replaces the adjacent pair with their union; the gap between them becomes inner
            // silence that SplitLong may cut later.
            clusters.RemoveRange(s, 2);
            clusters.Insert(s, merged);
            i = 0;
        }

        // Step 3: chunk clusters, split too-long ones at the largest internal
        // silence, then apply padding (at most half the gap to a neighbor chunk).
        var result = new List<SpeechGroup>();
        foreach (var cluster in clusters)
        {
            var chunks = Chunk(cluster, v.ChunkSeconds);
            for (var ci = 0; ci < chunks.Count; ci++)
            {
                // Uses full PadSeconds at the cluster's edges, otherwise at most half the gap to
                // the neighboring chunk, so chunk windows do not overlap. Example: PadSeconds 0.3
                // and a 0.4 s gap give 0.2 s on each side.
                var cut = ci == 0 ? v.PadSeconds : Math.Min(v.PadSeconds, (chunks[ci].Start - chunks[ci - 1].End) / 2);
                var trail = ci == chunks.Count - 1 ? v.PadSeconds : Math.Min(v.PadSeconds, (chunks[ci + 1].Start - chunks[ci].End) / 2);
                var parts = SplitLong(chunks[ci], v.MaxGroupSeconds);
                for (var pi = 0; pi < parts.Count; pi++)
                {
                    var left = pi == 0 ? cut : v.PadSeconds;
                    var right = pi == parts.Count - 1 ? trail : v.PadSeconds;
                    // Padding is clamped to 0 and duration, and Subs stay unpadded for
                    // CutMidSpeech and the live detector.
                    result.Add(new SpeechGroup(
                        new TimeRange(
                            Math.Max(0, parts[pi].Start - left),
                            Math.Min(duration, parts[pi].End + right)),
                        parts[pi].Subs));
                }
            }
        }
        return result;
    }

    private static List<Cluster> Chunk(Cluster g, double? chunkSeconds)
    {
        // Without ChunkSeconds, or with a single sub-segment, the cluster stays whole.
        if (chunkSeconds is not { } cs || g.Subs.Count < 2) return [g];
        var result = new List<Cluster>();
        var cur = new List<TimeRange> { g.Subs[0] };
        for (var i = 0; i + 1 < g.Subs.Count; i++)
        {
            var width = g.Subs[i].End - cur[0].Start;
            // Closes the current chunk after sub i once it spans at least cs seconds from its
            // first start and a positive gap follows, so touching subs are never separated.
            // Example, cs 2: subs (0,1), (1.5,2.5) and (3,4) give (0,2.5) and (3,4).
            if (g.Subs[i + 1].Start - g.Subs[i].End > 0 && width >= cs)
            {
                result.Add(new Cluster(cur[0].Start, g.Subs[i].End, cur));
                cur = [];
            }
            cur.Add(g.Subs[i + 1]);
        }
        result.Add(new Cluster(cur[0].Start, cur[^1].End, cur));
        return result;
    }

    private static List<Cluster> SplitLong(Cluster g, double maxSeconds)
    {
        // A single sub-segment longer than maxSeconds is returned as is.
        if (g.End - g.Start <= maxSeconds || g.Subs.Count < 2) return [g];

        // Internal gap maximization: cut at the boundary with the longest
        // silence between adjacent sub-segments; ties go to the later boundary.
        var k = 0;
        var best = double.NegativeInfinity;
        for (var i = 0; i < g.Subs.Count - 1; i++)
        {
            var gap = g.Subs[i + 1].Start - g.Subs[i].End;
            // Starting from negative infinity always picks some boundary, even with overlapping
            // subs, and >= sends ties to the later boundary. Example, max 5: subs (0,3), (3.5,6)
            // and (6.2,9) are cut at the 0.5 s gap; the 5.5 s right side is then cut at 0.2 s.
            if (gap >= best)
            {
                best = gap;
                k = i;
            }
        }
        var left = g.Subs.GetRange(0, k + 1);
        var right = g.Subs.GetRange(k + 1, g.Subs.Count - k - 1);
        var l = SplitLong(new Cluster(left[0].Start, left[^1].End, left), maxSeconds);
        var r = SplitLong(new Cluster(right[0].Start, right[^1].End, right), maxSeconds);
        return [.. l, .. r];
    }
}

public sealed class SpeechDetector(ISpeechProbabilityModel model, VadSettings settings) : ISpeechDetector
{
    public IReadOnlyList<SpeechGroup> DetectGroups(string wavPath)
    {
        var wav = WavFile.Read(wavPath);
        // The probabilities and the divisor 16000 below assume this format, so any other format is
        // rejected.
        if (wav.SampleRate != 16000 || wav.Channels != 1)
            throw new InvalidDataException($"VAD expects 16 kHz mono, got {wav.SampleRate} Hz × {wav.Channels}");

        var mono = wav.ToMonoFloat();
        var segments = SpeechSegmenter.FromProbabilities(
            model.SpeechProbabilities(mono), mono.Length, settings.Threshold, out _,
            settings.SplitSpeechSeconds);
        return VadGrouping.GroupWithSpeech(segments, (double)mono.Length / 16000, settings);
    }

    public ILiveSpeechDetector Follow(LiveAudio audio) =>
        new LiveSpeechDetector(model.OpenStream(), settings, audio);
}

/// <summary>
/// VadGrouping over a live recording: the detector works frame by frame, so
/// groups are rebuilt over the whole recording so far on every
/// <see cref="SettledGroups"/> call.
/// Only groups whose segmentation is final are handed out: a group counts as
/// settled once its speech ended well before the detector's trailing speech,
/// or once a later utterance follows it by at least 450 ms
/// (<see cref="SettledByNextSeconds"/>).
/// The newest utterance always waits for more audio.
/// </summary>
public sealed class LiveSpeechDetector(
    ISpeechProbabilityStream stream, VadSettings settings, LiveAudio audio)
    : ILiveSpeechDetector
{
    /// <summary>
    /// One model call covers 512 samples, which is 32 ms at 16 kHz. _done counts samples already
    /// fed and stays a multiple of Window until Finish adds the tail.
    /// </summary>
    private const int Window = 512;
    public const double SettledByNextSeconds = 0.45;
    /// <summary>
    /// Serialises SettledGroups and Finish, which both change the stream, _probs, _window and
    /// _done.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<float> _probs = [];
    private readonly float[] _window = new float[Window];
    private long _done;
    private bool _finished;

    public IReadOnlyList<SpeechGroup> SettledGroups()
    {
        lock (_lock)
        {
            // After Finish nothing more is handed out; Finish's own result is final.
            if (_finished) return [];
            FeedFullWindows();
            if (_probs.Count == 0) return [];
            var now = (double)_done / 16000;
            var segments = SpeechSegmenter.FromProbabilities(
                _probs, _done, settings.Threshold, out var trailing,
                settings.SplitSpeechSeconds);
            // Speech must end before now, or before the trailing time when that is earlier, less
            // 0.05 s.
            var end = Math.Min(now, trailing ?? now) - 0.03 - 0.02;
            // Sentinel segment after `now`: the detector's open segment is
            // provisional and must never be reported.
            var segs = segments.Append(
                new TimeRange(now + settings.MinGapSeconds, now + settings.MinGapSeconds + 2 * settings.MinGroupSeconds)).ToArray();
            // The sentinel starts MinGapSeconds after now, so it forms its own cluster and absorbs
            // a short last real cluster; the group holding it comes last and fails both tests
            // below.
            var groups = VadGrouping.GroupWithSpeech(segs, now, settings);
            // A group settles if no later segment could join it, or if the next group starts at
            // least 0.45 s before now. Example: with now 10 s, a next group starting at 9.5 s is
            // at or before 9.55 s, so the group settles.
            return groups
                .Where((g, i) =>
                    g.Speech[^1].End + settings.MinGapSeconds <= end
                    || (i + 1 < groups.Count && groups[i + 1].Speech[0].Start <= now - SettledByNextSeconds))
                .ToList();
        }
    }

    /// <summary>Flush the detector with the remaining samples and return a final grouping of the whole recording.</summary>
    public IReadOnlyList<SpeechGroup> Finish()
    {
        lock (_lock)
        {
            _finished = true;
            FeedFullWindows();
            var total = audio.Count;
            // The tail window of n samples, fewer than 512, gets one more probability, and
            // segments then span all total samples.
            if (_done < total)
            {
                var n = audio.CopyFloat(_done, _window);
                _probs.Add(stream.Next(_window.AsSpan(0, n)));
            }
            var segments = SpeechSegmenter.FromProbabilities(_probs, total, settings.Threshold, out _, settings.SplitSpeechSeconds);
            return VadGrouping.GroupWithSpeech(segments, (double)total / 16000, settings);
        }
    }

    private void FeedFullWindows()
    {
        while (_done + Window <= audio.Count)
        {
            audio.CopyFloat(_done, _window);
            _probs.Add(stream.Next(_window));
            _done += Window;
        }
    }

    public void Dispose() => stream.Dispose();
}
