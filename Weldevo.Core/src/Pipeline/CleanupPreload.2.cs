using System.Text.Json.Nodes;
using Weldevo.Core.Llm;


namespace Weldevo.Core.Pipeline;


/// <summary>
/// The cleanup model's load, started at the start key instead of at the first rewrite, so
/// that a rewrite does not have to wait for the whole load.
/// </summary>
public sealed class CleanupPreload : IAsyncDisposable
{
    /// <summary>
    /// The context window the preloaded server starts with, derived from
    /// <see cref="RewriteRequest.ContextSize"/>.
    /// </summary>
    public static readonly int ContextSize = RewriteRequest.ContextSize("");
    private readonly Take _take;
    private readonly TimeProvider _time;
    private readonly long _started;
    private readonly Task<ILlamaServer> _server;
    private readonly CancellationTokenSource _cts = new();
    private int _disposed;

    public CleanupPreload(Take take, ILlamaServerHost servers, TimeProvider time)
    {
        _take = take;
        _time = time;
        _started = time.GetTimestamp();
        _server = StartAsync(servers);
    }

    private async Task<ILlamaServer> StartAsync(ILlamaServerHost servers)
    {
        await Task.Yield();
        ILlamaServer server = await servers.StartAsync(
            new(ServerRole.Llm, ContextSize, false), _take.FilePath("llm-server.log"), _cts.Token).ConfigureAwait(false);
        _take.Log(FormattableString.Invariant($"llm loaded {_time.GetElapsedTime(_started).TotalSeconds:F1}s after the start key"));
        return server;
    }

    /// <summary>
    /// Waits on the preloaded server and lends it out when it is still running; null when it
    /// was disposed, needs a larger context, failed to load or has exited.
    /// </summary>
    public async Task<ILlamaServer?> ServerAsync(int contextSize, CancellationToken ct)
    {
        if (Volatile.Read(ref _disposed) != 0 || contextSize > ContextSize)
        {
            return null;
        }
        try
        {
            ILlamaServer server = await _server.WaitAsync(ct).ConfigureAwait(false);
            if (server.IsRunning)
            {
                return new Borrowed(server);
            }
            // The load finished but the server has since exited.
            _take.Log("preloaded llm is gone, starting it again");
        }
        catch (Exception ex) when (ex is LlamaServerException || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // A load failure is recorded and answered with starting the model afresh.
            _take.Log("loading the llm at the start key failed ("
                + ((ex as LlamaServerException)?.Failure.Reason.ToString() ?? ex.Message) + "), trying again");
        }
        return null;
    }

    /// <summary>
    /// Lends the preloaded server to one rewrite without handing over its lifetime: disposing
    /// the borrowed server does nothing.
    /// </summary>
    private sealed class Borrowed(ILlamaServer server) : ILlamaServer
    {
        public bool IsRunning => server.IsRunning;
        public Task<string> ChatAsync(JsonObject body, TimeSpan timeout, CancellationToken ct)
            => server.ChatAsync(body, timeout, ct);
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        _cts.Cancel();
        try
        {
            await (await _server.ConfigureAwait(false)).DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is LlamaServerException or OperationCanceledException)
        {
            // A load that failed or was cancelled left nothing to dispose.
        }
        _cts.Dispose();
    }
}
