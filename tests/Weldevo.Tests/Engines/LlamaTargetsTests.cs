/*
 * Tests how LlamaTargets.ResolveAsync chooses a server executable and device. It uses the device
 * listing each executable prints, read through a function from executable to output text, which
 * tests can replace. A CUDA build that lists a device is used without a pin. Otherwise the Vulkan
 * build is pinned to the device whose name matches the requested GPU, unless only one device is
 * listed.
 */
using Weldevo.Engines;
using Xunit;

namespace Weldevo.Tests.Engines;

public class LlamaTargetsTests
{
    /// <summary>
    /// Two Vulkan devices; the requested NVIDIA card is the second, Vulkan1.
    /// </summary>
    const string TwoVulkan = """
        ggml_vulkan: Found 2 Vulkan devices:
        ggml_vulkan: 0 = Intel(R) UHD Graphics 630 (Intel Corporation) | uma: 1 | fp16: 1
        Available devices:
          Vulkan0: Intel(R) UHD Graphics 630 (7000 MiB, 6500 MiB free)
          Vulkan1: NVIDIA GeForce RTX 3060 (12288 MiB, 11000 MiB free)
        """;

    /// <summary>
    /// Gives the CUDA text for "cuda-server" and the Vulkan text for any other executable.
    /// </summary>
    static Func<string, Task<string>> Listing(string cuda, string vulkan) =>
        exe => Task.FromResult(exe == "cuda-server" ? cuda : vulkan);

    [Fact]
    public async Task CudaWhenItListsADeviceElseVulkanPinnedToTheNamedGpu()
    {
        var cuda = await LlamaTargets.ResolveAsync("cuda-server", "vulkan-server", "NVIDIA GeForce RTX 3060",
            Listing("Available devices:\n  CUDA0: NVIDIA GeForce RTX 3060 (12287 MiB, 11200 MiB free)\n", TwoVulkan));
        // The requested name carries ® and ™ but still matches the plain listed name.
        var noCuda = await LlamaTargets.ResolveAsync("cuda-server", "vulkan-server", "NVIDIA® GeForce™ RTX 3060",
            Listing("Available devices:\n", TwoVulkan));
        // With no CUDA executable and a single Vulkan device, Device stays null.
        var oneVulkan = await LlamaTargets.ResolveAsync(null, "vulkan-server", "Intel(R) UHD Graphics 630",
            Listing("", "Available devices:\n  Vulkan0: Intel(R) UHD Graphics 630 (7000 MiB, 6500 MiB free)\n"));

        Assert.Equal(new LlamaTarget("cuda-server", null, "cuda"), cuda);
        Assert.Equal(("vulkan-server", "Vulkan1"), (noCuda.ServerExe, noCuda.Device));
        Assert.Equal(new LlamaTarget("vulkan-server", null, "vulkan"), oneVulkan);
    }

    [Fact]
    public async Task TheDeviceListIsReadFromTheServersOwnOutput()
    {
        // The device listing is passed through this variable, and the real ListDevicesAsync then
        // runs StandIn.Exe to read it.
        Environment.SetEnvironmentVariable("STANDIN_DEVICES", "Vulkan0: AMD Radeon 780M (8192 MiB, 8000 MiB free);Vulkan1: NVIDIA GeForce RTX 4070 (12282 MiB, 11000 MiB free)");
        var target = await LlamaTargets.ResolveAsync(null, StandIn.Exe, "NVIDIA GeForce RTX 4070", LlamaTargets.ListDevicesAsync);

        Assert.Equal("Vulkan1", target.Device);
    }
}
