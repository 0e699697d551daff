using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace Weldevo.Engines;

/// <summary>Which llama.cpp build drives which backend.
///
/// <para>The CUDA build is used when it lists a CUDA device. Otherwise the
/// Vulkan build runs, and when Vulkan reports more than one device the one
/// matching the GPU name is pinned.</para></summary>
public static partial class LlamaTargets
{
    /// <summary>Generous enough for the Vulkan loader resolving layers and
    /// enumerating GPUs on a loaded laptop. Past it we keep the build we would
    /// have used without knowing which device it sees, the same behaviour a
    /// parse failure has.</summary>
    public static readonly TimeSpan ListTimeout = TimeSpan.FromSeconds(20);

    [GeneratedRegex(@"^\s*((?:CUDA|Vulkan)\d+):\s*(.+?)\s*\([^()]*\)\s*$", RegexOptions.Multiline)]
    private static partial Regex DeviceLine();

    /// <summary>Devices in llama.cpp's "Available devices:" list, backend
    /// prefix first. Lines in the earlier "ggml_..._init: found N <backend>
    /// devices" diagnostics do not match, which is the point - the listing is
    /// the only output that means one device per line.</summary>
    public static IReadOnlyList<(string Device, string Name)> Parse(string listOutput) =>
        DeviceLine().Matches(listOutput).Select(m => (m.Groups[1].Value, m.Groups[2].Value)).ToList();

    /// <summary>The Vulkan device to pin, or null when Vulkan picks sensibly
    /// for itself or cannot be told which device is the right one.</summary>
    public static string? PickVulkan(string listOutput, string gpuName)
    {
        var vulkan = Parse(listOutput).Where(d => d.Device.StartsWith("Vulkan", StringComparison.Ordinal)).ToList();
        if (vulkan.Count <= 1 || string.IsNullOrWhiteSpace(gpuName))
        {
            return null;
        }

        var want = Squash(gpuName);
        return vulkan.FirstOrDefault(d => Squash(d.Name) == want).Device
            ?? vulkan.FirstOrDefault(d => Squash(d.Name).Contains(want, StringComparison.Ordinal)
                                       || want.Contains(Squash(d.Name), StringComparison.Ordinal)).Device;
    }

    [GeneratedRegex(@"\((?:TM|R|C)\)|[™®©]", RegexOptions.IgnoreCase)]
    private static partial Regex Marks();
    private static string Squash(string name) =>
        new(Marks().Replace(name, "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>CUDA when its build lists a CUDA device, else Vulkan,
    /// with the device pinned under Vulkan when there is a best one.</summary>
    public static async Task<LlamaTarget> ResolveAsync(
        string? cudaExe, string vulkanExe, string gpuName, Func<string, Task<string>> listDevices)
    {
        if (cudaExe is not null)
        {
            try
            {
                if (Parse(await listDevices(cudaExe).ConfigureAwait(false))
                    .Any(d => d.Device.StartsWith("CUDA", StringComparison.Ordinal)))
                {
                    return new LlamaTarget(cudaExe, null, "cuda");
                }
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // Detection already established CUDA 12 loads here, so a failed
                // listing is not evidence to refuse it.
                return new LlamaTarget(cudaExe, null, $"cuda (device list failed: {e.Message})");
            }
        }

        var why = cudaExe is null ? "vulkan" : "vulkan (CUDA sees no device: driver too old?)";
        try
        {
            var pinned = PickVulkan(await listDevices(vulkanExe).ConfigureAwait(false), gpuName);
            return new LlamaTarget(vulkanExe, pinned, pinned is null ? why : $"{why}, {pinned} = {gpuName}");
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            return new LlamaTarget(vulkanExe, null, $"{why} (device list failed: {e.Message})");
        }
    }

    public static async Task<string> ListDevicesAsync(string exe)
    {
        var info = new ProcessStartInfo(exe, "--list-devices")
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            // The loader finds ggml-vulkan.dll and friends by path.
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(exe))!,
        };
        using var process = Process.Start(info) ?? throw new InvalidOperationException($"could not start {exe}");
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(ListTimeout);
        try
        {
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw new TimeoutException($"{Path.GetFileName(exe)} --list-devices took over {ListTimeout.TotalSeconds:0} s");
        }
        // The output is parsed regardless of exit code.
        return await stdout.ConfigureAwait(false) + "\n" + await stderr.ConfigureAwait(false);
    }
}
