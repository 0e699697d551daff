using Weldevo.Core.Audio;
using Weldevo.Core.Llm;
using Weldevo.Core.Vad;

namespace Weldevo.Core.Pipeline;

/// <summary>
/// Recognition that happens while the key is still down. The asr server loads on its own task
/// from the moment the start key goes down, and a loop hands the groups found so far to the
/// recognizer while the talker is still talking.
/// </summary>
public sealed partial class LiveRecognition : IAsyncDisposable
{
    public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(250);

    private readonly Take _take;
    private readonly LiveAudio? _audio;
    private readonly ILiveSpeechDetector? _vad;
    private readonly ILlamaServerHost _servers;
    private readonly GroupRecognizer _recognizer;
    private readonly TimeProvider _time;
    private readonly ServerRequest _request;
    private readonly long _started;
    private readonly Task<ILlamaServer> _server;
    private readonly Task _loop;
    private readonly CancellationTokenSource _cts = new();
    private readonly TaskCompletionSource _stop = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Dictionary<TimeRange, Task<string>> _recognized = [];
    private ILlamaServer? _restarted;
    private int _disposed;

    public LiveRecognition(Take take, LiveAudio? audio, ILiveSpeechDetector? vad,
        ILlamaServerHost servers, GroupRecognizer recognizer, TimeProvider time, bool onCpu = false)
    {
        _request = new ServerRequest(ServerRole.Asr, 8192, onCpu);
        _take = take;
        _audio = audio;
        _vad = vad;
        _servers = servers;
        _recognizer = recognizer;
        _time = time;
        _started = time.GetTimestamp();
        _server = StartServerAsync();
        _loop = audio is null || vad is null ? Task.CompletedTask : Task.Run(LoopAsync);
    }

    public int RecognizedCount { get { lock (_recognized) return _recognized.Count(r => r.Value.IsCompletedSuccessfully); } }

    private async Task<ILlamaServer> StartServerAsync()
    {
        await Task.Yield();
        var server = await _servers.StartAsync(_request, _take.FilePath("asr-server.log"), _cts.Token).ConfigureAwait(false);
        _take.Log(FormattableString.Invariant($"asr loaded {_time.GetElapsedTime(_started).TotalSeconds:F1}s after the start key"));
        return server;
    }

    /// <summary>Stop the loop; the groups the live detector found come back, or null without one.</summary>
    public async Task<IReadOnlyList<SpeechGroup>?> FinishAsync()
    {
        _stop.TrySetResult();
        await _loop.ConfigureAwait(false);
        return _vad?.Finish();
    }

    public string? Recognized(TimeRange range)
    {
        lock (_recognized)
            return _recognized.TryGetValue(range, out var task) && task.IsCompletedSuccessfully ? task.Result : null;
    }

    /// <summary>
    /// The asr server this run started while the key was down. Started again when it is gone or
    /// failed to load: the talker just finished talking, and "try again in a moment" is no help.
    /// </summary>
    public async Task<ILlamaServer?> ServerAsync(CancellationToken ct)
    {
        if (_restarted is not null) return _restarted;

        ILlamaServer server;
        try
        {
            server = await _server.WaitAsync(ct).ConfigureAwait(false);
            if (server.IsRunning) return server;
            _take.Log("asr server is gone, starting it again");
        }
        catch (Exception e) when (e is LlamaServerException or OperationCanceledException && !ct.IsCancellationRequested)
        {
            _take.Log($"loading asr at the start key failed ({(e is LlamaServerException l ? l.Failure.Reason.ToString() : e.Message)}), trying again");
        }
        return _restarted = await _servers.StartAsync(_request, _take.FilePath("asr-server-2.log"), ct).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _stop.TrySetResult();
        _cts.Cancel();
        await _loop.ConfigureAwait(false);
        try { await (await _server.ConfigureAwait(false)).DisposeAsync().ConfigureAwait(false); }
        catch (Exception e) when (e is LlamaServerException or OperationCanceledException) { }
        if (_restarted is not null) await _restarted.DisposeAsync().ConfigureAwait(false);
        _vad?.Dispose();
        _cts.Dispose();
    }
}
