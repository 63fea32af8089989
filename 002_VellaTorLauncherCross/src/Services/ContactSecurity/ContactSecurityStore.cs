using System.Security.Cryptography;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services.ContactSecurity;

/// <summary>
/// This device's contact-clipboard key sets, one per relay origin and account participant, kept as
/// owner-only secrets (PKCS#8 of the signing and agreement keys plus a revision).
/// </summary>
internal sealed class ContactSecurityStore
{
    private const string Prefix = "contact-keyset-v1";
    private readonly IContactSecretStore _secrets;
    private readonly object _gate = new();

    public ContactSecurityStore(IContactSecretStore secrets) => _secrets = secrets;

    private static string NameOf(string relayOrigin, Guid participant) =>
        Prefix + ":" + relayOrigin + "|" + participant.ToString("D");

    /// <summary>
    /// A fresh key set for each call (the caller disposes it). Missing when none is stored;
    /// Unavailable when the secret cannot be read or does not parse.
    /// </summary>
    public ContactKeySetLoadResult LoadKeySet(string relayOrigin, Guid participant)
    {
        var read = _secrets.Read(NameOf(relayOrigin, participant));
        if (read.Status == ContactSecretReadStatus.Missing)
            return new(ContactSecurityLoadStatus.Missing, null, 0);
        if (read.Status != ContactSecretReadStatus.Found || read.Value is null)
            return new(ContactSecurityLoadStatus.Unavailable, null, 0);
        var parts = read.Value.Split('.');
        ECDsa? signing = null;
        ECDiffieHellman? agreement = null;
        try
        {
            if (parts.Length != 3 || !long.TryParse(parts[0], out var revision))
                return new(ContactSecurityLoadStatus.Unavailable, null, 0);
            signing = ECDsa.Create();
            signing.ImportPkcs8PrivateKey(Convert.FromBase64String(parts[1]), out _);
            agreement = ECDiffieHellman.Create();
            agreement.ImportPkcs8PrivateKey(Convert.FromBase64String(parts[2]), out _);
            return new(ContactSecurityLoadStatus.Ready, new ContactClipboardKeySet(signing, agreement), revision);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            signing?.Dispose();
            agreement?.Dispose();
            return new(ContactSecurityLoadStatus.Unavailable, null, 0);
        }
    }

    /// <summary>
    /// Creates and stores a new P-256 key set when none is stored; an existing one is loaded, never
    /// replaced. Unavailable when the secret cannot be written.
    /// </summary>
    public ContactKeySetLoadResult CreateKeySet(string relayOrigin, Guid participant)
    {
        lock (_gate)
        {
            var existing = LoadKeySet(relayOrigin, participant);
            if (existing.Status != ContactSecurityLoadStatus.Missing)
                return existing;
            using var signing = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            using var agreement = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            var value = "1." + Convert.ToBase64String(signing.ExportPkcs8PrivateKey()) + "."
                + Convert.ToBase64String(agreement.ExportPkcs8PrivateKey());
            return _secrets.Write(NameOf(relayOrigin, participant), value)
                ? LoadKeySet(relayOrigin, participant)
                : new(ContactSecurityLoadStatus.Unavailable, null, 0);
        }
    }
}
