using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Transfers;

/// <summary>
/// Share-link encryption, version 1: the file is sealed in 64 KiB chunks with AES-256-GCM under the
/// link's 32-byte key. Chunk i uses the link's 8-byte nonce prefix followed by i (big-endian) and is
/// bound to the file name, the plain length, the content hash, its index and whether it is the last.
/// The wire form is the chunks' ciphertext and tag in order; its size and SHA-256 name the upload.
/// </summary>
public static class ShareLinkE2eProtocol
{
    public const int Version = 1;
    public const int ChunkSize = 64 * 1024;
    private const int TagSize = 16;

    public sealed record Output(long WireSizeBytes, string WireHash);

    /// <summary>
    /// Seals exactly <paramref name="plainLength"/> bytes of <paramref name="source"/> into
    /// <paramref name="destination"/>; a shorter or longer source throws.
    /// </summary>
    public static async Task<Output> EncryptAsync(
        Stream source, Stream destination, string fileName, long plainLength, string contentHash,
        ReadOnlyMemory<byte> key, ReadOnlyMemory<byte> noncePrefix, CancellationToken cancellationToken)
    {
        if (key.Length != 32) throw new ArgumentException("A share-link key is 32 bytes.", nameof(key));
        if (noncePrefix.Length != 8) throw new ArgumentException("A share-link nonce prefix is 8 bytes.", nameof(noncePrefix));
        ArgumentOutOfRangeException.ThrowIfNegative(plainLength);
        using var aes = new AesGcm(key.Span, TagSize);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var plain = new byte[ChunkSize];
        var sealedChunk = new byte[ChunkSize + TagSize];
        var nonce = new byte[12];
        noncePrefix.Span.CopyTo(nonce);
        long remaining = plainLength, wire = 0;
        uint index = 0;
        try
        {
            // An empty file is one empty chunk, so every link carries at least one tag.
            do
            {
                var size = (int)Math.Min(ChunkSize, remaining);
                await source.ReadExactlyAsync(plain.AsMemory(0, size), cancellationToken).ConfigureAwait(false);
                remaining -= size;
                BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8), index);
                var context = Encoding.UTF8.GetBytes(
                    $"vellator/share-link/v{Version}|{fileName}|{plainLength}|{contentHash.ToLowerInvariant()}|{index}|{(remaining == 0 ? 1 : 0)}");
                aes.Encrypt(nonce, plain.AsSpan(0, size), sealedChunk.AsSpan(0, size), sealedChunk.AsSpan(size, TagSize), context);
                await destination.WriteAsync(sealedChunk.AsMemory(0, size + TagSize), cancellationToken).ConfigureAwait(false);
                hash.AppendData(sealedChunk, 0, size + TagSize);
                wire += size + TagSize;
                index++;
            }
            while (remaining > 0);
            if (await source.ReadAsync(plain.AsMemory(0, 1), cancellationToken).ConfigureAwait(false) != 0)
                throw new InvalidDataException("The share-link source is longer than its declared length.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
        return new Output(wire, Convert.ToHexString(hash.GetHashAndReset()));
    }
}
