/*
 * Lets the pipeline save the clipboard, put text on it, and put the saved contents back.
 */
namespace Weldevo.Core.Pipeline;

/// <summary>
/// The two operations Dictate does with the OS clipboard, split out so the ordering around them
/// can be tested. The only production implementation is the host's.
/// </summary>
public interface IClipboard
{
    ClipboardSnapshot Capture();
    bool SetText(string text);
    void Restore(ClipboardSnapshot snapshot);
}
