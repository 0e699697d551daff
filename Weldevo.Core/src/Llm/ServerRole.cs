/*
 * Tags each log line with the llama-server process it concerns.
 */
namespace Weldevo.Core.Llm;

/// <summary>
/// Which server a log line is about. Both are llama-server processes and each can crash
/// independently of the other, so the line has to say which.
/// </summary>
public enum ServerRole
{
    Asr,
    Llm
}
