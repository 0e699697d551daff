using System.Text.Json.Nodes;
using Weldevo.Core.Llm;
using Weldevo.Core.Text;

namespace Weldevo.Core.Pipeline;

/// A failure, said once: the reason, the server's own detail text, and the HTTP status when
/// there is one.
public sealed record Failure(FailureReason Reason, string Detail = "", int? HttpStatus = null)
{
    /// What the user reads, naming the thing that did not happen.
    public string ZhMessage(string what) => Reason switch
    {
        FailureReason.OutOfMemory => "显存不够",
        FailureReason.ModelLoadFailed => what + "模型没能加载",
        FailureReason.ModelLoadTimeout => what + "模型加载超时",
        FailureReason.RequestFailed => what + "没有完成",
        FailureReason.HttpError => $"{what}出错（HTTP {HttpStatus}）",
        FailureReason.EmptyResult => "整理结果是空的",
        FailureReason.NotLikeSpeech => "整理结果不像原话",
        _ => Reason.ToString(),
    };
}

/// Why a dictation could not be finished, with the request's own failure when there is one.
public sealed record DictationError(
    ErrorKind Kind,
    Failure? Failure = null,
    VerbatimRejection? Rejection = null,
    string? Detail = null);

/// A model server that could not be started or kept alive. Carries the `Failure` rather than a
/// `DictationError`, so the catching side decides which kind of error it becomes.
public sealed class LlamaServerException(Failure failure)
    : Exception($"{failure.Reason}: {failure.Detail}".TrimEnd(':', ' '))
{
    public Failure Failure { get; } = failure;
}
