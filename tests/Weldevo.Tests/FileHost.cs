/*
 * Serves byte arrays by file name over plain HTTP on loopback so download code can be tested
 * without a network. The constructor starts listening and an accept loop, and each connection is
 * answered once on its own task and then closed. A single "bytes=from-" or "bytes=from-to" range
 * gets a 206 reply.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Weldevo.Tests;

// A download host on 127.0.0.1 (an ephemeral port) serving files by name, with byte ranges; any
// other name is a 404. Requests records "name range" for every request it answers.
sealed class FileHost : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port; Url reads the chosen one back.
    /// </summary>
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    readonly Dictionary<string, byte[]> _files;
    /// <summary>
    /// Answers run concurrently, so additions are made under a lock on the list itself.
    /// </summary>
    public readonly List<string> Requests = [];

    public FileHost(Dictionary<string, byte[]> files)
    {
        _files = files;
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url(string file) => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/{file}";

    async Task ServeAsync()
    {
        while (true)
        {
            TcpClient client;
            // Stop in Dispose makes the pending accept throw, which ends the loop.
            try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
            _ = Task.Run(() => AnswerAsync(client));
        }
    }

    async Task AnswerAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        // From "GET /asr.bin?x=1 HTTP/1.1", the second token loses its slash and query, giving
        // "asr.bin".
        var name = (await reader.ReadLineAsync())!.Split(' ')[1].TrimStart('/').Split('?')[0];
        string? range = null;
        // Headers are read up to the blank line; only Range is kept.
        for (string? line; !string.IsNullOrEmpty(line = await reader.ReadLineAsync());)
            if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase)) range = line[6..].Trim();
        // With no range the entry ends in a space, as in "vad.bin ".
        lock (Requests) Requests.Add(name + " " + range);

        if (!_files.TryGetValue(name, out var body))
        {
            await Write(stream, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n", default);
            return;
        }
        long from = 0, to = body.Length - 1;
        if (range is not null)
        {
            // "bytes=1000000-" splits into "1000000" and "", so the end stays at the last byte.
            var parts = range["bytes=".Length..].Split('-');
            from = long.Parse(parts[0]);
            if (parts[1].Length > 0) to = long.Parse(parts[1]);
        }
        // Worked range: a 2500000-byte body with "bytes=1000000-" gives Content-Range bytes
        // 1000000-2499999/2500000 and Content-Length 1500000.
        var head = range is null
            ? $"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\n"
            : $"HTTP/1.1 206 Partial Content\r\nContent-Range: bytes {from}-{to}/{body.Length}\r\nContent-Length: {to - from + 1}\r\n";
        await Write(stream, head, body.AsMemory((int)from, (int)(to - from + 1)));
    }

    static async Task Write(NetworkStream stream, string head, ReadOnlyMemory<byte> body)
    {
        try
        {
            // Connection: close tells the client not to reuse the connection, which is disposed
            // after this reply.
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head + "Connection: close\r\n\r\n"));
            await stream.WriteAsync(body);
        }
        catch (IOException) { }
    }

    public void Dispose() => _listener.Stop();
}
