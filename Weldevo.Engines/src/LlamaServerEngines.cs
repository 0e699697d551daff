/*
 * Holds the settings for a single llama-server process that hosts either the speech-recognition
 * model or the language model, and provides a stopper that never asks that process to stop
 * gracefully. The three trailing hooks default to null, so a caller can build the record with only
 * the executable path, the model paths and the load timeout.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Weldevo.Core.Audio;
using Onnx = Microsoft.ML.OnnxRuntime;

namespace Weldevo.Engines;

/// <summary>
/// Options for the <c>llama-server</c> process shared between the on-device ASR model and
/// the LLM. Only one model is loaded at a time.
/// </summary>
public sealed record LlamaServerOptions(
    string ServerExe,
    string AsrModel,
    string AsrMmproj,
    string LlmModel,
    TimeSpan LoadTimeout,
    // Resolves the runtime target for the llama process. Null when no real server is spawned.
    Func<Task<LlamaTarget>>? Target = null,
    // Single-use first-setup state for the first LLM model fetch. Null outside first setup.
    FirstRunState? FirstRun = null,
    // Reports the currently active LLM model. Null when not wired.
    Func<string>? CurrentLlmModel = null);

/// <summary>
/// A <see cref="IProcessStopper"/> that never requests a graceful stop, so every stop is an
/// unconditional <c>Process.Kill()</c>.
/// </summary>
public sealed class KillOnlyStopper : IProcessStopper
{
    /// <summary>
    /// The process argument is never read and nothing is sent to it, so the constant false is the
    /// stopper's whole behaviour.
    /// </summary>
    public bool RequestStop(Process process) => false;
}
