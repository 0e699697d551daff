using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Weldevo.Core.Update;
using Xunit;

namespace Weldevo.Tests.Update;

// Updates checked, downloaded and applied on a temporary program folder. The manifest is signed
// with a key made here, and the update source is a host the test serves on 127.0.0.1.
public sealed class UpdateTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("weldevo-update-").FullName;
    readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly HttpClient _http = new();

    public void Dispose() { _http.Dispose(); _key.Dispose(); Directory.Delete(_dir, true); }

    string PublicKey => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    static ComponentFile FileOf(string path, string text) =>
        new(path, Encoding.UTF8.GetByteCount(text), Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text))));

    static Component ComponentOf(string name, ComponentPackage? package, params ComponentFile[] files) =>
        new(name, UpdateManifest.HashOf(files), files, package);

    static byte[] Zip(string path, string text)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry(path).Open()))
            writer.Write(text);
        return memory.ToArray();
    }

    static ComponentPackage PackageOf(string file, byte[] bytes) =>
        new(file, bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes)), "v1.1.0");

    static UpdateManifest Installed() => new("1.0.0", "2026-12-01",
        [ComponentOf("app", null, FileOf("app.dll", "app 1.0")), ComponentOf("llama", null, FileOf(@"llama\server.exe", "server 1"))]);

    // The next version changes only app.dll; the llama component is as installed.
    static (UpdateManifest, byte[] zip) Latest()
    {
        var zip = Zip("app.dll", "app 1.1");
        return (new UpdateManifest("1.1.0", "2026-12-18",
            [ComponentOf("app", PackageOf("app.zip", zip), FileOf("app.dll", "app 1.1")),
             ComponentOf("llama", null, FileOf(@"llama\server.exe", "server 1"))]), zip);
    }

    UpdateDownloader Downloader() => new(_http, Path.Combine(_dir, "staging"), retryDelay: _ => TimeSpan.Zero);

    [Fact]
    public async Task ASignedUpdateIsFoundDownloadedAppliedAndUndone()
    {
        string program = Path.Combine(_dir, "program");
        Directory.CreateDirectory(Path.Combine(program, "llama"));
        File.WriteAllText(Path.Combine(program, "app.dll"), "app 1.0");
        File.WriteAllText(Path.Combine(program, "llama", "server.exe"), "server 1");
        var installed = Installed();
        File.WriteAllText(Path.Combine(program, UpdateManifest.LocalFile), installed.ToJson());
        var (latest, zip) = Latest();
        var json = Encoding.UTF8.GetBytes(latest.ToJson());
        using var host = new UpdateHost(new()
        {
            ["update.json"] = json,
            ["update.json.sig"] = Encoding.ASCII.GetBytes(ManifestSignature.Sign(json, _key)),
            ["app.zip"] = zip,
        });

        var found = await new UpdateChecker(_http, [host.Source("local")], publicKey: PublicKey).FetchAsync(default);
        Assert.Equal("1.1.0", found!.Manifest.Version);
        var needed = UpdateDiff.Needed(installed, found.Manifest);
        var files = await Downloader().PrepareAsync(found.Manifest, needed, [found.Source], null, default);
        File.WriteAllText(Path.Combine(files, UpdateManifest.LocalFile), found.Manifest.ToJson());
        var plan = UpdatePlan.For(installed, found.Manifest, program, files, null);

        UpdateApplier.Apply(plan);
        Assert.Equal("app 1.1", File.ReadAllText(Path.Combine(program, "app.dll")));
        Assert.Equal("1.1.0", UpdateManifest.Parse(File.ReadAllText(Path.Combine(program, UpdateManifest.LocalFile))).Version);

        UpdateApplier.Undo(plan);
        Assert.Equal("app 1.0", File.ReadAllText(Path.Combine(program, "app.dll")));
        Assert.Equal("server 1", File.ReadAllText(Path.Combine(program, "llama", "server.exe")));
        Assert.Equal("1.0.0", UpdateManifest.Parse(File.ReadAllText(Path.Combine(program, UpdateManifest.LocalFile))).Version);
    }

    [Fact]
    public async Task AManifestNotSignedByTheKeyIsRefused()
    {
        var json = Encoding.UTF8.GetBytes(Latest().Item1.ToJson());
        var signature = Encoding.ASCII.GetBytes(ManifestSignature.Sign(json, _key));
        var altered = Encoding.UTF8.GetBytes(Latest().Item1.ToJson().Replace("1.1.0", "1.1.1"));
        using var tampered = new UpdateHost(new() { ["update.json"] = altered, ["update.json.sig"] = signature });
        using var signed = new UpdateHost(new() { ["update.json"] = json, ["update.json.sig"] = signature });

        // Bytes changed after signing, and the program's own key against the test's signature.
        Assert.Null(await new UpdateChecker(_http, [tampered.Source("t")], publicKey: PublicKey).FetchAsync(default));
        Assert.Null(await new UpdateChecker(_http, [signed.Source("s")]).FetchAsync(default));
    }

    [Fact]
    public async Task APackageWithTheWrongHashIsRefusedAndTheNextSourceTried()
    {
        var (latest, zip) = Latest();
        var needed = UpdateDiff.Needed(Installed(), latest);
        using var bad = new UpdateHost(new() { ["app.zip"] = Zip("app.dll", "app 6.6") });
        using var good = new UpdateHost(new() { ["app.zip"] = zip });

        await Assert.ThrowsAsync<UpdateDownloadException>(() => Downloader().PrepareAsync(latest, needed, [bad.Source("bad")], null, default));
        Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "staging", "1.1.0", "packages")));

        // A source that fails is tried three times before the next; one with a wrong file once.
        using var gone = new UpdateHost(new());
        var files = await Downloader().PrepareAsync(latest, needed, [gone.Source("gone"), bad.Source("bad"), good.Source("good")], null, default);
        Assert.Equal("app 1.1", File.ReadAllText(Path.Combine(files, "app.dll")));
        Assert.Equal(3, gone.Requests.Count);
        Assert.Equal(2, bad.Requests.Count);
        Assert.Single(good.Requests);
    }

    [Fact]
    public void TheDiffTakesOnlyChangedComponentsAndDroppedFiles()
    {
        var installed = new UpdateManifest("1.0.0", "",
            [ComponentOf("app", null, FileOf("app.dll", "a"), FileOf("ui.dll", "u")), ComponentOf("llama", null, FileOf("server.exe", "s")),
             ComponentOf("old", null, FileOf("old.dll", "o"))]);
        var latest = new UpdateManifest("1.1.0", "",
            [ComponentOf("app", null, FileOf("app.dll", "a2"), FileOf("ui.dll", "u")), ComponentOf("llama", null, FileOf("server.exe", "s")),
             ComponentOf("new", null, FileOf("new.dll", "n"))]);

        Assert.Equal(["app", "new"], UpdateDiff.Needed(installed, latest).Select(c => c.Name));
        Assert.Equal(["app.dll", "new.dll", "old.dll"], UpdateDiff.Changes(installed, latest).Select(c => c.Path));
        Assert.Null(UpdateDiff.Changes(installed, latest)[^1].New);
    }
}

// Serves fixed files over HTTP on 127.0.0.1 at an ephemeral port; anything else is a 404.
sealed class UpdateHost : IDisposable
{
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    readonly Dictionary<string, byte[]> _files;
    public readonly List<string> Requests = [];

    public UpdateHost(Dictionary<string, byte[]> files)
    {
        _files = files;
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    string Prefix => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";

    public UpdateSource Source(string id) => new(id, Prefix + "update.json", p => Prefix + p.File);

    async Task ServeAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
            _ = Task.Run(() => AnswerAsync(client));
        }
    }

    async Task AnswerAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        var name = (await reader.ReadLineAsync())!.Split(' ')[1].TrimStart('/').Split('?')[0];
        while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
        lock (Requests) Requests.Add(name);
        var body = _files.GetValueOrDefault(name);
        var head = body is null ? "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n" : $"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\n";
        try
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head + "Connection: close\r\n\r\n"));
            if (body is not null) await stream.WriteAsync(body);
        }
        catch (IOException) { }
    }

    public void Dispose() => _listener.Stop();
}
