using System.Reflection;
using Weldevo.Engines;
using Xunit;

namespace Weldevo.Tests.Engines;

/// <summary>
/// The llama-server stand-in (stubs/LlamaServerStandIn), which the test project builds first, and the
/// failure it is told to show. Tests that start it join <see cref="Collection"/>: the failure travels
/// in an environment variable that every stand-in started meanwhile reads.
/// </summary>
public static class StandIn
{
    public const string Collection = "llama-server stand-in";

    /// <summary>The stand-in's executable (its apphost beside the dll the build names).</summary>
    public static string Exe { get; } = Path.ChangeExtension(
        typeof(StandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "LlamaServerStandIn").Value!,
        OperatingSystem.IsWindows() ? ".exe" : null);

    /// <summary>
    /// Until disposed, stand-ins started fail this way: oom, exit, never, http500, crash or hang; an
    /// "asr:" or "llm:" prefix limits it to that server (see the stand-in's header).
    /// </summary>
    public static IDisposable Failing(string mode)
    {
        Environment.SetEnvironmentVariable("WELDEVO_STANDIN_FAIL", mode);
        return new Restore();
    }

    private sealed class Restore : IDisposable
    {
        public void Dispose() => Environment.SetEnvironmentVariable("WELDEVO_STANDIN_FAIL", null);
    }

    /// <summary>A fresh folder holding the (empty) model files the stand-in insists exist.</summary>
    public static string Folder()
    {
        string dir = Directory.CreateTempSubdirectory("weldevo-standin-").FullName;
        foreach (string model in new[] { "asr.gguf", "asr-mmproj.gguf", "llm.gguf" }) File.WriteAllBytes(Path.Combine(dir, model), []);
        return dir;
    }

    /// <summary>Options as App builds them, with the stand-in as the server and the models in <paramref name="dir"/>.</summary>
    public static LlamaServerOptions Options(string dir, TimeSpan? loadTimeout = null) => new(
        Exe, Path.Combine(dir, "asr.gguf"), Path.Combine(dir, "asr-mmproj.gguf"), Path.Combine(dir, "llm.gguf"),
        loadTimeout ?? TimeSpan.FromSeconds(30));

    /// <summary>A host on the stand-in that stops servers with a plain kill.</summary>
    public static LlamaServerHost Host(string dir, TimeSpan? loadTimeout = null) => new(Options(dir, loadTimeout), new KillOnlyStopper());
}

[CollectionDefinition(StandIn.Collection)]
public sealed class StandInCollection { }
