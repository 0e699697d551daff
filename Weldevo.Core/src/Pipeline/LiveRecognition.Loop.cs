/*
 * The loop of live recognition. Every Interval it asks the live VAD for the groups that have
 * settled, and hands each new one to the recognizer, one after another in time order on the
 * server loaded at the start key. Each finished group updates the live preview with everything
 * recognized so far. The loop ends when FinishAsync or DisposeAsync completes _stop, and waits for
 * the groups still in flight so FinishAsync's caller can reuse them; a failure is logged, never
 * thrown, so the controller can still recognize the whole take afterwards.
 */
using Weldevo.Core.Text;
using Weldevo.Core.Vad;

namespace Weldevo.Core.Pipeline;

public sealed partial class LiveRecognition
{
    /// <summary>The last group handed to the recognizer; the next one waits for it.</summary>
    private Task _last = Task.CompletedTask;

    private async Task LoopAsync()
    {
        try
        {
            while (!_stop.Task.IsCompleted)
            {
                foreach (var group in _vad!.SettledGroups())
                {
                    lock (_recognized)
                    {
                        if (_recognized.ContainsKey(group.Range)) continue;
                        var task = RecognizeAsync(group, _last);
                        _recognized[group.Range] = task;
                        _last = task;
                    }
                }
                await Task.WhenAny(_stop.Task, Task.Delay(Interval, _time)).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            _take.Log("live recognition stopped: " + e.Message);
        }
        // WhenAny never throws, so a failed group does not end the wait.
        await Task.WhenAny(_last).ConfigureAwait(false);
    }

    private async Task<string> RecognizeAsync(SpeechGroup group, Task before)
    {
        // Leaves the loop's lock at once, then waits for the group before, however it ended.
        await Task.Yield();
        await Task.WhenAny(before).ConfigureAwait(false);
        try
        {
            var server = _restarted ?? await _server.WaitAsync(_cts.Token).ConfigureAwait(false);
            var text = await _recognizer.RecognizeAsync(server, _audio!, group, _cts.Token, "（说话时）").ConfigureAwait(false);
            if (_heard != null) _heard(SoFar(group.Range, text));
            return text;
        }
        catch (Exception e) when (!_cts.IsCancellationRequested)
        {
            _take.Log(FormattableString.Invariant($"live asr {group.Start:F2}-{group.End:F2}s failed: {e.Message}"));
            throw;
        }
    }

    /// <summary>Every group recognized so far with the one just finished, joined in time order.</summary>
    private string SoFar(TimeRange range, string text)
    {
        lock (_recognized)
            return AsrText.JoinParts(_recognized
                .Where(r => r.Value.IsCompletedSuccessfully)
                .Select(r => (r.Key, r.Value.Result))
                .Append((range, text))
                .OrderBy(r => r.Item1.Start)
                .Select(r => r.Item2));
    }
}
