/*
 * Writes a 16 kHz mono 16-bit WAV file incrementally. The constructor writes a header that claims
 * no data, and Write appends raw PCM and counts its bytes. Dispose pads the data, rewrites the
 * header with the final length and closes the stream. FileShare.Read lets others open the file
 * while recording goes on.
 */
namespace Weldevo.Core.Audio;

using System;
using System.Buffers.Binary;
using System.IO;

/// <summary>
/// Streams live PCM to disk while the recording is still in progress and patches the size fields up on dispose.
/// </summary>
public sealed class WavWriter : IDisposable
{
    private readonly FileStream _stream;

    private long _dataLength;

    private bool _disposed;

    public WavWriter(string path)
    {
        _stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        Span<byte> header = stackalloc byte[44];
        WavFile.WriteHeader(header, 1, WavFile.PipelineSampleRate, 16, 0);
        _stream.Write(header);
    }

    public long DataLength => _dataLength;

    public void Write(ReadOnlySpan<byte> pcm16Mono)
    {
        _stream.Write(pcm16Mono);
        _dataLength += pcm16Mono.Length;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // RIFF chunks are word-aligned; a one-sample recording is an odd data length and a reader that trusts the header will walk past the end.
        if ((_dataLength & 1) != 0)
        {
            _stream.WriteByte(0);
        }

        Span<byte> header = stackalloc byte[44];
        // Records the unpadded length, matching what WavFile.Build writes.
        WavFile.WriteHeader(header, 1, WavFile.PipelineSampleRate, 16, _dataLength);
        _stream.Position = 0;
        _stream.Write(header);
        _stream.Dispose();
    }
}
