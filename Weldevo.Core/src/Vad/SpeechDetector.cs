using Weldevo.Core.Audio;
using Weldevo.Core.Config;
using Weldevo.Core.Pipeline;

namespace Weldevo.Core.Vad;

/// <summary>The production detector: VAD over a 16 kHz mono file.</summary>
public sealed class SpeechDetector(ISpeechProbabilityModel model, VadSettings settings) : ISpeechDetector
{
    public IReadOnlyList<SpeechGroup> DetectGroups(string wavPath)
    {
        var w = WavFile.Read(wavPath);
        if (w.SampleRate != 16000 || w.Channels != 1)
            throw new InvalidDataException($"VAD expects 16 kHz mono, got {w.SampleRate} Hz × {w.Channels}");
        var audio = w.ToMonoFloat();
        var probs = model.SpeechProbabilities(audio);
        var speech = SpeechSegmenter.FromProbabilities(
            probs, audio.LongLength, settings.Threshold);
        return VadGrouping.GroupWithSpeech(speech, audio.Length / 16000d, settings);
    }

    public ILiveSpeechDetector Follow(LiveAudio audio) =>
        new LiveSpeechDetector(model.OpenStream(), settings, audio);
}

/// <summary>
/// The streaming detector: feeds the same 512-sample windows
/// <see cref="SpeechDetector"/> uses, but as the audio grows, and groups
/// the probabilities so far on each call. Only groups that later audio
/// can no longer change are reported; <see cref="Finish"/> groups
/// everything, including the short tail.
/// </summary>
public sealed class LiveSpeechDetector(
    ISpeechProbabilityStream stream, VadSettings settings, LiveAudio audio) : ILiveSpeechDetector, IDisposable
{
    private const int Window = 512;
    private readonly object _lock = new();
    private readonly List<float> _probs = [];
    private readonly float[] _window = new float[Window];
    private long _done;
    private bool _finished;

    public IReadOnlyList<SpeechGroup> SettledGroups()
    {
        lock (_lock)
        {
            if (_finished) return [];
            FeedFullWindows();
            if (_probs.Count == 0) return [];

            double audioEnd = _done / 16000d;
            var segments = SpeechSegmenter.FromProbabilities(
                _probs, _done, settings.Threshold, out var settledTo);

            // A placeholder segment past the audio end stands in for speech
            // still to come, so the last real group is neither padded as the
            // tail nor absorbed as a runt. A group is reported only once its
            // last speech ends a full merge gap before the settled point.
            double next = Math.Min(audioEnd, settledTo ?? audioEnd) - 0.03 - 0.02;
            var open = new TimeRange(audioEnd + settings.MinGapSeconds,
                audioEnd + settings.MinGapSeconds + 2 * settings.MinGroupSeconds);
            return VadGrouping.GroupWithSpeech([.. segments, open], audioEnd, settings)
                .Where(g => g.Speech[^1].End + settings.MinGapSeconds <= next)
                .ToList();
        }
    }

    public IReadOnlyList<SpeechGroup> Finish()
    {
        lock (_lock)
        {
            _finished = true;
            FeedFullWindows();
            long total = audio.Count;
            if (_done < total)
            {
                int n = audio.CopyFloat(_done, _window);
                _probs.Add(stream.Next(_window.AsSpan(0, n)));
            }
            var segments = SpeechSegmenter.FromProbabilities(_probs, total, settings.Threshold);
            return VadGrouping.GroupWithSpeech(segments, total / 16000d, settings);
        }
    }

    private void FeedFullWindows()   // caller holds the lock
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
