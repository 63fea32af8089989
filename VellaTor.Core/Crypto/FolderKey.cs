using System.Security.Cryptography;

namespace VellaTor.Core.Crypto;

/// <summary>A folder's 256-bit end-to-end encryption key.</summary>
public sealed class FolderKey
{
    public const int SizeBytes = 32;
    private readonly byte[] _key;

    private FolderKey(byte[] key) => _key = key;

    /// <summary>A copy of exactly <see cref="SizeBytes"/> key bytes.</summary>
    public static FolderKey FromBytes(ReadOnlySpan<byte> key) =>
        key.Length == SizeBytes ? new FolderKey(key.ToArray()) : throw new CryptographicException("A folder key is 32 bytes.");

    public ReadOnlySpan<byte> AsSpan() => _key;

    public string ToBase64() => Convert.ToBase64String(_key);
}
