using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Weldevo.Core.Config;
using Weldevo.Core.Text;

namespace Weldevo.Core.Llm;

/// <summary>
/// Which pass a server is loaded with: the big model for the main hotkey, or the
/// fast one the system uses to retype its own mistakes.
/// </summary>
public sealed record ServerRequest(ServerRole Role, int ContextSize, bool OnCpu = false);

/// <summary>The recognition request, on the ordinary completions endpoint.</summary>
public static class AsrRequest
{
    public const int ContextSize = 8192;

    /// <summary>
    /// Ordinary speech reaches about 21 tokens/s; 25 leaves headroom, and
    /// the 64 covers the model's closing tag on a short clip.
    /// </summary>
    public static int MaxTokens(double durationSeconds) => (int)(durationSeconds * 25) + 64;

    /// <summary>
    /// Several times real time on this hardware, and queued recordings all
    /// wait in this one call.
    /// </summary>
    public static TimeSpan Timeout(double durationSeconds) =>
        TimeSpan.FromSeconds(60 + durationSeconds);

    /// <summary>Greedy - the same input decoded twice must agree.</summary>
    public static JsonObject Build(string? context, byte[] wav, double durationSeconds)
    {
        var messages = new JsonArray();
        if (context is not null)
        {
            messages.Add(new JsonObject { ["role"] = "system", ["content"] = context });
        }

        messages.Add(new JsonObject
        {
            ["role"] = "user",
            ["content"] = new JsonArray
            {
                new JsonObject { ["type"] = "input_audio", ["input_audio"] = new JsonObject { ["data"] = Convert.ToBase64String(wav), ["format"] = "wav" } },
            },
        });

        return new JsonObject
        {
            ["messages"] = messages,
            ["temperature"] = 0,
            ["max_tokens"] = MaxTokens(durationSeconds),
        };
    }

    /// <summary>llama.cpp's own media marker, for a server whose /props names none.</summary>
    private const string DefaultMediaMarker = "<__media__>";

    /// <summary>
    /// The same request with the language forced, for the raw <c>/completion</c> endpoint: the
    /// chat layout written out by hand, the audio at the server's media marker, and the answer
    /// begun with the recognizer's own language prefix, so the model only continues with the
    /// transcript.
    /// </summary>
    public static JsonObject BuildForced(string? context, byte[] wav, double durationSeconds, string language, string? mediaMarker)
    {
        var marker = string.IsNullOrEmpty(mediaMarker) ? DefaultMediaMarker : mediaMarker;
        var prompt = (context is null ? "" : "<|im_start|>system\n" + context + "<|im_end|>\n")
            + "<|im_start|>user\n" + marker + "<|im_end|>\n"
            + "<|im_start|>assistant\nlanguage " + language + "<asr_text>";

        return new JsonObject
        {
            ["prompt"] = new JsonObject
            {
                ["prompt_string"] = prompt,
                ["multimodal_data"] = new JsonArray { Convert.ToBase64String(wav) },
            },
            ["temperature"] = 0,
            ["n_predict"] = MaxTokens(durationSeconds),
        };
    }
}

#if REPEATED_COPY // a repeat of the type in RewriteRequest.cs; left out of the build
/// <summary>
/// The cleanup request, and the checks that decide whether its answer is used.
///
/// <para>
/// The system prompt and the examples live in the settings catalogue rather than
/// here so they are editable without a rebuild.
/// </para>
/// </summary>
public static class RewriteRequest
{
    /// <summary>Closed, because an open tag is a prompt-injection surface.</summary>
    public static string Wrap(string text) => $"<transcript>\n{text}\n</transcript>";

    /// <summary>32k only for long input: it costs KV cache on a 16 GB iGPU.</summary>
    public static int ContextSize(string raw) => Text.Py.Len(raw) >= 2000 ? 32768 : 8192;

    /// <summary>Enough for a full-length retype plus a closing tag.</summary>
    public static int MaxTokens(string raw) => 2 * Text.Py.Len(raw) + 256;

    public static TimeSpan Timeout(string raw) => TimeSpan.FromSeconds(60 + Text.Py.Len(raw) / 10.0);

    public static JsonObject Build(string system, IReadOnlyList<Shot> shots, string raw)
    {
        var messages = new JsonArray
        {
            new JsonObject { ["role"] = "system", ["content"] = system },
        };
        foreach (var shot in shots)
        {
            messages.Add(new JsonObject { ["role"] = "user", ["content"] = Wrap(shot.Said) });
            messages.Add(new JsonObject { ["role"] = "assistant", ["content"] = shot.Cleaned });
        }

        messages.Add(new JsonObject { ["role"] = "user", ["content"] = Wrap(raw) });

        return new JsonObject
        {
            ["messages"] = messages,
            ["temperature"] = 0,
            ["max_tokens"] = MaxTokens(raw),
        };
    }

    private static readonly Regex TranscriptTag = new(@"</?transcript>");

    /// <summary>A small model sometimes echoes the wrapper back.</summary>
    public static string CleanOutput(string output) => Text.Py.Strip(TranscriptTag.Replace(output, ""));

    /// <summary>
    /// A small model sometimes answers a question in the transcript instead of
    /// correcting it - and then the correction is worse text, not better.
    /// </summary>
    public static bool LooksLikeAnAnswer(string raw, string cleaned)
    {
        // Any cleanup adds punctuation; this only fires on something much longer.
        return Text.Py.Len(cleaned) > 1.6 * Text.Py.Len(raw) + 30;
    }

    /// <summary>A small model sometimes renders the transcript in another script.</summary>
    public static bool LooksTranslated(string raw, string cleaned)
    {
        if (
            !raw.Any(Cjk.IsKana) && cleaned.Any(Cjk.IsKana) ||
            !raw.Any(Cjk.IsHan) && cleaned.Any(Cjk.IsHan))
        {
            return true;
        }

        return SpokenLanguage.LooksTranslatedFromOther(raw, cleaned);
    }
}
#endif
