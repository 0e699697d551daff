/*
 * Tests ModelStore and ModelDownloader with files served by FileHost on loopback: resuming a
 * partial file, skipping bundled models, refusing a file with the wrong hash and choosing another
 * source, accepting an alternative digest, comparing sizes across sources, downloading a pending
 * cleanup model, and sweeping stale parts. Each test builds random content, a ModelSpec whose
 * SHA-256 and size describe that content, and a store in a per-test temporary folder. A last test
 * checks the shipped config against the fetched Silero file.
 */
using System.Security.Cryptography;
using System.Text;
using Weldevo.Core.Config;
using Weldevo.Core.Models;
using Xunit;

namespace Weldevo.Tests.Models;

// Model files fetched through ModelDownloader from a download host the test serves on 127.0.0.1,
// kept in a ModelStore in a temporary folder.
public sealed class ModelDownloadTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, which Dispose
    /// deletes recursively.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("weldevo-models-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The source resolves every spec to the host's URL for its file name, so the spec's own Url is
    /// not fetched.
    /// </summary>
    static DownloadSource Source(FileHost host, string id) => new(id, id, s => host.Url(s.File));

    /// <summary>
    /// A fixed seed makes the content repeatable, and different seeds give different content of the
    /// same length.
    /// </summary>
    static byte[] Bytes(int n, int seed) { var b = new byte[n]; new Random(seed).NextBytes(b); return b; }

    /// <summary>
    /// The file name is the key plus ".bin", and the hosts serve files by that name. The digest is
    /// lower-case hex of the given bytes.
    /// </summary>
    static ModelSpec Spec(string key, byte[] bytes, IReadOnlyList<(long, string)>? also = null) =>
        new(key, key + ".bin", Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), bytes.Length,
            "https://huggingface.co/o/n/resolve/main/" + key + ".bin", false, Also: also);

    ModelStore Store(params ModelSpec[] specs) => new(Path.Combine(_dir, "models"), Path.Combine(_dir, "bundled"), specs);

    static ModelDownloader Downloader(ModelStore store) => new(new HttpClient(), store, _ => TimeSpan.Zero);

    [Fact]
    public async Task TwoFilesDownloadResumingAPartAndEndVerified()
    {
        byte[] vad = Bytes(300_000, 1), asr = Bytes(2_500_000, 2);
        ModelSpec vadSpec = Spec(ModelRoles.Vad, vad), asrSpec = Spec(ModelRoles.Asr, asr);
        using var host = new FileHost(new() { ["vad.bin"] = vad, ["asr.bin"] = asr });
        var store = Store(vadSpec, asrSpec);
        Directory.CreateDirectory(store.ModelDir);
        // The first 1000000 bytes already exist as a .part file, so the download should resume
        // from there; the Range check below proves it did.
        File.WriteAllBytes(store.PathOf(asrSpec) + ".part", asr[..1_000_000]);

        await Downloader(store).DownloadAsync(ModelDownloader.DownloadOrder(store.Specs), Source(host, "local"), null, default);

        Assert.True(store.AllReady());
        Assert.Equal(ModelFileStatus.Ready, store.StatusOf(asrSpec));
        Assert.Equal(asr, File.ReadAllBytes(store.PathOf(ModelRoles.Asr)));
        Assert.Contains("asr.bin bytes=1000000-", host.Requests);
        Assert.False(File.Exists(store.PathOf(asrSpec) + ".part"));
    }

    [Fact]
    public async Task NothingLeftToFetchWhenEveryModelIsBundled()
    {
        // The only spec is bundled, so there is nothing to fetch.
        var store = Store(Spec(ModelRoles.Vad, Bytes(1000, 7)) with { Bundled = true });

        // The URL function returns the spec's own Url and no host is running, so the test passes
        // only if DownloadAsync returns without a request failing.
        await Downloader(store).DownloadAsync(ModelDownloader.DownloadOrder(store.Specs), new DownloadSource("none", "none", s => s.Url), new Progress<DownloadProgress>(), default);
    }

    [Fact]
    public async Task AWrongFileIsRefusedAndTheNextSourceDeliversIt()
    {
        byte[] asr = Bytes(200_000, 3);
        var spec = Spec(ModelRoles.Asr, asr);
        // Same length but a different seed, so only the hash check can catch it.
        using var bad = new FileHost(new() { ["asr.bin"] = Bytes(200_000, 4) });
        using var good = new FileHost(new() { ["asr.bin"] = asr });
        DownloadSource from = Source(bad, "bad"), other = Source(good, "good");
        var store = Store(spec);
        var downloader = Downloader(store);

        var error = await Assert.ThrowsAsync<ModelDownloadException>(() => downloader.DownloadAsync([spec], from, null, default));
        Assert.True(error.HashMismatch);
        Assert.Equal(ModelFileStatus.Missing, store.StatusOf(spec));
        // The refused file leaves nothing behind in the model folder, not even a part.
        Assert.Empty(Directory.GetFiles(store.ModelDir));

        // The bad source is already tried and its pairing with this spec is recorded as wrong, so
        // the slower other source is chosen despite 9e6 against 1e5.
        var next = DownloadPlan.NextAfterWrongFile(from, new HashSet<string> { from.Id }, [spec],
            [new SourceSpeed(from, 9e6), new SourceSpeed(other, 1e5)], new HashSet<string> { DownloadPlan.Key(from, spec) });
        Assert.Same(other, next);
        await downloader.DownloadAsync([spec], next!, null, default);
        Assert.True(store.IsReady(spec));
    }

    [Fact]
    public async Task AFileMatchingAnAlsoDigestVerifies()
    {
        byte[] older = Bytes(1000, 5);
        // The Also entry describes the older 1000-byte content, not the 1200-byte content of the
        // main digest.
        var spec = Spec(ModelRoles.Vad, Bytes(1200, 6), [(older.Length, Convert.ToHexString(SHA256.HashData(older)))]);
        var store = Store(spec);
        Directory.CreateDirectory(store.ModelDir);
        // Writes the older content in place, without downloading.
        File.WriteAllBytes(store.PathOf(spec), older);

        Assert.True(await store.VerifyAsync(spec));
        Assert.Equal(ModelFileStatus.Ready, store.StatusOf(spec));
    }

    [Fact]
    public async Task CheckSizesNamesTheSourceServingAnotherSize()
    {
        byte[] asr = Bytes(5000, 7);
        var spec = Spec(ModelRoles.Asr, asr);
        using var same = new FileHost(new() { ["asr.bin"] = asr });
        using var other = new FileHost(new() { ["asr.bin"] = Bytes(4000, 8) });
        var store = Store(spec);

        // Only "other" serves a different size (4000 against 5000), and it is reported as
        // "source/key".
        var wrong = await Downloader(store).CheckSizesAsync([Source(same, "same"), Source(other, "other")], [spec], TimeSpan.FromSeconds(5), default);

        Assert.Equal(new[] { "other/asr" }, wrong);
    }

    [Fact]
    public async Task ThePendingCleanupModelDownloadsBesideTheCurrentOneAndIsSwappedIn()
    {
        byte[] llm = Bytes(4000, 9), small = Bytes(3000, 10);
        ModelSpec llmSpec = Spec(CleanupModels.Standard, llm), smallSpec = Spec(CleanupModels.Small, small);
        using var host = new FileHost(new() { ["llm.bin"] = llm, ["llm_small.bin"] = small });
        var store = Store(llmSpec, smallSpec);
        // With a pending cleanup key, DownloadSpecs also includes the pending model beside the
        // current one.
        store.PendingKey = CleanupModels.Small;

        await Downloader(store).DownloadAsync(ModelDownloader.DownloadOrder(store.DownloadSpecs), Source(host, "local"), null, default);

        // Downloading does not switch models; the current key stays until the swap below.
        Assert.Equal(CleanupModels.Standard, store.CleanupKey);
        Assert.True(store.IsReady(store.Pending!));
        // What the App does once the pending model is in (App.SettingsHost.cs SwapInPendingAsync).
        store.CleanupKey = store.PendingKey!;
        store.PendingKey = null;
        Assert.Equal(smallSpec, store.Cleanup);
        // After the swap the previous cleanup model is the one reported as unused.
        Assert.Equal(new[] { llmSpec }, store.UnusedCleanup());
    }

    [Fact]
    public void OnlyStalePartsAreSwept()
    {
        var store = Store();
        Directory.CreateDirectory(store.ModelDir);
        string old = Path.Combine(store.ModelDir, "a.gguf.part"), fresh = Path.Combine(store.ModelDir, "b.gguf.part");
        File.WriteAllText(old, "x");
        File.WriteAllText(fresh, "x");
        var now = DateTime.UtcNow;
        // Dated an hour past StalePart; the fresh part keeps its current write time.
        File.SetLastWriteTimeUtc(old, now - ModelStore.StalePart - TimeSpan.FromHours(1));

        // SweepStaleParts returns the paths it deleted.
        Assert.Equal(new[] { old }, store.SweepStaleParts(now));
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(fresh));
    }

    [Fact]
    public void TheShippedConfigParsesAndNamesTheSileroFile()
    {
        var root = Repo.Root;
        var config = DictationConfig.Load(Path.Combine(root, "Weldevo.App", "config.json"));

        // Every role and cleanup key resolves to a spec carrying that same key.
        foreach (var key in new[] { ModelRoles.Vad, ModelRoles.Asr, ModelRoles.AsrMmproj }.Concat(CleanupModels.All))
            Assert.Equal(key, config.Model(key).Key);
        Assert.True(config.Model(CleanupModels.Lite).VerbatimOnly);
        var silero = File.ReadAllBytes(Path.Combine(root, ".deps", "silero", "silero_vad_v5.onnx"));
        // The expected digest is the lower-case SHA-256 of the fetched Silero file, computed by
        // the same Spec helper.
        Assert.Equal(Spec(ModelRoles.Vad, silero).Sha256, config.Model(ModelRoles.Vad).Sha256);
        Assert.Equal(silero.Length, config.Model(ModelRoles.Vad).Size);
    }
}
