using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Crypto;

/// <summary>
/// Sealing a 32-byte key to one device: an ephemeral P-256 key agrees a secret with the device's
/// public key, HKDF-SHA256 turns it into an AES-256-GCM key, and the context (what the key is, for
/// which folder or account, version and device) is bound as associated data.
/// </summary>
internal static class DeviceSeal
{
    internal static (string EphemeralPublicKey, string Ciphertext, string Nonce) Seal(ReadOnlySpan<byte> secret, string recipientPublicKeyBase64, string context)
    {
        using var recipient = ECDiffieHellman.Create();
        recipient.ImportSubjectPublicKeyInfo(Convert.FromBase64String(recipientPublicKeyBase64), out _);
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var ephemeralPublic = ephemeral.ExportSubjectPublicKeyInfo();
        var key = DeriveKey(ephemeral.DeriveRawSecretAgreement(recipient.PublicKey), ephemeralPublic, context);
        var (ciphertext, nonce) = Aead.Encrypt(key, secret, context);
        return (Convert.ToBase64String(ephemeralPublic), ciphertext, nonce);
    }

    internal static byte[] Open(string ephemeralPublicKeyBase64, string ciphertextBase64, string nonceBase64, DeviceKeyPair recipient, string context)
    {
        var ephemeralPublic = Convert.FromBase64String(ephemeralPublicKeyBase64);
        using var ephemeral = ECDiffieHellman.Create();
        ephemeral.ImportSubjectPublicKeyInfo(ephemeralPublic, out _);
        var key = DeriveKey(recipient.Key.DeriveRawSecretAgreement(ephemeral.PublicKey), ephemeralPublic, context);
        return Aead.Decrypt(key, ciphertextBase64, nonceBase64, context);
    }

    private static byte[] DeriveKey(byte[] shared, byte[] ephemeralPublic, string context)
    {
        try { return HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, ephemeralPublic, Encoding.UTF8.GetBytes(context)); }
        finally { CryptographicOperations.ZeroMemory(shared); }
    }
}

/// <summary>AES-256-GCM with a random 96-bit nonce; the ciphertext carries its 16-byte tag at the end.</summary>
internal static class Aead
{
    internal static (string Ciphertext, string Nonce) Encrypt(byte[] key, ReadOnlySpan<byte> plaintext, string associatedData)
    {
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var output = new byte[plaintext.Length + AesGcm.TagByteSizes.MaxSize];
        using (var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize))
            aes.Encrypt(nonce, plaintext, output.AsSpan(0, plaintext.Length), output.AsSpan(plaintext.Length), Encoding.UTF8.GetBytes(associatedData));
        CryptographicOperations.ZeroMemory(key);
        return (Convert.ToBase64String(output), Convert.ToBase64String(nonce));
    }

    internal static byte[] Decrypt(byte[] key, string ciphertextBase64, string nonceBase64, string associatedData)
    {
        var input = Convert.FromBase64String(ciphertextBase64);
        var tagSize = AesGcm.TagByteSizes.MaxSize;
        if (input.Length < tagSize) throw new CryptographicException("Sealed key is truncated.");
        var plaintext = new byte[input.Length - tagSize];
        using (var aes = new AesGcm(key, tagSize))
            aes.Decrypt(Convert.FromBase64String(nonceBase64), input.AsSpan(0, plaintext.Length), input.AsSpan(plaintext.Length), plaintext, Encoding.UTF8.GetBytes(associatedData));
        CryptographicOperations.ZeroMemory(key);
        return plaintext;
    }
}

/// <summary>A folder key sealed to one member device.</summary>
public static class FolderKeyEnvelope
{
    public sealed record Sealed(string EphemeralPublicKeyBase64, string CiphertextBase64, string NonceBase64);

    private static string Context(string folderId, int keyVersion, string deviceId) => $"vellator/folder-key/v1|{folderId}|{keyVersion}|{deviceId}";

    public static Sealed Wrap(FolderKey key, string recipientPublicKeyBase64, string folderId, int keyVersion, string recipientDeviceId)
    {
        var (ephemeral, ciphertext, nonce) = DeviceSeal.Seal(key.AsSpan(), recipientPublicKeyBase64, Context(folderId, keyVersion, recipientDeviceId));
        return new Sealed(ephemeral, ciphertext, nonce);
    }

    /// <summary>Opens an envelope sealed to this device; throws <see cref="CryptographicException"/> when it was sealed for another context.</summary>
    public static FolderKey Unwrap(Sealed envelope, DeviceKeyPair recipient, string folderId, int keyVersion, string deviceId)
    {
        var bytes = DeviceSeal.Open(envelope.EphemeralPublicKeyBase64, envelope.CiphertextBase64, envelope.NonceBase64, recipient, Context(folderId, keyVersion, deviceId));
        try { return FolderKey.FromBytes(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}

/// <summary>An account key sealed to one of the account's devices.</summary>
public static class AccountKeyEnvelope
{
    public sealed record Sealed(string EphemeralPublicKeyBase64, string CiphertextBase64, string NonceBase64);

    private static string Context(string accountId, int keyVersion, string deviceId) => $"vellator/account-key/v{AccountKey.FormatVersion}|{accountId}|{keyVersion}|{deviceId}";

    public static Sealed Wrap(AccountKey key, string recipientPublicKeyBase64, string accountId, int keyVersion, string recipientDeviceId)
    {
        var (ephemeral, ciphertext, nonce) = DeviceSeal.Seal(key.AsSpan(), recipientPublicKeyBase64, Context(accountId, keyVersion, recipientDeviceId));
        return new Sealed(ephemeral, ciphertext, nonce);
    }

    public static AccountKey Unwrap(Sealed envelope, DeviceKeyPair recipient, string accountId, int keyVersion, string deviceId)
    {
        var bytes = DeviceSeal.Open(envelope.EphemeralPublicKeyBase64, envelope.CiphertextBase64, envelope.NonceBase64, recipient, Context(accountId, keyVersion, deviceId));
        try { return AccountKey.FromBytes(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}

/// <summary>
/// A folder key carried by an invite: sealed under a secret that travels only inside the invite
/// link (never to the relay), bound to the folder.
/// </summary>
public static class InviteEnvelope
{
    public sealed record Sealed(string CiphertextBase64, string NonceBase64);

    private static string Context(string folderId) => "vellator/invite-folder-key/v1|" + folderId;

    private static byte[] KeyFrom(string wrapSecret, string folderId) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(wrapSecret), 32, Encoding.UTF8.GetBytes(folderId), Encoding.UTF8.GetBytes(Context(folderId)));

    public static Sealed Wrap(FolderKey key, string wrapSecret, string folderId)
    {
        var (ciphertext, nonce) = Aead.Encrypt(KeyFrom(wrapSecret, folderId), key.AsSpan(), Context(folderId));
        return new Sealed(ciphertext, nonce);
    }

    public static FolderKey Unwrap(Sealed envelope, string wrapSecret, string folderId)
    {
        var bytes = Aead.Decrypt(KeyFrom(wrapSecret, folderId), envelope.CiphertextBase64, envelope.NonceBase64, Context(folderId));
        try { return FolderKey.FromBytes(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}
