using Weldevo.Core.Survey;
using Xunit;

namespace Weldevo.Tests.Update;

public sealed class HardwareReportTests
{
    static HardwareReport Report(string app, int diskFree, string tier, params SurveyGpu[] gpus) =>
        new(app, "10.0.26100.0", "AMD Ryzen 7 7700", 16, HardwareReport.GB(32L << 30),
            HardwareReport.OrderGpus(gpus, "NVIDIA GeForce RTX 4060"), HardwareReport.GB(1000L << 30), diskFree, tier);

    [Fact]
    public void TheFingerprintStaysForTheSameHardwareAndMovesWithIt()
    {
        SurveyGpu igpu = new("AMD Radeon(TM) Graphics", 1), nvidia = new("NVIDIA GeForce RTX 4060", 8);
        var first = Report("1.0.0", 400, "vulkan", igpu, nvidia);

        // A new version, less free disk and another llama build are not new hardware.
        Assert.Equal(first.Fingerprint(), Report("1.1.0", 350, "cuda", igpu, nvidia).Fingerprint());
        Assert.NotEqual(first.Fingerprint(), Report("1.0.0", 400, "vulkan", igpu, nvidia with { VramGB = 16 }).Fingerprint());
        // The card in use comes first whatever order the system lists them in.
        Assert.Equal("AMD Ryzen 7 7700|16|32|1000|NVIDIA GeForce RTX 4060=8|AMD Radeon(TM) Graphics=1", first.Fingerprint());
    }
}
