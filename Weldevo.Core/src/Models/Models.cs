/*
 * Declares plain enumerations for hardware tiers, model file check results, GPU backends and
 * vendors, and the phases of a model download; none carries behaviour.
 */
using System.Text.Json;

namespace Weldevo.Core.Models
{
    /// <summary>How much a machine can run the models.</summary>
    public enum HardwareTier { Recommended, Good, Usable, Slow }

    public enum ModelFileStatus { Verified, Missing, WrongSize, Unverified }

    public enum GpuBackend { Cuda, Vulkan, Cpu }

    public enum GpuVendor { Nvidia, Amd, Intel, Other }

    public enum DownloadPhase { Connecting, Downloading, Verifying, Retrying, Done }
}
