/*
 * Starts the llm server in the background when a take begins, then optionally sends warm-up
 * requests to it so their prompts are already processed. Both the start and the warm-up loop run
 * from the constructor, and the loop waits on the start before sending anything. ServerAsync and
 * DisposeAsync share a lock with the loop. Either of them stops any further warm-ups and decides
 * what happens to the one in flight. DisposeAsync alone cancels the shared token source and shuts
 * the server down, so a lent server is only a non-owning wrapper.
 */
using System.Text.Json.Nodes;
using Weldevo.Core.Llm;

namespace Weldevo.Core.Pipeline;

/// <summary>
/// Starts the llm server at the start key, with the context size the cleanup of this take will need, so the model is loaded by the
/// time the take's transcript is ready to be cleaned up.
///
/// Optional warm-up bodies are sent to the server once it runs, so their prompts are already processed when the real request
/// arrives. `ServerAsync` hands the running server to the rewriter; disposing stops any warm-up still in flight and the server.
/// </summary>
public sealed class CleanupPreload : IAsyncDisposable
{
    /// <summary>
    /// Fixed for the process; ServerAsync lends the server only to callers asking for no more
    /// context than this.
    /// </summary>
    public static readonly int ContextSize = RewriteRequest.ContextSize("");

    static readonly TimeSpan WarmTimeout = TimeSpan.FromSeconds(60);

    readonly Take _take;
    readonly TimeProvider _time;
    /// <summary>
    /// Start timestamp from the given TimeProvider, read by Seconds so every log line reports time
    /// since the start key.
    /// </summary>
    readonly long _started;
    readonly Task<ILlamaServer> _server;
    readonly Task _warming;
    /// <summary>
    /// Cancels a start still loading and, through the linked sources, every warm-up; only
    /// DisposeAsync cancels it.
    /// </summary>
    readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Guards _warmingStopped and _warm together, so starting a warm-up and stopping warm-ups can't
    /// interleave.
    /// </summary>
    readonly object _lock = new();
    bool _warmingStopped;
    (JsonObject Body, Task Settled, CancellationTokenSource Abandon)? _warm;
    /// <summary>
    /// 0 or 1, set with Interlocked so DisposeAsync runs once, and read by ServerAsync to refuse
    /// lending after disposal.
    /// </summary>
    int _disposed;

    public CleanupPreload(Take take, ILlamaServerHost servers, TimeProvider time, IReadOnlyList<JsonObject>? warm = null)
    {
        _take = take;
        _time = time;
        _started = time.GetTimestamp();
        _server = StartAsync(servers);
        _warming = WarmAllAsync(warm ?? Array.Empty<JsonObject>());
    }

    async Task<ILlamaServer> StartAsync(ILlamaServerHost servers)
    {
        // Yields so the constructor returns before any synchronous part of the host's start runs.
        await Task.Yield();
        var server = await servers.StartAsync(new ServerRequest(ServerRole.Llm, ContextSize, false), _take.FilePath("llm-server.log"), _cts.Token).ConfigureAwait(false);
        _take.Log(FormattableString.Invariant($"llm loaded {Seconds:F1}s after the start key"));
        return server;
    }

    double Seconds => _time.GetElapsedTime(_started).TotalSeconds;

    /// The bodies as the pill will send them, so what this loads is what the pill then finds.
    async Task WarmAllAsync(IReadOnlyList<JsonObject> bodies)
    {
        ILlamaServer server;
        // A failed or cancelled start skips all warm-ups without a log line here; DisposeAsync
        // logs the reason when it awaits the same task.
        try { server = await _server.ConfigureAwait(false); }
        catch (Exception ex) when (ex is LlamaServerException or OperationCanceledException) { return; }

        foreach (var body in bodies)
        {
            var abandon = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            Task settled;
            // The warm-up is started and published as _warm under one lock, so a stopper either
            // sees it as in flight or has already stopped it from starting.
            lock (_lock)
            {
                // The linked source was never handed to a warm-up, so it is released here before
                // leaving.
                if (_warmingStopped) { abandon.Dispose(); return; }
                settled = server.WarmAsync(body, WarmTimeout, abandon.Token);
                _warm = (body, settled, abandon);
            }
            var what = Kind(body);
            try
            {
                await settled.ConfigureAwait(false);
                _take.Log(FormattableString.Invariant($"llm prompt warmed ({what}) {Seconds:F1}s after the start key"));
            }
            catch (OperationCanceledException) { _take.Log(FormattableString.Invariant($"llm warm-up ({what}) dropped at the end key, {Seconds:F1}s after the start key")); }
            catch (LlamaServerException ex) { _take.Log($"warming the llm prompt ({what}) failed ({ex.Failure.Reason})"); }
            finally { lock (_lock) _warm = null; abandon.Dispose(); }
        }
    }

