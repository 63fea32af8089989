using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Core.Crypto;

/// <summary>
/// An account's contact-clipboard key set (its stored secret) sealed by one device to another
/// device of the same account, bound to the account participant and the recipient device.
/// </summary>
public static class ContactKeySetGrantEnvelope
{
    public sealed record Sealed(string EphemeralPublicKeyBase64, string CiphertextBase64, string NonceBase64);

    private static string Context(Guid participant, string deviceId) => $"vellator/contact-keyset-grant/v1|{participant:D}|{deviceId}";

    public static Sealed Wrap(ReadOnlySpan<byte> secret, string recipientPublicKeyBase64, Guid participant, string recipientDeviceId)
    {
        var (ephemeral, ciphertext, nonce) = DeviceSeal.Seal(secret, recipientPublicKeyBase64, Context(participant, recipientDeviceId));
        return new Sealed(ephemeral, ciphertext, nonce);
    }

    /// <summary>Opens a grant sealed to this device; throws <see cref="CryptographicException"/> for another device or account.</summary>
    public static byte[] Unwrap(Sealed envelope, DeviceKeyPair recipient, Guid participant, string deviceId) =>
        DeviceSeal.Open(envelope.EphemeralPublicKeyBase64, envelope.CiphertextBase64, envelope.NonceBase64, recipient, Context(participant, deviceId));

    /// <summary>
    /// The code both devices show for a grant: SHA-256 over the key set hash and the recipient's
    /// public key, as six groups of five digits.
    /// </summary>
    public static string SecurityCode(string keySetHashHex, string recipientPublicKeyBase64)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(keySetHashHex.ToLowerInvariant() + "|" + recipientPublicKeyBase64.Trim()));
        return string.Join(' ', Enumerable.Range(0, 6).Select(i =>
            (System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(digest.AsSpan(i * 4)) % 100000).ToString("D5")));
    }
}
