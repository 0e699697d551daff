/*
 * Declares the seams the dictation pipeline talks through: a sink for demo results per mode,
 * clipboard capture and restore, sending the paste keystroke, prewarming, starting a recording to
 * a WAV path, live speech grouping, and a chat call to a language-model server. Capture returns a
 * snapshot that Restore takes back, so a caller can return the earlier clipboard after pasting.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Weldevo.Core.Vad;

namespace Weldevo.Core.Pipeline
{
    public interface IDemoSink
    {
        void TakeEnded(DictationMode endKey);
        void ColumnReady(DictationMode column, string text, double seconds, DictationError notice);
        void Error(DictationError error);
        void Done();
    }

    public interface IClipboard
    {
        ClipboardSnapshot Capture();
        bool SetText(string text);
        void Restore(ClipboardSnapshot snapshot);
    }

    public interface IPasteKeys
    {
        Task WaitForModifiersReleasedAsync(CancellationToken ct);
        PasteKeyResult SendPaste();
    }

    public interface IPrewarmer
    {
        void Prewarm();
    }

    public interface IRecorder
    {
        Task<IRecordingSession> StartAsync(string wavPath, TimeSpan dataTimeout, CancellationToken ct);
    }

    public interface ILiveSpeechDetector : IDisposable
    {
        IReadOnlyList<SpeechGroup> SettledGroups();
        IReadOnlyList<SpeechGroup> Finish();
    }

    public interface ILlamaServer : IAsyncDisposable
    {
        bool IsRunning { get; }
        Task<string> ChatAsync(JsonObject body, TimeSpan timeout, CancellationToken ct);
    }
}
