/*
 * The causes run from loading the server and sending the request through to checks that reject an
 * answer as empty, unlike speech, unrelated, translated or in another register.
 */
namespace Weldevo.Core.Pipeline;

/// <summary>
/// Why a cleanup call did not produce text.
/// </summary>
/// <remarks>Kept apart from ErrorKind, which describes what the user sees rather than what happened.</remarks>
public enum FailureReason
{
    OutOfMemory,
    ModelLoadFailed,
    ModelLoadTimeout,
    RequestFailed,
    HttpError,
    EmptyResult,
    NotLikeSpeech,
    Unrelated,
    Translated,
    ChangedRegister
}
