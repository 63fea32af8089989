using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.Contacts;

namespace VellaTor.Core.Crypto;

/// <summary>Strict readers for fields of contact-clipboard envelopes and receipts.</summary>
public static class ContactClipboardEnvelope
{
    /// <summary>
    /// The optional applied clipboard format: null when the field is absent; otherwise it must be
    /// a whole number in uint range, and anything else (null, text, negative, fraction) throws
    /// <see cref="JsonException"/>.
    /// </summary>
    public static uint? ReadAppliedFormat(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value))
            return null;
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetUInt32(out var format))
            throw new JsonException($"Invalid {name}.");
        return format;
    }

    private static readonly byte[] Info = "vellator contact-clipboard v1"u8.ToArray();

    /// <summary>
    /// Encrypts to the recipient's agreement key: a fresh P-256 key, ECDH, HKDF-SHA256, AES-256-GCM.
    /// Layout: 2-byte big-endian length + ephemeral SubjectPublicKeyInfo, 12-byte nonce, 16-byte tag, ciphertext.
    /// </summary>
    public static byte[] Seal(ContactClipboardPublicKeySet recipient, byte[] plaintext)
    {
        using var peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(recipient.AgreementPublicKey, out _);
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var spki = ephemeral.ExportSubjectPublicKeyInfo();
        var key = DeriveKey(ephemeral, peer.PublicKey, spki);
        var output = new byte[2 + spki.Length + 12 + 16 + plaintext.Length];
        BinaryPrimitives.WriteUInt16BigEndian(output, (ushort)spki.Length);
        spki.CopyTo(output, 2);
        var nonce = output.AsSpan(2 + spki.Length, 12);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(nonce, plaintext, output.AsSpan(2 + spki.Length + 28), output.AsSpan(2 + spki.Length + 12, 16), spki);
        CryptographicOperations.ZeroMemory(key);
        return output;
    }

    /// <summary>Reverses <see cref="Seal"/>; a damaged or foreign envelope throws <see cref="CryptographicException"/>.</summary>
    internal static byte[] Open(ECDiffieHellman own, byte[] envelope)
    {
        if (envelope.Length < 2) throw new CryptographicException("Envelope too short.");
        var spkiLength = BinaryPrimitives.ReadUInt16BigEndian(envelope);
        if (envelope.Length < 2 + spkiLength + 28) throw new CryptographicException("Envelope too short.");
        var spki = envelope.AsSpan(2, spkiLength).ToArray();
        using var ephemeral = ECDiffieHellman.Create();
        ephemeral.ImportSubjectPublicKeyInfo(spki, out _);
        var key = DeriveKey(own, ephemeral.PublicKey, spki);
        var plaintext = new byte[envelope.Length - 2 - spkiLength - 28];
        using var aes = new AesGcm(key, 16);
        aes.Decrypt(envelope.AsSpan(2 + spkiLength, 12), envelope.AsSpan(2 + spkiLength + 28),
            envelope.AsSpan(2 + spkiLength + 12, 16), plaintext, spki);
        CryptographicOperations.ZeroMemory(key);
        return plaintext;
    }

    /// <summary>Checks a <see cref="ContactClipboardKeySet.Sign"/> signature against the sender's public signing key.</summary>
    public static bool Verify(ContactClipboardPublicKeySet sender, byte[] data, byte[] signature)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(sender.SigningPublicKey, out _);
        return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
    }

    private static byte[] DeriveKey(ECDiffieHellman own, ECDiffieHellmanPublicKey peer, byte[] salt)
    {
        var secret = own.DeriveRawSecretAgreement(peer);
        try { return HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, salt, Info); }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }
}
