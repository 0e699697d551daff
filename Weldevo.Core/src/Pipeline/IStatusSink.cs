/*
 * Receives status, result and error notifications from dictation. Most members have default bodies
 * that fall back to plainer overloads, so an implementer needs only ShowStatus, ClearStatus and
 * ReportError.
 */
using Weldevo.Core.Text;

namespace Weldevo.Core.Pipeline;

public interface IStatusSink
{
    void ShowStatus(DictationStatus status);

    void ClearStatus();

    void ShowStatus(DictationStatus status, DictationMode mode) => ShowStatus(status);

    void ReportError(DictationError error);

    void Pasted(DictationMode mode) => ClearStatus();

    void Pasted(DictationMode mode, int characters) => Pasted(mode);

    void Heard(string text) { }

    void Cancelled() => ClearStatus();

    void Delivered(Delivery delivery) { }
}

/// <summary>
/// Carries the final text, an optional duration in seconds and the redo flag.
/// </summary>
public sealed record Delivery(string Text, double? Seconds, bool Redo);