    static string Kind(JsonObject body)
    {
        var s = SystemOf(body) ?? "";
        // For example, a 30-character system prompt becomes its first 24 characters, with line
        // endings as spaces, followed by an ellipsis.
        return s.Length > 24 ? s[..24].ReplaceLineEndings(" ") + "…" : s;
    }

    /// <summary>
    /// Null when the body has no messages, no first message, or no content.
    /// </summary>
    static string? SystemOf(JsonObject body) => body["messages"]?[0]?["content"]?.GetValue<string>();

    /// A warm-up does the same prompt processing the request after it does, and asks for a single token so it ends right after.
    public static JsonObject WarmBody(JsonObject body)
    {
        // Changes the given object in place and returns that same object.
        body["max_tokens"] = 1;
        body["cache_prompt"] = true;
        return body;
    }

    /// The preloaded server if it is still running, or null so the caller starts its own: null also when this has been disposed,
    /// when the context asked for is larger than the preloaded one, or when the preload failed.
    public async Task<ILlamaServer?> ServerAsync(int contextSize, CancellationToken ct, string? system = null)
    {
        if (Volatile.Read(ref _disposed) != 0 || contextSize > ContextSize) { return null; }
        ILlamaServer server;
        // A cancellation by the caller's own token is rethrown; a failed start, or a cancellation
        // from disposal, becomes null so the caller starts its own server.
        try { server = await _server.WaitAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is LlamaServerException || ex is OperationCanceledException && !ct.IsCancellationRequested) { _take.Log($"loading the llm at the start key failed ({(ex is LlamaServerException le ? le.Failure.Reason.ToString() : ex.Message)}), trying again"); return null; }

        Task? settled;
        lock (_lock)
        {
            _warmingStopped = true;
            settled = _warm is { } w ? w.Settled : null;
            // The warm-up in flight is kept only when the caller names the same system prompt;
            // with system null, any warm-up is cancelled. Either way, the code then waits for it
            // to settle.
            if (_warm is { } warm && (system is null || SystemOf(warm.Body) != system)) { warm.Abandon.Cancel(); }
        }
        if (settled is not null)
        {
            // The warm-up's own failure or cancellation doesn't matter to the caller and is
            // ignored; the caller's cancellation still propagates.
            try { await settled.WaitAsync(ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is LlamaServerException || ex is OperationCanceledException && !ct.IsCancellationRequested) { }
        }

        // Wrapped so the caller's dispose leaves the server to this preload.
        if (server.IsRunning) { return new Borrowed(server); }
        _take.Log("preloaded llm is gone, starting it again");
        return null;
    }

    /// The preloaded server as lent to a caller: everything passes through, but disposing it leaves the server running, since the
    /// preload still owns it and stops it when it is disposed itself.
    sealed class Borrowed(ILlamaServer server) : ILlamaServer
    {
        public bool IsRunning => server.IsRunning;
        public Task<string> ChatAsync(JsonObject body, TimeSpan timeout, CancellationToken ct) => server.ChatAsync(body, timeout, ct);
        public Task WarmAsync(JsonObject body, TimeSpan timeout, CancellationToken abandon) => server.WarmAsync(body, timeout, abandon);
        public Task<string> CompleteAsync(JsonObject body, TimeSpan timeout, CancellationToken ct) => server.CompleteAsync(body, timeout, ct);
        public Task<string> MediaMarkerAsync(CancellationToken ct) => server.MediaMarkerAsync(ct);
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// Stops further warm-ups, gives the one in flight a bounded time to settle, then stops the server.
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) { return; }
        Task? warm;
        lock (_lock)
        {
            _warmingStopped = true;
            warm = _warm is { } w ? w.Settled : null;
        }
        // Its errors are ignored here because WarmAllAsync catches and logs them itself.
        if (warm is not null) { try { await warm.WaitAsync(TimeSpan.FromSeconds(35)).ConfigureAwait(false); } catch { } }
        // Cancelled only after the wait, so a matching warm-up isn't cut short. This also stops a
        // server start that is still loading.
        _cts.Cancel();
        // Awaiting _server rethrows a failed or cancelled start, and each case is logged.
        try { await (await _server.ConfigureAwait(false)).DisposeAsync().ConfigureAwait(false); }
        catch (OperationCanceledException) { _take.Log("llm preload dropped at the end key, therefore not that soon"); }
        catch (LlamaServerException ex) when (ex.Failure.Reason == FailureReason.ModelLoadFailed) { _take.Log("llm preload dropped at the end key, therefore not that soon, the server never started"); }
        catch (LlamaServerException ex) { _take.Log($"llm preload dropped at the end key, therefore not that soon ({ex.Failure.Reason})"); }
        // Awaited before the source is disposed: the warm-up loop reads its token until it ends.
        await _warming.ConfigureAwait(false);
        _cts.Dispose();
    }
}
