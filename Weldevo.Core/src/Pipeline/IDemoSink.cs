/*
 * Callbacks for a demo run: end key, each finished column with timing and an optional notice,
 * errors and completion. Cancelled and Heard default to doing nothing.
 */
namespace Weldevo.Core.Pipeline;

/// <summary>演示的完成通知。</summary>
public interface IDemoSink
{
    void TakeEnded(DictationMode endKey);

    void ColumnReady(DictationMode column, string? text, double seconds, DictationError? notice);

    void Error(DictationError error);

    void Done();

    void Cancelled() { }

    void Heard(string text) { }
}
