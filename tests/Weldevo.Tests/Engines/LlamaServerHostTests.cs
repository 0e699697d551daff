/*
 * Tests LlamaServerHost against the StandIn executable: a full ASR-then-LLM round trip, how each
 * failure mode maps to a FailureReason, the kill on a request timeout, and the command-line and
 * environment it builds per request. The server tests join the StandIn collection, because a
 * failure mode is set in a process-wide environment variable that any server started at the same
 * time would also read.
 */
using Weldevo.Core.Audio;
using Weldevo.Core.Config;
using Weldevo.Core.Llm;
using Weldevo.Core.Pipeline;
using Weldevo.Core.Text;
using Weldevo.Engines;
using Xunit;

namespace Weldevo.Tests.Engines;

// llama-server is played by the stand-in in stubs/, which answers from what it is sent.
[Collection(StandIn.Collection)]
public class LlamaServerHostTests
{
    /// <summary>16 kHz mono: a 440 Hz tone at half scale for <paramref name="toneSeconds"/>, then silence.</summary>
    static byte[] Tone(double toneSeconds, double silenceSeconds)
    {
        // Two bytes per 16-bit sample; Tone(1, 0.5) gives 1.5 × 16000 = 24000 samples, or 48000
        // bytes.
        var pcm = new byte[(int)((toneSeconds + silenceSeconds) * 16000) * 2];
        // Only the tone's samples are written, so the remaining bytes stay zero and form the
        // trailing silence.
        for (int i = 0; i < toneSeconds * 16000; i++)
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(16384 * Math.Sin(2 * Math.PI * 440 * i / 16000)));
        return WavFile.BuildPipeline(pcm);
    }

    [Fact]
    public async Task StartsRecognizesCleansAndStops()
    {
        string dir = StandIn.Folder();
        var host = StandIn.Host(dir);

        // Each server is started, asked once and disposed before the next one starts, so the two
        // never run together.
        ILlamaServer asr = await host.StartAsync(new ServerRequest(ServerRole.Asr, AsrRequest.ContextSize), Path.Combine(dir, "asr.log"), default);
        string heard = await asr.ChatAsync(AsrRequest.Build(null, Tone(1, 0.5), 1.5), AsrRequest.Timeout(1.5), default);
        await asr.DisposeAsync();

        // The context size is derived from the same transcript that is sent on the next line.
        ILlamaServer llm = await host.StartAsync(new ServerRequest(ServerRole.Llm, RewriteRequest.ContextSize("so um hello")), Path.Combine(dir, "llm.log"), default);
        string cleaned = await llm.ChatAsync(RewriteRequest.Build("Clean the transcript.", [new Shot("uh yes", "Yes.")], "so um hello"), RewriteRequest.Timeout("so um hello"), default);
        await llm.DisposeAsync();

        Assert.Equal("English", AsrText.ParseLanguage(heard));
        // A half-scale sine peaks near -6 dB and has an RMS near -9 dB; the 1.5 seconds is the
        // tone plus its silence.
        Assert.Equal("Heard 1.5 seconds with 1 burst of sound at -9 dB.", AsrText.ParseAsr(heard));
        // The reply is built from what was sent, so the cleaned text is the transcript itself and
        // not a rewritten version.
        Assert.Equal("so um hello", RewriteRequest.CleanOutput(cleaned));
        Assert.False(asr.IsRunning);
        Assert.False(llm.IsRunning);
        // The log path given to StartAsync receives the server's output.
        Assert.Contains("server is listening", File.ReadAllText(Path.Combine(dir, "asr.log")));
    }

    /// <summary>Starts an ASR server the stand-in is told to fail, asks it once, and returns how it failed.</summary>
    static async Task<Failure> FailureOf(string mode)
    {
        string dir = StandIn.Folder();
        // Disposing at method exit clears the failure variable on every path, including the one
        // that returns a failure.
        using var _ = StandIn.Failing(mode);
        try
        {
            // Only "never" gets a one-second load timeout, so the load-timeout case ends quickly;
            // the other modes keep the 30-second default from StandIn.Options. Failures may come
            // from StartAsync (oom, exit, never) or from ChatAsync (http500, crash); both sit
            // inside the try.
            await using ILlamaServer server = await StandIn.Host(dir, mode == "never" ? TimeSpan.FromSeconds(1) : null)
                .StartAsync(new ServerRequest(ServerRole.Asr, AsrRequest.ContextSize), Path.Combine(dir, "asr.log"), default);
            await server.ChatAsync(AsrRequest.Build(null, Tone(0.5, 0), 0.5), TimeSpan.FromSeconds(1), default);
        }
        catch (LlamaServerException e) { return e.Failure; }
        // Reached only when neither starting nor asking threw.
        throw new Xunit.Sdk.XunitException($"{mode}: no failure");
    }

    /// <summary>
    /// HttpStatus is expected only for http500; every other failure carries null.
    /// </summary>
    [Theory]
    [InlineData("oom", FailureReason.OutOfMemory, null)]       // exits before loading, the log says out of memory
    [InlineData("exit", FailureReason.ModelLoadFailed, null)]  // exits before loading, for another reason
    [InlineData("never", FailureReason.ModelLoadTimeout, null)]
    [InlineData("http500", FailureReason.HttpError, 500)]
    [InlineData("crash", FailureReason.RequestFailed, null)]   // dies mid-request: no reply at all
    public async Task FailuresAreClassified(string mode, FailureReason reason, int? status)
    {
        Failure failure = await FailureOf(mode);

        Assert.Equal(reason, failure.Reason);
        Assert.Equal(status, failure.HttpStatus);
    }

    [Fact]
    public async Task ARequestPastItsTimeoutKillsTheServerAndIsNoLoadTimeout()
    {
        string dir = StandIn.Folder();
        using var _ = StandIn.Failing("hang");
        await using ILlamaServer server = await StandIn.Host(dir)
            .StartAsync(new ServerRequest(ServerRole.Llm, 8192), Path.Combine(dir, "llm.log"), default);

        // The "hang" mode never answers, so the 0.5-second request timeout is what ends the call.
        var e = await Assert.ThrowsAsync<LlamaServerException>(() => server.ChatAsync(RewriteRequest.Build("", [], "hi"), TimeSpan.FromSeconds(0.5), default));

        // A timeout after the server has loaded counts as RequestFailed, not ModelLoadTimeout, and
        // the server is no longer running afterwards.
        Assert.Equal(FailureReason.RequestFailed, e.Failure.Reason);
        Assert.False(server.IsRunning);
    }

    [Fact]
    public void ModelArgumentsPlaceRecognitionOnTheCpuOnlyWhenAsked()
    {
        // No process is started; ModelArguments and EnvironmentFor only build values from the
        // options and the request.
        var host = new LlamaServerHost(new LlamaServerOptions("server", "asr.gguf", "mm.gguf", "llm.gguf", TimeSpan.FromSeconds(1),
            CurrentLlmModel: () => "chosen.gguf"), new KillOnlyStopper());
        var cpu = new ServerRequest(ServerRole.Asr, 8192, OnCpu: true);
        // The thread count comes from the same CpuThreads call, so the expectation holds on any
        // machine.
        string threads = LlamaServerHost.CpuThreads(Environment.ProcessorCount).ToString();

        Assert.Equal(["-m", "asr.gguf", "--mmproj", "mm.gguf", "-c", "8192"], host.ModelArguments(new ServerRequest(ServerRole.Asr, 8192)));
        // OnCpu appends the device, mmproj-offload and thread flags after the arguments of the
        // plain ASR request.
        Assert.Equal(["-m", "asr.gguf", "--mmproj", "mm.gguf", "-c", "8192", "--device", "none", "--no-mmproj-offload", "-t", threads], host.ModelArguments(cpu));
        Assert.Equal("-1", host.EnvironmentFor(cpu)["CUDA_VISIBLE_DEVICES"]);
        // The language model ignores OnCpu and takes the model chosen now.
        var llm = new ServerRequest(ServerRole.Llm, 32768, OnCpu: true);
        // The model comes from the CurrentLlmModel delegate, not from the "llm.gguf" path in the
        // options.
        Assert.Equal(["-m", "chosen.gguf", "-c", "32768", "--reasoning", "off", "--fit-target", "128"], host.ModelArguments(llm));
        Assert.False(host.EnvironmentFor(llm).ContainsKey("CUDA_VISIBLE_DEVICES"));
        // Worked mapping: 1 and 8 processors give 2 threads, and 16 and 64 give 4.
        Assert.Equal([2, 2, 4, 4], new[] { 1, 8, 16, 64 }.Select(LlamaServerHost.CpuThreads));
    }
}
