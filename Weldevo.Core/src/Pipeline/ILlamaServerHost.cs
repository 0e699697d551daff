/*
 * Starts a model server for a request, logging to the given path. The first-run check defaults to
 * false.
 */
using Weldevo.Core.Llm;

namespace Weldevo.Core.Pipeline;

public interface ILlamaServerHost
{
    Task<ILlamaServer> StartAsync(ServerRequest request, string logPath, CancellationToken ct);

    /// <summary>现在启动是否会触发首次运行。</summary>
    Task<bool> NeedsFirstRunAsync(ServerRole role) => Task.FromResult(false);
}
