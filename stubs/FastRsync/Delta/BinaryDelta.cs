// Stand-in for the FastRsync package (not served here), written from the agent's calls.
//
// Delta format (little-endian): "FRDL", version 1, hash algorithm name, expected basis length
// (int64), expected basis hash (length-prefixed bytes), then commands: 'C' offset (int64) length
// (int64) copies from the basis, 'D' length (int32) bytes inserts new data, 'E' ends the delta.
using System.Text;
using FastRsync.Core;
using FastRsync.Diagnostics;
using FastRsync.Hash;

namespace FastRsync.Delta;

/// <summary>Receives a delta: the basis it applies to, then copy and data commands in output order.</summary>
public interface IDeltaWriter
{
    void WriteMetadata(IHashAlgorithm hashAlgorithm, long basisLength, byte[] basisHash);
    void WriteCopyCommand(long offset, long length);
    void WriteDataCommand(byte[] buffer, int offset, int count);
    void Finish();
}

internal static class DeltaFormat
{
    internal static ReadOnlySpan<byte> Magic => "FRDL"u8;
    internal const byte Version = 1;
    internal const byte Copy = (byte)'C', Data = (byte)'D', End = (byte)'E';
}

/// <summary>Writes a delta in the binary format through a buffer of <c>bufferSize</c> bytes; the caller keeps owning the stream.</summary>
public sealed class BinaryDeltaWriter(Stream output, int bufferSize) : IDeltaWriter
{
    private readonly BinaryWriter _writer = new(new BufferedStream(output, bufferSize), Encoding.UTF8, leaveOpen: true);

    public void WriteMetadata(IHashAlgorithm hashAlgorithm, long basisLength, byte[] basisHash)
    {
        _writer.Write(DeltaFormat.Magic);
        _writer.Write(DeltaFormat.Version);
        _writer.Write(hashAlgorithm.Name);
        _writer.Write(basisLength);
        _writer.Write((byte)basisHash.Length);
        _writer.Write(basisHash);
    }

    public void WriteCopyCommand(long offset, long length)
    {
        _writer.Write(DeltaFormat.Copy);
        _writer.Write(offset);
        _writer.Write(length);
    }

    public void WriteDataCommand(byte[] buffer, int offset, int count)
    {
        _writer.Write(DeltaFormat.Data);
        _writer.Write(count);
        _writer.Write(buffer, offset, count);
    }

    public void Finish()
    {
        _writer.Write(DeltaFormat.End);
        _writer.Flush();
    }
}

/// <summary>Reads a delta written by <see cref="BinaryDeltaWriter"/>, reporting progress through the delta stream.</summary>
public sealed class BinaryDeltaReader(Stream input, IProgress<ProgressReport>? progress)
{
    private readonly BinaryReader _reader = new(input, Encoding.UTF8, leaveOpen: true);

    internal (IHashAlgorithm Hash, long BasisLength, byte[] BasisHash) ReadMetadata()
    {
        if (!_reader.ReadBytes(4).AsSpan().SequenceEqual(DeltaFormat.Magic) || _reader.ReadByte() != DeltaFormat.Version)
            throw new InvalidDataException("Not a delta file.");
        var hash = SupportedAlgorithms.Hashing.Create(_reader.ReadString());
        var basisLength = _reader.ReadInt64();
        return (hash, basisLength, _reader.ReadBytes(_reader.ReadByte()));
    }

    /// <summary>Hands each command to <paramref name="copy"/> (offset, length) or <paramref name="data"/> (buffer, count) until the end command.</summary>
    internal void ReadCommands(Action<long, long> copy, Action<byte[], int> data)
    {
        var buffer = new byte[81920];
        for (var command = _reader.ReadByte(); command != DeltaFormat.End; command = _reader.ReadByte())
        {
            if (command == DeltaFormat.Copy)
                copy(_reader.ReadInt64(), _reader.ReadInt64());
            else if (command == DeltaFormat.Data)
                for (var remaining = _reader.ReadInt32(); remaining > 0;)
                {
                    var count = Math.Min(remaining, buffer.Length);
                    input.ReadExactly(buffer, 0, count);
                    data(buffer, count);
                    remaining -= count;
                }
            else
                throw new InvalidDataException($"Unknown delta command 0x{command:x2}.");
            if (progress is not null && input.CanSeek)
                progress.Report(new ProgressReport(ProgressOperationType.ApplyingDelta, input.Position, input.Length));
        }
    }
}
