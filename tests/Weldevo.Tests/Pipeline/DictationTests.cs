using System.Diagnostics;
using System.Runtime.CompilerServices;
using Weldevo.Core.Audio;
using Weldevo.Core.Config;
using Weldevo.Core.Pipeline;
using Weldevo.Core.Text;
using Weldevo.Core.Vad;
using Weldevo.Engines;
using Weldevo.Tests.Engines;
using Xunit;

namespace Weldevo.Tests.Pipeline;

// One dictation from the keys to the paste, joined as App.2.cs joins it: speech from espeak-ng
// played in place of the microphone, the real Silero VAD (.deps/silero), LlamaServerHost on the
// llama-server stand-in (stubs/), recognition told to expect English, and a clipboard and paste
// keys that record what they get.
[Collection(StandIn.Collection)]
public class DictationTests
{
    static string Root([CallerFilePath] string here = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", ".."));

    [Fact]
    public async Task SpokenTakeIsRecognizedWhileSpeakingCleanedAndPasted()
    {
        var recorder = new WavRecorder(Speech("We will meet in Berlin tomorrow."), live: true);
        using var vad = new SileroVadModel(Path.Combine(Root(), ".deps", "silero", "silero_vad_v5.onnx"));
        string models = StandIn.Folder();
        using var rig = new Rig(StandIn.Host(models), recorder,
            new SpeechDetector(vad, DictationConfig.Parse(Rig.ConfigJson).Vad), livePreview: true, RecognitionLanguage.English);

        await rig.Controller.PressAsync(DictationMode.Clean);
        await recorder.Played;
        // The live preview shows what was recognized while the key is still down.
        for (var wait = Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromSeconds(30) && rig.Status.Previews.Count == 0;)
            await Task.Delay(50);
        await rig.Controller.PressAsync(DictationMode.Clean);
        await rig.Controller.Processing;

        string pasted = Assert.Single(rig.Keys.Pasted);
        Assert.Matches(@"^Heard \d\.\d seconds with \d+ bursts? of sound at -\d+ dB\.$", pasted);
        Assert.Equal(pasted, rig.Status.Previews.Last());
        Directory.Delete(models, true);
    }

    /// espeak-ng's 22.05 kHz speech at 16 kHz, with half a second of silence before and 1.5 s after.
    static short[] Speech(string text)
    {
        string wav = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
        using (var espeak = Process.Start("espeak-ng", ["-w", wav, text])) espeak.WaitForExit();
        var file = WavFile.Read(wav);
        File.Delete(wav);
        float[] said = file.ToMonoFloat();
        int length = (int)((long)said.Length * 16000 / file.SampleRate);
        var samples = new short[8000 + length + 24000];
        for (int i = 0; i < length; i++)
        {
            double at = (double)i * file.SampleRate / 16000;
            int j = Math.Min((int)at, said.Length - 2);
            samples[8000 + i] = (short)(32767 * (said[j] + (said[j + 1] - said[j]) * (at - j)));
        }
        return samples;
    }
}
