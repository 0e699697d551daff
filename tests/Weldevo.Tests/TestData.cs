using System.Diagnostics;
using Weldevo.Core.Audio;

namespace Weldevo.Tests;

// Speech for the tests, spoken by espeak-ng, which .ci/run installs.
static class Espeak
{
    /// espeak-ng's 22.05 kHz speech at 16 kHz mono, with <paramref name="before"/> and
    /// <paramref name="after"/> seconds of silence around it.
    public static short[] Speech(string text, double before, double after)
    {
        string wav = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".wav");
        using (var espeak = Process.Start("espeak-ng", ["-w", wav, text])!) espeak.WaitForExit();
        var file = WavFile.Read(wav);
        File.Delete(wav);
        float[] said = file.ToMonoFloat();
        int lead = (int)(before * 16000), length = (int)((long)said.Length * 16000 / file.SampleRate);
        var samples = new short[lead + length + (int)(after * 16000)];
        for (int i = 0; i < length; i++)
        {
            double at = (double)i * file.SampleRate / 16000;
            int j = Math.Min((int)at, said.Length - 2);
            samples[lead + i] = (short)(32767 * (said[j] + (said[j + 1] - said[j]) * (at - j)));
        }
        return samples;
    }
}

// The repository's folder, where the tests find the shipped files and the fetched .deps.
static class Repo
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(Here(), "..", ".."));

    static string Here([System.Runtime.CompilerServices.CallerFilePath] string file = "") => Path.GetDirectoryName(file)!;
}
