using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Sync;

/// <summary>
/// Relay-facing content identities for end-to-end encrypted folders. A plaintext SHA-256 is
/// sealed deterministically under the folder key, bound to the folder id, so the relay can still
/// compare identities without learning them: <c>kh1:</c> + base64url(tag[16] ‖ masked hash[32]),
/// where tag = HMAC(macKey, hash) and the mask = HMAC(encKey, tag). Decoding checks the tag, so a
/// value minted under another key or for another folder does not decode.
/// </summary>
public static class KeyedContentHash
{
    public const string Prefix = "kh1:";
    private const int HashBytes = 32;
    private const int TagBytes = 16;

    public static bool IsKeyed(string? value) => value is not null && value.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>The keyed form of a SHA-256 (64 hex digits); null stays null. Anything else is an <see cref="ArgumentException"/>.</summary>
    public static string? Encode(string? plaintextHash, ReadOnlySpan<byte> folderKey, string folderId)
    {
        if (plaintextHash is null) return null;
        using var encoder = CreateEncoder(folderKey, folderId);
        return encoder.TryEncode(plaintextHash, out var keyed)
            ? keyed
            : throw new ArgumentException("The content identity is not a SHA-256.", nameof(plaintextHash));
    }

    public static bool TryDecode(string keyedValue, ReadOnlySpan<byte> folderKey, string folderId, out string plaintextHash)
    {
        using var encoder = CreateEncoder(folderKey, folderId);
        return encoder.TryDecode(keyedValue, out plaintextHash);
    }

    /// <summary>One derived key pair for many values (a folder digest); disposing wipes it.</summary>
    public static Encoder CreateEncoder(ReadOnlySpan<byte> folderKey, string folderId)
    {
        if (folderKey.IsEmpty) throw new ArgumentException("A folder key is required.", nameof(folderKey));
        if (string.IsNullOrWhiteSpace(folderId)) throw new ArgumentException("A folder id is required.", nameof(folderId));
        byte[] salt = Encoding.UTF8.GetBytes(folderId.Trim());
        return new Encoder(
            HKDF.DeriveKey(HashAlgorithmName.SHA256, folderKey.ToArray(), 32, salt, "kh1 mac"u8.ToArray()),
            HKDF.DeriveKey(HashAlgorithmName.SHA256, folderKey.ToArray(), 32, salt, "kh1 enc"u8.ToArray()));
    }

    public sealed class Encoder : IDisposable
    {
        private readonly byte[] _macKey;
        private readonly byte[] _encKey;

        internal Encoder(byte[] macKey, byte[] encKey)
        {
            _macKey = macKey;
            _encKey = encKey;
        }

        public bool TryEncode(string plaintextHash, out string keyed)
        {
            keyed = "";
            if (plaintextHash.Length != HashBytes * 2) return false;
            byte[] hash;
            try
            {
                hash = Convert.FromHexString(plaintextHash);
            }
            catch (FormatException)
            {
                return false;
            }
            byte[] tag = HMACSHA256.HashData(_macKey, hash).AsSpan(0, TagBytes).ToArray();
            byte[] mask = HMACSHA256.HashData(_encKey, tag);
            var sealedValue = new byte[TagBytes + HashBytes];
            tag.CopyTo(sealedValue, 0);
            for (int i = 0; i < HashBytes; i++) sealedValue[TagBytes + i] = (byte)(hash[i] ^ mask[i]);
            keyed = Prefix + Convert.ToBase64String(sealedValue).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return true;
        }

        public bool TryDecode(string keyedValue, out string plaintextHash)
        {
            plaintextHash = "";
            if (!IsKeyed(keyedValue)) return false;
            string body = keyedValue[Prefix.Length..].Replace('-', '+').Replace('_', '/');
            body = body.PadRight(body.Length + ((4 - body.Length % 4) % 4), '=');
            byte[] sealedValue;
            try
            {
                sealedValue = Convert.FromBase64String(body);
            }
            catch (FormatException)
            {
                return false;
            }
            if (sealedValue.Length != TagBytes + HashBytes) return false;
            byte[] tag = sealedValue[..TagBytes];
            byte[] mask = HMACSHA256.HashData(_encKey, tag);
            var hash = new byte[HashBytes];
            for (int i = 0; i < HashBytes; i++) hash[i] = (byte)(sealedValue[TagBytes + i] ^ mask[i]);
            byte[] expected = HMACSHA256.HashData(_macKey, hash).AsSpan(0, TagBytes).ToArray();
            if (!CryptographicOperations.FixedTimeEquals(expected, tag)) return false;
            plaintextHash = Convert.ToHexStringLower(hash);
            return true;
        }

        public void Dispose()
        {
            CryptographicOperations.ZeroMemory(_macKey);
            CryptographicOperations.ZeroMemory(_encKey);
        }
    }
}
