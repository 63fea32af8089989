using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Crypto;

/// <summary>
/// The receipt of one encrypted (TBE) wire form: whose folder and lineage it belongs to, its frame
/// size, plaintext and wire lengths, the wire's SHA-256, and the nonce of every frame. With the
/// folder key and the same plaintext the exact wire bytes can be produced again, which is what an
/// encrypted delta is built against.
/// </summary>
public sealed class TbeFrameManifest
{
    private const byte FormatVersion = 1;
    private static ReadOnlySpan<byte> Magic => "TBFM"u8;

    public TbeFrameManifest(string folderId, string lineageId, int frameSize, long plaintextLength, long wireLength,
        string wireSha256, IReadOnlyList<byte[]> frameNonces)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frameSize);
        if (frameNonces.Any(nonce => nonce.Length != TbeLineage.NonceSize))
            throw new ArgumentException("Every frame nonce must be 12 bytes.", nameof(frameNonces));
        FolderId = folderId;
        LineageId = lineageId;
        FrameSize = frameSize;
        PlaintextLength = plaintextLength;
        WireLength = wireLength;
        WireSha256 = wireSha256;
        FrameNonces = frameNonces;
    }

    public string FolderId { get; }
    public string LineageId { get; }
    public int FrameSize { get; }
    public long PlaintextLength { get; }
    public long WireLength { get; }
    /// <summary>Lowercase hex SHA-256 of the wire bytes.</summary>
    public string WireSha256 { get; }
    public IReadOnlyList<byte[]> FrameNonces { get; }

    public byte[] Serialize()
    {
        var folder = Encoding.UTF8.GetBytes(FolderId);
        var lineage = Encoding.UTF8.GetBytes(LineageId);
        using var output = new MemoryStream();
        using var writer = new BinaryWriter(output);
        writer.Write(Magic);
        writer.Write(FormatVersion);
        writer.Write(checked((ushort)folder.Length));
        writer.Write(folder);
        writer.Write(checked((ushort)lineage.Length));
        writer.Write(lineage);
        writer.Write(FrameSize);
        writer.Write(PlaintextLength);
        writer.Write(WireLength);
        writer.Write(Convert.FromHexString(WireSha256));
        writer.Write(FrameNonces.Count);
        foreach (var nonce in FrameNonces) writer.Write(nonce);
        writer.Flush();
        return output.ToArray();
    }

    /// <summary>The manifest these bytes hold, or null when they are not a whole, consistent one.</summary>
    public static TbeFrameManifest? TryDeserialize(ReadOnlySpan<byte> data)
    {
        try
        {
            if (!data.StartsWith(Magic) || data[Magic.Length] != FormatVersion) return null;
            var offset = Magic.Length + 1;
            var folderId = ReadText(data, ref offset);
            var lineageId = ReadText(data, ref offset);
            var frameSize = BinaryPrimitives.ReadInt32LittleEndian(data[offset..]); offset += 4;
            var plaintextLength = BinaryPrimitives.ReadInt64LittleEndian(data[offset..]); offset += 8;
            var wireLength = BinaryPrimitives.ReadInt64LittleEndian(data[offset..]); offset += 8;
            var wireSha256 = Convert.ToHexStringLower(data.Slice(offset, 32)); offset += 32;
            var frames = BinaryPrimitives.ReadInt32LittleEndian(data[offset..]); offset += 4;
            if (frameSize <= 0 || plaintextLength < 0 || frames != TbeLineage.FrameCount(plaintextLength, frameSize)
                || data.Length - offset != (long)frames * TbeLineage.NonceSize
                || wireLength != PayloadCipher.CiphertextLength(plaintextLength, frameSize))
                return null;
            var nonces = new byte[frames][];
            for (var i = 0; i < frames; i++) nonces[i] = data.Slice(offset + i * TbeLineage.NonceSize, TbeLineage.NonceSize).ToArray();
            return new TbeFrameManifest(folderId, lineageId, frameSize, plaintextLength, wireLength, wireSha256, nonces);
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    private static string ReadText(ReadOnlySpan<byte> data, ref int offset)
    {
        var length = BinaryPrimitives.ReadUInt16LittleEndian(data[offset..]);
        var text = Encoding.UTF8.GetString(data.Slice(offset + 2, length));
        offset += 2 + length;
        return text;
    }
}

/// <summary>
/// The TBE frame layout (<see cref="PayloadCipher"/>): a 10-byte header ("TBE1", version, frame
/// size, reserved) and one frame per plaintext slice of up to frame-size bytes: final flag, index,
/// plaintext length, 12-byte nonce, 12-byte AES-GCM tag, ciphertext. Each frame authenticates the
/// folder id and its own index and finality, so frames cannot move between folders or positions.
/// </summary>
public static class TbeLineage
{
    public const int NonceSize = 12;
    public const int TagSize = 12;
    private const byte HeaderVersion = 1;

    /// <summary>A fresh lineage id (32 lowercase hex digits).</summary>
    public static string NewLineageId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    public static int FrameCount(long plaintextLength, int frameSize)
        => (int)Math.Max(1, plaintextLength / frameSize + (plaintextLength % frameSize == 0 ? 0 : 1));

    /// <summary>
    /// Writes the wire form the manifest describes again, from the plaintext, the folder key and
    /// the manifest's nonces, and checks it: true only when length and SHA-256 equal the manifest's.
    /// </summary>
    public static bool TryReconstructWire(TbeFrameManifest manifest, Stream plaintext, Stream wire, ReadOnlySpan<byte> key, string folderId)
    {
        if (!string.Equals(manifest.FolderId, folderId, StringComparison.Ordinal) || plaintext.Length != manifest.PlaintextLength)
            return false;
        using var aes = new AesGcm(key, TagSize);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var folder = Encoding.UTF8.GetBytes(folderId);
        Span<byte> header = stackalloc byte[PayloadCipher.HeaderSize];
        header.Clear();
        PayloadCipher.Magic.CopyTo(header);
        header[4] = HeaderVersion;
        BinaryPrimitives.WriteInt32LittleEndian(header[5..], manifest.FrameSize);
        Emit(header);

        var slice = new byte[manifest.FrameSize];
        var sealedSlice = new byte[manifest.FrameSize];
        var frameHeader = new byte[PayloadCipher.FrameOverhead];
        var associated = new byte[folder.Length + 5];
        folder.CopyTo(associated, 0);
        long written = header.Length;
        for (var index = 0; index < manifest.FrameNonces.Count; index++)
        {
            var length = plaintext.ReadAtLeast(slice, manifest.FrameSize, throwOnEndOfStream: false);
            var final = index == manifest.FrameNonces.Count - 1;
            if (!final && length != manifest.FrameSize) return false;
            associated[folder.Length] = final ? (byte)1 : (byte)0;
            BinaryPrimitives.WriteUInt32LittleEndian(associated.AsSpan(folder.Length + 1), (uint)index);
            var nonce = manifest.FrameNonces[index];
            frameHeader[0] = associated[folder.Length];
            BinaryPrimitives.WriteUInt32LittleEndian(frameHeader.AsSpan(1), (uint)index);
            BinaryPrimitives.WriteInt32LittleEndian(frameHeader.AsSpan(5), length);
            nonce.CopyTo(frameHeader, 9);
            aes.Encrypt(nonce, slice.AsSpan(0, length), sealedSlice.AsSpan(0, length), frameHeader.AsSpan(9 + NonceSize, TagSize), associated);
            Emit(frameHeader);
            Emit(sealedSlice.AsSpan(0, length));
            written += frameHeader.Length + length;
        }
        return written == manifest.WireLength
               && string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), manifest.WireSha256, StringComparison.OrdinalIgnoreCase);

        void Emit(ReadOnlySpan<byte> bytes)
        {
            wire.Write(bytes);
            hash.AppendData(bytes);
        }
    }
}
