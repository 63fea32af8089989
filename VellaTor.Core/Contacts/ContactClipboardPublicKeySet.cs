using System;
using System.Security.Cryptography;

namespace VellaTor.Core.Contacts;

/// <summary>
/// The public half of a contact clipboard key set: the signing key that authenticates offers and
/// receipts and the agreement key offers are encrypted to.
/// </summary>
public sealed class ContactClipboardPublicKeySet
{
    public ContactClipboardPublicKeySet(byte[] signingPublicKey, byte[] agreementPublicKey)
    {
        SigningPublicKey = signingPublicKey;
        AgreementPublicKey = agreementPublicKey;
    }

    public byte[] SigningPublicKey { get; }
    public byte[] AgreementPublicKey { get; }

    /// <summary>
    /// SHA-256 over both keys, each prefixed with its 4-byte big-endian length, so no two key
    /// pairs share an encoding.
    /// </summary>
    public byte[] Hash()
    {
        var buffer = new byte[8 + SigningPublicKey.Length + AgreementPublicKey.Length];
        var offset = 0;
        foreach (var key in new[] { SigningPublicKey, AgreementPublicKey })
        {
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buffer.AsSpan(offset), key.Length);
            key.CopyTo(buffer, offset + 4);
            offset += 4 + key.Length;
        }
        return SHA256.HashData(buffer);
    }
}
