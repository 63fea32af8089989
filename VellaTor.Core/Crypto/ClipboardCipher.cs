using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Crypto;

/// <summary>
/// The account-key envelope of a clipboard clip: magic (4) | nonce (12) | AES-256-GCM ciphertext | tag (16),
/// 32 bytes over the plaintext. "TBC1" binds the account and client event id; "TBC2" also binds the
/// content type, origin platform, origin device and purpose. Each form opens only as itself, so a TBC2
/// clip cannot be downgraded to the legacy binding.
/// </summary>
public static class ClipboardCipher
{
    private const int MagicSize = 4;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int Overhead = MagicSize + NonceSize + TagSize;
    private static ReadOnlySpan<byte> LegacyMagic => "TBC1"u8;
    private static ReadOnlySpan<byte> MetadataMagic => "TBC2"u8;

    public static byte[] Encrypt(ReadOnlySpan<byte> plaintext, AccountKey key, string accountId, string clientEventId)
        => Seal(plaintext, key, LegacyMagic, accountId, clientEventId);

    public static byte[] Encrypt(ReadOnlySpan<byte> plaintext, AccountKey key, string accountId, string clientEventId,
        string contentType, string originPlatform, string originDeviceId, string purpose)
        => Seal(plaintext, key, MetadataMagic, accountId, clientEventId, contentType, originPlatform, originDeviceId, purpose);

    /// <summary>True for a TBC2 envelope, whose metadata must be supplied to open it.</summary>
    public static bool IsMetadataAuthenticated(ReadOnlySpan<byte> envelope)
        => envelope.Length >= Overhead && envelope.StartsWith(MetadataMagic);

    public static byte[] Decrypt(ReadOnlySpan<byte> envelope, AccountKey key, string accountId, string clientEventId)
        => Open(envelope, key, LegacyMagic, accountId, clientEventId);

    public static byte[] Decrypt(ReadOnlySpan<byte> envelope, AccountKey key, string accountId, string clientEventId,
        string contentType, string originPlatform, string originDeviceId, string purpose)
        => Open(envelope, key, MetadataMagic, accountId, clientEventId, contentType, originPlatform, originDeviceId, purpose);

    private static byte[] Seal(ReadOnlySpan<byte> plaintext, AccountKey key, ReadOnlySpan<byte> magic, params string[] bound)
    {
        ArgumentNullException.ThrowIfNull(key);
        var envelope = new byte[plaintext.Length + Overhead];
        magic.CopyTo(envelope);
        var nonce = envelope.AsSpan(MagicSize, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key.AsSpan(), TagSize);
        aes.Encrypt(nonce, plaintext, envelope.AsSpan(MagicSize + NonceSize, plaintext.Length),
            envelope.AsSpan(envelope.Length - TagSize), AssociatedData(magic, bound));
        return envelope;
    }

    private static byte[] Open(ReadOnlySpan<byte> envelope, AccountKey key, ReadOnlySpan<byte> magic, params string[] bound)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (envelope.Length < Overhead || !envelope.StartsWith(magic))
            throw new CryptographicException("Not a clipboard envelope of the expected form.");
        var plaintext = new byte[envelope.Length - Overhead];
        using var aes = new AesGcm(key.AsSpan(), TagSize);
        aes.Decrypt(envelope.Slice(MagicSize, NonceSize), envelope.Slice(MagicSize + NonceSize, plaintext.Length),
            envelope[^TagSize..], plaintext, AssociatedData(magic, bound));
        return plaintext;
    }

    // Each bound value is length-prefixed, so no two different bindings serialise alike.
    private static byte[] AssociatedData(ReadOnlySpan<byte> magic, string[] bound)
    {
        using var buffer = new MemoryStream();
        buffer.Write(magic);
        Span<byte> length = stackalloc byte[4];
        foreach (var value in bound)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? throw new ArgumentNullException(nameof(bound)));
            BinaryPrimitives.WriteInt32BigEndian(length, bytes.Length);
            buffer.Write(length);
            buffer.Write(bytes);
        }
        return buffer.ToArray();
    }
}
