using System.Diagnostics;
using Weldevo.Core.Config;
using Weldevo.Core.Pipeline;
using Weldevo.Core.Text;
using Weldevo.Core.Vad;
using Weldevo.Engines;
using Weldevo.Tests.Engines;
using Xunit;

namespace Weldevo.Tests.Pipeline;

// One dictation from the keys to the paste, joined as App.Start.cs joins it: speech from espeak-ng
// played in place of the microphone, the real Silero VAD (.deps/silero), LlamaServerHost on the
// llama-server stand-in (stubs/), recognition told to expect English, and a clipboard and paste
// keys that record what they get.
[Collection(StandIn.Collection)]
public class DictationTests
{
    [Fact]
    public async Task SpokenTakeIsRecognizedWhileSpeakingCleanedAndPasted()
    {
        var recorder = new WavRecorder(Espeak.Speech("We will meet in Berlin tomorrow.", 0.5, 1.5), live: true);
        using var vad = new SileroVadModel(Path.Combine(Repo.Root, ".deps", "silero", "silero_vad_v5.onnx"));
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
}
