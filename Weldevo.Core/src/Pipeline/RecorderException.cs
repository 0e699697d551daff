/*
 * Exception carrying a RecorderFailure kind alongside its detail message.
 */
namespace Weldevo.Core.Pipeline;

public sealed class RecorderException(RecorderFailure failure, string detail) : Exception(detail)
{
    public RecorderFailure Failure { get; } = failure;
}
