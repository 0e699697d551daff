/*
 * Wraps a running llama-server behind JSON request bodies that the caller assembles. Chat and raw
 * completion return the answer text, a warm-up request returns without reading the answer, and the
 * media marker query asks the server itself what it accepts.
 */
using System.Text.Json.Nodes;

namespace Weldevo.Core.Pipeline;

/// <summary>
/// The pipeline's view of a llama-server process. Everything the pipeline decides about the server
/// goes through this, which is what lets the orchestration be tested without the binary.
/// </summary>
public interface ILlamaServer : IAsyncDisposable
{
    /// <summary>
    /// Each request method takes its own timeout as well as a cancellation token.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>POST /v1/chat/completions (OpenAI-compatible). <paramref name="body"/> is its fields, built by the caller.</summary>
    Task<string> ChatAsync(JsonObject body, TimeSpan timeout, CancellationToken ct);

    /// <summary>
    /// Fire the request and return without reading the answer.
    /// </summary>
    Task WarmAsync(JsonObject body, TimeSpan timeout, CancellationToken abandon);

    /// <summary>
    /// Raw completion, as opposed to <see cref="ChatAsync"/>.
    /// </summary>
    Task<string> CompleteAsync(JsonObject body, TimeSpan timeout, CancellationToken ct);

    /// <summary>
    /// Which media marker this server accepts. Asked of the server that is running rather than of a
    /// model file. An empty result means the server has nothing to say about itself.
    /// </summary>
    Task<string> MediaMarkerAsync(CancellationToken ct);
}
