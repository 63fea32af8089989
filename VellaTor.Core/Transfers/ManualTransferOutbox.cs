/*
 * Stages outgoing transfer payloads in per-transfer folders and converts them to and from TBE1
 * framing. Register and ReleaseAsync keep a "refs" file of client batch ids, and IsReferenced
 * reads it; the folder with its wire file is removed once the last id is released. EncryptAsync
 * streams a seekable source through AES-GCM one frame at a time and hashes every byte it writes,
 * so the returned SHA-256 describes the wire file exactly. DecryptAsync reads that layout back,
 * checking the header, frame order, each tag and that nothing follows the final frame.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.Transfers;

/// <summary>
/// Sender staging shared by the own-device and contact batch clients: one folder per transfer
/// holding the TBE1 wire file and a "refs" file naming the client batch ids that still use it.
/// </summary>
public static class ManualTransferOutbox
{
    /// <summary>
    /// A fresh random nonce of this size is drawn for every frame and stored in its frame header.
    /// </summary>
    private const int NonceSize = 12;
    /// <summary>
    /// Both EncryptAsync and DecryptAsync build AesGcm with this tag size, so it must match across
    /// them.
    /// </summary>
    private const int TagSize = 12;

    public static void Register(string itemDir, string clientBatchId)
    {
        var refs = Path.Combine(Directory.CreateDirectory(itemDir).FullName, "refs");
        // With no refs file yet, the list starts empty.
        var current = File.Exists(refs) ? File.ReadAllLines(refs) : [];
        // An id already listed is not appended again, so one ReleaseAsync call fully drops that
        // batch.
        if (!current.Contains(clientBatchId)) File.WriteAllLines(refs, current.Append(clientBatchId));
    }

    /// <summary>Drops one batch's reference; staging nobody references any more is deleted.</summary>
    public static async Task ReleaseAsync(string itemDir, string clientBatchId, CancellationToken ct)
    {
        var refs = Path.Combine(itemDir, "refs");
        // Blank lines and every line equal to the released id are removed; with no refs file,
        // nothing is left.
        var left = File.Exists(refs) ? (await File.ReadAllLinesAsync(refs, ct)).Where(id => id.Length > 0 && id != clientBatchId).ToArray() : [];
        // When no ids remain, the whole folder, wire file included, is deleted; a missing folder
        // is left alone.
        if (left.Length > 0) await File.WriteAllLinesAsync(refs, left, ct);
        else if (Directory.Exists(itemDir)) Directory.Delete(itemDir, recursive: true);
    }

    public static bool IsReferenced(string itemDir)
    {
        var refs = Path.Combine(itemDir, "refs");
        // A refs file holding only blank lines counts as unreferenced.
        return File.Exists(refs) && File.ReadAllLines(refs).Any(line => line.Length > 0);
    }

    public static async Task<(long Length, string Hash)> HashFileAsync(string path, CancellationToken ct)
    {
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous);
        return (file.Length, ManualTransferE2eProtocol.Hex(await SHA256.HashDataAsync(file, ct)));
    }

    /// <summary>
    /// Encrypts a source into TBE1 framing (PayloadCipher): header magic|version|0|frame size, then per
    /// frame final flag, index, length, nonce(12), tag(12) and the AES-GCM ciphertext; the associated
    /// data is the transfer id, the final flag and the index. Returns the wire length and SHA-256 hex.
    /// </summary>
    public static async Task<(long Length, string Hash)> EncryptAsync(Stream source, string wirePath, ReadOnlyMemory<byte> key, string transferId, CancellationToken ct)
    {
        var frameSize = PayloadCipher.DefaultFrameSize;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var wire = new FileStream(wirePath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous);
        var header = new byte[PayloadCipher.HeaderSize];
        PayloadCipher.Magic.CopyTo(header);
        // Byte 4 holds version 1 and bytes 5 to 8 the little-endian frame size, matching the
        // checks in DecryptAsync.
        header[4] = 1;
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(5), frameSize);
        await EmitAsync(header);
        using var aes = new AesGcm(key.Span, TagSize);
        var id = Encoding.UTF8.GetBytes(transferId);
        // Associated data is the UTF-8 transfer id, then one final-flag byte, then the four-byte
        // index, so a frame moved to another position or transfer fails to authenticate.
        var associated = new byte[id.Length + 5];
        id.CopyTo(associated, 0);
        var slice = new byte[frameSize];
        var sealedSlice = new byte[frameSize];
        var frameHeader = new byte[PayloadCipher.FrameOverhead];
        // Frame count is the length divided by frame size, rounded up. With frame size 4, length
        // 10 gives 2 + 1 = 3 frames, length 8 gives 2, and an empty source gives 1 empty final
        // frame.
        var frames = (int)Math.Max(1, source.Length / frameSize + (source.Length % frameSize == 0 ? 0 : 1));
        for (var index = 0; index < frames; index++)
        {
            var length = await source.ReadAtLeastAsync(slice, frameSize, throwOnEndOfStream: false, ct);
            var final = index == frames - 1;
            // Only the last frame may be short; a short earlier read means the source shrank after
            // its length was taken.
            if (!final && length != frameSize) throw new IOException("Source changed during encryption.");
            associated[id.Length] = final ? (byte)1 : (byte)0;
            BinaryPrimitives.WriteUInt32LittleEndian(associated.AsSpan(id.Length + 1), (uint)index);
            frameHeader[0] = associated[id.Length];
            BinaryPrimitives.WriteUInt32LittleEndian(frameHeader.AsSpan(1), (uint)index);
            BinaryPrimitives.WriteInt32LittleEndian(frameHeader.AsSpan(5), length);
            // Frame header layout: byte 0 final flag, bytes 1 to 4 index, 5 to 8 length, then the
            // nonce, then the tag that Encrypt fills in below.
            RandomNumberGenerator.Fill(frameHeader.AsSpan(9, NonceSize));
            aes.Encrypt(frameHeader.AsSpan(9, NonceSize), slice.AsSpan(0, length), sealedSlice.AsSpan(0, length),
                frameHeader.AsSpan(9 + NonceSize, TagSize), associated);
            await EmitAsync(frameHeader);
            await EmitAsync(sealedSlice.AsMemory(0, length));
        }
        // A source that grew would leave unread bytes, which this check catches.
        if (source.Position != source.Length) throw new IOException("Source changed during encryption.");
        return (wire.Length, ManualTransferE2eProtocol.Hex(hash.GetHashAndReset()));

        // Writes and hashes in one step, so the hash covers exactly the bytes on disk in the same
        // order.
        async Task EmitAsync(ReadOnlyMemory<byte> bytes)
        {
            hash.AppendData(bytes.Span);
            await wire.WriteAsync(bytes, ct);
        }
    }

    /// <summary>
    /// Opens a TBE1 wire file written by <see cref="EncryptAsync"/> into <paramref name="plainPath"/>;
    /// throws <see cref="CryptographicException"/> or <see cref="InvalidDataException"/> when a frame does not authenticate.
    /// </summary>
    public static async Task<long> DecryptAsync(string wirePath, string plainPath, ReadOnlyMemory<byte> key, string transferId, CancellationToken ct)
    {
        await using var wire = new FileStream(wirePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous);
        await using var plain = new FileStream(plainPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous);
        var header = new byte[PayloadCipher.HeaderSize];
        await wire.ReadExactlyAsync(header, ct);
        var frameSize = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(5));
        // Capping the frame size at DefaultFrameSize bounds the two buffers allocated from it.
        if (!PayloadCipher.LooksEncrypted(header) || header[4] != 1 || frameSize <= 0 || frameSize > PayloadCipher.DefaultFrameSize)
            throw new InvalidDataException("Not a TBE1 payload.");
        using var aes = new AesGcm(key.Span, TagSize);
        var id = Encoding.UTF8.GetBytes(transferId);
        var associated = new byte[id.Length + 5];
        id.CopyTo(associated, 0);
        var frameHeader = new byte[PayloadCipher.FrameOverhead];
        var sealedSlice = new byte[frameSize];
        var slice = new byte[frameSize];
        long written = 0;
        // Only a frame flagged final ends the loop; a truncated file makes ReadExactlyAsync throw
        // instead.
        for (uint index = 0; ; index++)
        {
            await wire.ReadExactlyAsync(frameHeader, ct);
            var final = frameHeader[0] == 1;
            var length = BinaryPrimitives.ReadInt32LittleEndian(frameHeader.AsSpan(5));
            // The stored index must equal the running counter, and the length must fit the
            // buffers.
            if (BinaryPrimitives.ReadUInt32LittleEndian(frameHeader.AsSpan(1)) != index || length < 0 || length > frameSize)
                throw new InvalidDataException("TBE1 frame out of order.");
            await wire.ReadExactlyAsync(sealedSlice.AsMemory(0, length), ct);
            // The flag is taken from the frame itself and the index from the counter, so a
            // tampered flag fails Decrypt.
            associated[id.Length] = frameHeader[0];
            BinaryPrimitives.WriteUInt32LittleEndian(associated.AsSpan(id.Length + 1), index);
            aes.Decrypt(frameHeader.AsSpan(9, NonceSize), sealedSlice.AsSpan(0, length), frameHeader.AsSpan(9 + NonceSize, TagSize),
                slice.AsSpan(0, length), associated);
            // Plaintext is written frame by frame; a later frame that fails leaves the earlier
            // frames already in plainPath.
            await plain.WriteAsync(slice.AsMemory(0, length), ct);
            written += length;
            if (final) break;
        }
        // Bytes after the final frame are not part of the payload.
        if (wire.Position != wire.Length) throw new InvalidDataException("TBE1 trailing bytes.");
        // The total counts plaintext bytes only, without header or frame overhead.
        return written;
    }
}
