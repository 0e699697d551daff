/*
 * Asks every mirror at once for the manifest and its signature, checks the signature over the raw
 * bytes with a public key, and only then parses. FetchAsync races the per-mirror fetches, skips
 * those that yield nothing, and cancels the rest once one succeeds.
 */
namespace Weldevo.Core.Update;
using System.Net.Http;
using System.Text;
using System.Text.Json;

/// <summary>The latest manifest, and the source that gave it.</summary>
public sealed record LatestManifest(UpdateManifest Manifest, UpdateSource Source);

/// <summary>
/// Asks the sources what's the latest — the first one to give a valid answer wins.
/// </summary>
/// <remarks>
/// All sources are asked at once. A manifest is only believed when its signature
/// matches the public key (<see cref="ManifestSignature"/>).
/// </remarks>
public sealed class UpdateChecker
{
    /// <summary>How long all sources together are given to answer.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    private readonly HttpClient _http;
    private readonly IReadOnlyList<UpdateSource> _sources;
    private readonly Action<string>? _log;
    private readonly string _publicKey;
    /// <summary>
    /// When null, the system clock supplies the cache-busting value.
    /// </summary>
    private readonly TimeProvider? _time;

    public UpdateChecker(HttpClient http, IReadOnlyList<UpdateSource> sources, Action<string>? log = null,
                         string publicKey = ManifestSignature.PublicKey,
                         TimeProvider? time = null)
    {
        _http = http;
        _sources = sources;
        _log = log;
        _publicKey = publicKey;
        _time = time;
    }

    /// <returns>The latest manifest and its source, or <see langword="null"/> if no source gave a valid one.</returns>
    /// <remarks>
    /// Once one source has answered, the others are cancelled.
    /// </remarks>
    /// <exception cref="OperationCanceledException">The request was cancelled.</exception>
    public async Task<LatestManifest?> FetchAsync(CancellationToken ct)
    {
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 30-second limit covers all mirrors together, since they share this token.
        cts.CancelAfter(Timeout);
        List<Task<LatestManifest?>> pending = [.. _sources.Select(s => FetchOneAsync(s, cts.Token))];
        while (pending.Count > 0)
        {
            Task<LatestManifest?> done = await Task.WhenAny(pending).ConfigureAwait(false);
            pending.Remove(done);
            // A mirror that failed returns null rather than throwing, so the loop waits for the
            // next one; exception types the fetch doesn't catch propagate from here.
            if (await done.ConfigureAwait(false) is { } latest)
            {
                await cts.CancelAsync().ConfigureAwait(false);
                return latest;
            }
        }
        // A timeout alone ends with null; only the caller's own cancellation throws.
        ct.ThrowIfCancellationRequested();
        return null;
    }

    /// <returns>The source's manifest, or <see langword="null"/> if it could not be had or was not valid.</returns>
    private async Task<LatestManifest?> FetchOneAsync(UpdateSource source, CancellationToken ct)
    {
        // Seconds divided by 600 change once every ten minutes, e.g. 1200 and 1799 both give 2.
        // The query stays the same within that span, and the manifest and signature requests carry
        // the same value.
        string version = source.CacheBust ? $"?t={((_time ?? TimeProvider.System).GetUtcNow().ToUnixTimeSeconds() / 600).ToString()}" : "";
        try
        {
            // Both requests start before either is awaited, so they run side by side.
            Task<byte[]> getManifest = _http.GetByteArrayAsync(source.ManifestUrl + version, ct);
            Task<string> getSignature = _http.GetStringAsync(source.SignatureUrl + version, ct);
            byte[] manifest = await getManifest.ConfigureAwait(false);
            // Verification runs over the exact bytes received, before any parsing.
            if (!ManifestSignature.Verify(manifest, await getSignature.ConfigureAwait(false), _publicKey))
            {
                _log?.Invoke($"update: {source.Id}: the signature does not match; ignored");
                return null;
            }
            return new(UpdateManifest.Parse(Encoding.UTF8.GetString(manifest)), source);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException
                                   or FormatException or JsonException or ArgumentException)
        {
            // Once this fetch is cancelled, because another mirror won or time ran out, its error
            // isn't logged.
            if (!ct.IsCancellationRequested) _log?.Invoke($"update: {source.Id}: {e.Message}");
            return null;
        }
    }
}
