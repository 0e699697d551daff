/*
 * Recognizes one speech group, and recognizes it again piece by piece when the transcript looks
 * too thin for the speech it covers. RecognizeAsync sends the whole group through AsrAsync, then
 * asks MissedSpeech whether the text looks truncated and how to split the group. Each piece is
 * padded with silence, recognized and joined, and the joined text is kept only if MissedSpeech
 * judges it better. AsrAsync either sends a chat request that also detects the language or sends a
 * completion that forces the configured language.
 */
using Weldevo.Core.Audio;
using Weldevo.Core.Llm;
using Weldevo.Core.Text;
using Weldevo.Core.Vad;

namespace Weldevo.Core.Pipeline;

/// <summary>把一整段录音切开识别再拼回去。</summary>
/// <remarks>
/// 整段送去识别时，模型会漏掉开头或中间的一大段。切成带上下文的几块分别识别，
/// 漏的那一块就出来了。多段功能上有用，只是会慢一些。
/// </remarks>
public sealed class GroupRecognizer(string? context, Action<string> log, TimeProvider time,
    string? language = null, Func<bool>? sendContext = null, Action<string?>? heard = null)
{
    public async Task<string> RecognizeAsync(ILlamaServer server, IPcmSource audio,
        SpeechGroup group, CancellationToken ct, string note = "")
    {
        var started = time.GetTimestamp();
        // The vocabulary context is sent only when one exists and sendContext, if given, returns
        // true; the note records when it was held back.
        var ctx = context != null && (sendContext?.Invoke() ?? true) ? context : null;
        if (context != null && ctx == null) note += "（不送词表）";

        var (text, lang) = await AsrAsync(server, audio.Pcm(group.Start, group.End), group.Duration, ctx, ct).ConfigureAwait(false);
        heard?.Invoke(lang);
        log(FormattableString.Invariant($"asr {group.Start,7:F2}-{group.End,7:F2}s {time.GetElapsedTime(started).TotalSeconds,5:F2}s{note}  {text}"));

        if (!MissedSpeech.LooksTruncated(text, group)) return text;
        var pieces = MissedSpeech.Pieces(group);
        // A single piece would just repeat the whole-group request, so the first transcript is
        // kept.
        if (pieces.Count < 2) return text;

        var retried = time.GetTimestamp();
        // Zero-filled bytes are silence, and the 0.7 added to each piece's duration below counts
        // both gaps.
        var gap = new byte[11200]; // 0.35 秒的静音，前后两段共 0.7 秒。
        var parts = new List<string>();
        foreach (var p in pieces)
        {
            var chunk = audio.Pcm(p.Start, p.End);
            var joined = new byte[gap.Length + chunk.Length + gap.Length];
            gap.CopyTo(joined, 0); chunk.CopyTo(joined, gap.Length); gap.CopyTo(joined, gap.Length + chunk.Length);
            var (part, _) = await AsrAsync(server, joined, p.Duration + 0.7, ctx, ct).ConfigureAwait(false);
            parts.Add(part);
        }
        var retry = AsrText.JoinParts(parts);

        var better = MissedSpeech.RetryIsBetter(text, retry, group);
        log(FormattableString.Invariant($"漏句检查 {group.Start:F2}-{group.End:F2}s：{MissedSpeech.Density(text, group.SpeechSeconds):F1} 字/秒，拆成 {pieces.Count} 段重认 {time.GetElapsedTime(retried).TotalSeconds:F2}s，{(better ? "采用" : "不用")}：{retry}"));
        return better ? retry : text;
    }

    private async Task<(string Text, string? Language)> AsrAsync(ILlamaServer server, byte[] pcm, double seconds,
        string? ctx, CancellationToken ct)
    {
        var wav = WavFile.BuildPipeline(pcm);
        // Without a forced language, the chat reply carries both the transcript and the detected
        // language.
        if (language == null)
        {
            var reply = await server.ChatAsync(AsrRequest.Build(ctx, wav, seconds), AsrRequest.Timeout(seconds), ct).ConfigureAwait(false);
            return (AsrText.ParseAsr(reply), AsrText.ParseLanguage(reply));
        }

        // 强制语种时用 ASR 自己的前缀续写。
        var probe = await server.MediaMarkerAsync(ct).ConfigureAwait(false);
        var request = AsrRequest.BuildForced(ctx, wav, seconds, language, probe);
        return (Py.Strip(await server.CompleteAsync(request, AsrRequest.Timeout(seconds), ct).ConfigureAwait(false)), language);
    }
}
