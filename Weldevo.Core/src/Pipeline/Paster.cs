/*
 * Delivers text to the focused window by borrowing the clipboard. It snapshots the current
 * contents, writes the text, waits until modifier keys are up, sends the paste keystroke, waits
 * restoreDelay, then restores the snapshot. Any failure clears the status, reports exactly one
 * error and returns false.
 */
using Weldevo.Core.Audio;

namespace Weldevo.Core.Pipeline;

/// <summary>
/// 把结果送到焦点窗口：捕获原剪贴板 → 写进去 → 等修饰键松开 → 发粘贴 → 等目标应用
/// 读走它 → 把原剪贴板放回去。
/// </summary>
public sealed class Paster(
    IClipboard clipboard,
    IPasteKeys keys,
    IStatusSink status,
    TimeSpan restoreDelay,
    TimeProvider time)
{
    public async Task<bool> PasteAsync(string text, CancellationToken ct = default)
    {
        // 结尾的换行会在不少程序里多打一行空行。
        text = text.TrimEnd('\n');
        // The snapshot must be taken before SetText, or the user's own contents would already be
        // overwritten.
        var saved = clipboard.Capture();

        if (!clipboard.SetText(text))
        {
            Fail(ErrorKind.ClipboardFailed);
            return false;
        }

        await keys.WaitForModifiersReleasedAsync(ct).ConfigureAwait(false);
        switch (keys.SendPaste())
        {
            case PasteKeyResult.Sent: break;
            case var r:
                // Any result other than Sent counts as failure, and only TargetElevated gets its
                // own error kind.
                Fail(r == PasteKeyResult.TargetElevated ? ErrorKind.PasteBlockedElevated : ErrorKind.PasteFailed);
                return false;
        }

        // 放回去必须等目标应用真的读走了放进去的文本。
        await Task.Delay(restoreDelay, time, ct).ConfigureAwait(false);
        // Restore runs only on the success path, after the delay.
        clipboard.Restore(saved);
        return true;
    }

    /// <summary>复制（明确要求留在剪贴板里）。</summary>
    public Task<bool> CopyAsync(string text)
    {
        if (!clipboard.SetText(text.TrimEnd('\n')))
        {
            Fail(ErrorKind.ClipboardFailed);
            return Task.FromResult(false);
        }
        return Task.FromResult(true);
    }

    void Fail(ErrorKind kind)
    {
        status.ClearStatus();
        status.ReportError(new DictationError(kind));
    }
}
