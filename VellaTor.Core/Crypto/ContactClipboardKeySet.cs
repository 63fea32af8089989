using System.Security.Cryptography;
using VellaTor.Core.Contacts;

namespace VellaTor.Core.Crypto;

/// <summary>
/// This device's private contact-clipboard keys: one signing offers and receipts, one that offers
/// are encrypted to. Dispose clears both.
/// </summary>
public sealed class ContactClipboardKeySet : IDisposable
{
    private readonly ECDsa _signing;
    private readonly ECDiffieHellman _agreement;

    public ContactClipboardKeySet(ECDsa signing, ECDiffieHellman agreement)
    {
        _signing = signing;
        _agreement = agreement;
    }

    /// <summary>The public halves as SubjectPublicKeyInfo bytes.</summary>
    public ContactClipboardPublicKeySet ExportPublic() => new(
        _signing.ExportSubjectPublicKeyInfo(),
        _agreement.ExportSubjectPublicKeyInfo());

    /// <summary>ECDSA P-256 / SHA-256 signature over <paramref name="data"/>.</summary>
    public byte[] Sign(byte[] data) => _signing.SignData(data, HashAlgorithmName.SHA256);

    /// <summary>Opens an envelope sealed to this key set's agreement key (<see cref="ContactClipboardEnvelope.Seal"/>).</summary>
    public byte[] Open(byte[] sealedEnvelope) => ContactClipboardEnvelope.Open(_agreement, sealedEnvelope);

    public void Dispose()
    {
        _signing.Dispose();
        _agreement.Dispose();
    }
}
