using System.Security.Cryptography;

namespace VellaTor.Core.Crypto;

/// <summary>An account's 256-bit key (shared by the account's devices, e.g. for clipboard history).</summary>
public sealed class AccountKey
{
    /// <summary>Version of the stored and wrapped account key format.</summary>
    public const int FormatVersion = 1;
    public const int SizeBytes = 32;
    private readonly byte[] _key;

    private AccountKey(byte[] key) => _key = key;

    public static AccountKey Generate() => new(RandomNumberGenerator.GetBytes(SizeBytes));

    public static AccountKey FromBytes(ReadOnlySpan<byte> key) =>
        key.Length == SizeBytes ? new AccountKey(key.ToArray()) : throw new CryptographicException("An account key is 32 bytes.");

    public ReadOnlySpan<byte> AsSpan() => _key;

    public string ToBase64() => Convert.ToBase64String(_key);
}
