namespace Weldevo.Engines;

// The placement decision, as information: where this process is going to run and why. Device
// is null when no device is chosen.
public sealed record LlamaTarget(string ServerExe, string? Device, string Why);
