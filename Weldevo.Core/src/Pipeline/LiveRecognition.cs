/*
 * Recognizes speech while recording is still going on. The constructor starts loading the ASR
 * server at once and, when both audio and a VAD are given, starts a background loop. Results are
 * kept per time range as tasks in _recognized, and callers read them through Recognized once they
 * have finished. FinishAsync stops the loop and takes the VAD's final grouping, ServerAsync hands
 * out a running server and starts a replacement if the first load failed or the server stopped,
 * and DisposeAsync tears all of this down once.
 */
using Weldevo.Core.Audio;
using Weldevo.Core.Llm;
using Weldevo.Core.Vad;

namespace Weldevo.Core.Pipeline;

/// <summary>录音进行中就把语音从 VAD 拿出来、在同一个 ASR 服务器上边录边认。</summary>
public sealed partial class LiveRecognition : IAsyncDisposable
{
    public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(250);

    private readonly Take _take;
    private readonly LiveAudio? _audio;
    private readonly ILiveSpeechDetector? _vad;
    private readonly ILlamaServerHost _servers;
    private readonly GroupRecognizer _recognizer;
    private readonly TimeProvider _time;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Continuations run asynchronously, so completing this from FinishAsync or DisposeAsync does
    /// not run the loop's continuation on the caller's thread.
    /// </summary>
    private readonly TaskCompletionSource _stop =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Dictionary<TimeRange, Task<string>> _recognized = [];
    private readonly long _started;
    private readonly Task<ILlamaServer> _server;
    private readonly Task _loop;
    private ILlamaServer? _restarted;
    private int _disposed;
    private ServerRequest _request;
    private readonly Action<string>? _heard;
    private readonly bool _cpuIfNoRoom;

    public LiveRecognition(Take take, LiveAudio? audio, ILiveSpeechDetector? vad,
        ILlamaServerHost servers, GroupRecognizer recognizer, TimeProvider time,
        bool onCpu = false, Action<string>? heard = null, bool cpuIfNoRoom = false)
    {
        _heard = heard;
        _cpuIfNoRoom = cpuIfNoRoom;
        _request = new(ServerRole.Asr, AsrRequest.ContextSize, onCpu);
        _take = take;
        _audio = audio;
        _vad = vad;
        _servers = servers;
        _recognizer = recognizer;
        _time = time;
        _started = time.GetTimestamp();
        _server = StartServerAsync();
        _loop = audio == null || vad == null ? Task.CompletedTask : Task.Run(LoopAsync);
    }

    /// <summary>
    /// Counts only tasks that finished without error; pending, faulted or cancelled ones are left
    /// out.
    /// </summary>
    public int RecognizedCount { get { lock (_recognized) return _recognized.Count(r => r.Value.IsCompletedSuccessfully); } }

    /// <summary>开按之后立刻开始载入 ASR 服务器。</summary>
    private async Task<ILlamaServer> StartServerAsync()
    {
        // Yields so the constructor returns before StartAsync begins work on the caller's thread.
        await Task.Yield();
        ILlamaServer server;
        try { server = await _servers.StartAsync(_request, _take.FilePath("asr-server.log"), _cts.Token).ConfigureAwait(false); }
        catch (LlamaServerException e) when (_cpuIfNoRoom && e.Failure.Reason == FailureReason.OutOfMemory)
        {
            // 放不下就改在 CPU 上跑。
            _request = _request with { OnCpu = true };
            _take.Log("asr did not fit next to the cleanup model, on the CPU instead");
            server = await _servers.StartAsync(_request, _take.FilePath("asr-server-cpu.log"), _cts.Token).ConfigureAwait(false);
        }
        _take.Log(FormattableString.Invariant($"asr loaded {_time.GetElapsedTime(_started).TotalSeconds:F1}s after the start key"));
        return server;
    }

    /// <summary>键被抬起之后整段录音的最终划分。</summary>
    public async Task<IReadOnlyList<SpeechGroup>?> FinishAsync()
    {
        _stop.TrySetResult();
        await _loop.ConfigureAwait(false);
        // Null when no VAD was given.
        return _vad?.Finish();
    }

    public string? Recognized(TimeRange range)
    {
        lock (_recognized)
            return _recognized.TryGetValue(range, out var task) && task.IsCompletedSuccessfully ? task.Result : null;
    }

    /// <summary>已经载入完成、可以直接发请求的那个服务器。<see cref="StartServerAsync"/> 载完之前就要用时候它等着。</summary>
    public async Task<ILlamaServer> ServerAsync(CancellationToken ct)
    {
        if (_restarted != null) return _restarted;
        try
        {
            var server = await _server.WaitAsync(ct).ConfigureAwait(false);
            if (server.IsRunning) return server;
            _take.Log("asr server is gone, starting it again");
        }
        catch (Exception e) when (e is LlamaServerException or OperationCanceledException && !ct.IsCancellationRequested)
        {
            _take.Log("loading asr at the start key failed (" + (e is LlamaServerException l ? l.Failure.Reason.ToString() : e.Message) + "), trying again");
        }
        // The replacement is cached, so later calls return it without waiting on the first load
        // again.
        _restarted = await _servers.StartAsync(_request, _take.FilePath("asr-server-2.log"), ct).ConfigureAwait(false);
        return _restarted;
    }

    public async ValueTask DisposeAsync()
    {
        // The exchange makes a second call return at once, so nothing is disposed twice.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _stop.TrySetResult();
        // Cancelling aborts a server load still in progress, and the resulting failure is
        // swallowed below.
        _cts.Cancel();
        await _loop.ConfigureAwait(false);
        try { await (await _server.ConfigureAwait(false)).DisposeAsync().ConfigureAwait(false); }
        catch (Exception e) when (e is LlamaServerException or OperationCanceledException) { }
        if (_restarted != null) await _restarted.DisposeAsync().ConfigureAwait(false);
        _vad?.Dispose();
        _cts.Dispose();
    }
}
