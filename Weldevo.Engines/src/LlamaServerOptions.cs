using System;
using System.Threading.Tasks;

namespace Weldevo.Engines;

/// <summary>Configuration for <see cref="LlamaServerEngine"/>: the server executable, the model files, and the
/// load timeout.</summary>
public sealed record LlamaServerOptions(
    string ServerExe,
    string AsrModel,
    string AsrMmproj,
    string LlmModel,
    TimeSpan LoadTimeout,
    Task<LlamaTarget>? Target = null,
    FirstRunState? FirstRun = null,
    Func<string>? CurrentLlmModel = null);
