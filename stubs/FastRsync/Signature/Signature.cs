// Stand-in for the FastRsync package (not served here), written from the agent's calls.
//
// Signature format (little-endian): "FRSG", version 1, hash algorithm name, rolling checksum name,
// block size (int32), basis length (int64), basis hash (length-prefixed bytes), then one record a
// block: length (uint16), rolling checksum (uint32), strong hash (length-prefixed bytes); the
// stream ends after the last block.
using System.Text;
using FastRsync.Core;
using FastRsync.Diagnostics;
using FastRsync.Hash;

namespace FastRsync.Signature;

internal sealed record BlockSignature(long Offset, int Length, uint Checksum, byte[] Hash);

internal sealed record SignatureData(IHashAlgorithm Hash, IRollingChecksum Rolling, int BlockSize,
    long BasisLength, byte[] BasisHash, IReadOnlyList<BlockSignature> Blocks);

internal static class SignatureFormat
{
    internal static ReadOnlySpan<byte> Magic => "FRSG"u8;
    internal const byte Version = 1;
}

/// <summary>Builds the block signature of a basis file: a rolling checksum and a strong hash per block.</summary>
public sealed class SignatureBuilder(IHashAlgorithm hashAlgorithm, IRollingChecksum rollingChecksum)
{
    private const int BlockSize = 2048;

    /// <summary>Reads <paramref name="basis"/> (seekable) twice: once for its whole-file hash, once block by block.</summary>
    public void Build(Stream basis, SignatureWriter writer)
    {
        var start = basis.Position;
        var basisHash = hashAlgorithm.ComputeHash(basis);
        var basisLength = basis.Position - start;
        basis.Position = start;
        writer.WriteHeader(hashAlgorithm, rollingChecksum, BlockSize, basisLength, basisHash);
        var block = new byte[BlockSize];
        int read;
        while ((read = basis.ReadAtLeast(block, BlockSize, throwOnEndOfStream: false)) > 0)
        {
            var span = block.AsSpan(0, read);
            writer.WriteBlock((ushort)read, rollingChecksum.Calculate(span), hashAlgorithm.ComputeHash(span));
        }
        writer.Flush();
    }
}

/// <summary>Writes a signature to a stream the caller keeps owning.</summary>
public sealed class SignatureWriter(Stream output)
{
    private readonly BinaryWriter _writer = new(output, Encoding.UTF8, leaveOpen: true);

    internal void WriteHeader(IHashAlgorithm hash, IRollingChecksum rolling, int blockSize, long basisLength, byte[] basisHash)
    {
        _writer.Write(SignatureFormat.Magic);
        _writer.Write(SignatureFormat.Version);
        _writer.Write(hash.Name);
        _writer.Write(rolling.Name);
        _writer.Write(blockSize);
        _writer.Write(basisLength);
        _writer.Write((byte)basisHash.Length);
        _writer.Write(basisHash);
    }

    internal void WriteBlock(ushort length, uint checksum, byte[] hash)
    {
        _writer.Write(length);
        _writer.Write(checksum);
        _writer.Write((byte)hash.Length);
        _writer.Write(hash);
    }

    internal void Flush() => _writer.Flush();
}

/// <summary>Reads a signature written by <see cref="SignatureWriter"/> from a seekable stream, reporting progress through it.</summary>
public sealed class SignatureReader(Stream input, IProgress<ProgressReport>? progress)
{
    internal SignatureData ReadSignature()
    {
        using var reader = new BinaryReader(input, Encoding.UTF8, leaveOpen: true);
        try
        {
            if (!reader.ReadBytes(4).AsSpan().SequenceEqual(SignatureFormat.Magic) || reader.ReadByte() != SignatureFormat.Version)
                throw new InvalidDataException("Not a signature file.");
            var hash = SupportedAlgorithms.Hashing.Create(reader.ReadString());
            var rolling = SupportedAlgorithms.Checksum.Create(reader.ReadString());
            var blockSize = reader.ReadInt32();
            var basisLength = reader.ReadInt64();
            var basisHash = reader.ReadBytes(reader.ReadByte());
            if (blockSize is < 1 or > ushort.MaxValue || basisLength < 0)
                throw new InvalidDataException("Signature header is corrupt.");
            var blocks = new List<BlockSignature>();
            long offset = 0;
            var total = input.Length;
            while (input.Position < total)
            {
                var length = reader.ReadUInt16();
                var checksum = reader.ReadUInt32();
                blocks.Add(new BlockSignature(offset, length, checksum, reader.ReadBytes(reader.ReadByte())));
                offset += length;
                if (blocks.Count % 4096 == 0) progress?.Report(new ProgressReport(ProgressOperationType.ReadingSignature, input.Position, total));
            }
            if (offset != basisLength)
                throw new InvalidDataException("Signature blocks do not cover the basis.");
            progress?.Report(new ProgressReport(ProgressOperationType.ReadingSignature, total, total));
            return new SignatureData(hash, rolling, blockSize, basisLength, basisHash, blocks);
        }
        catch (EndOfStreamException ex)
        {
            throw new InvalidDataException("Signature file is truncated.", ex);
        }
    }
}
