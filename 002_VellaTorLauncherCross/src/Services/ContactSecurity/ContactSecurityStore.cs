using System.Security.Cryptography;
using VellaTor.Core.Contacts;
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

    /// <summary>The stored secret of a key set (revision and both private keys); null when none can be read.</summary>
    public string? ReadSecret(string relayOrigin, Guid participant)
    {
        var read = _secrets.Read(NameOf(relayOrigin, participant));
        return read.Status == ContactSecretReadStatus.Found ? read.Value : null;
    }

    /// <summary>A new key set secret of the given revision; nothing is stored.</summary>
    public static string NewSecret(long revision)
    {
        using var signing = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var agreement = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return revision + "." + Convert.ToBase64String(signing.ExportPkcs8PrivateKey()) + "."
            + Convert.ToBase64String(agreement.ExportPkcs8PrivateKey());
    }

    /// <summary>The public keys of a secret; null when it does not parse.</summary>
    public static ContactClipboardPublicKeySet? PublicOf(string secret)
    {
        var parts = secret.Split('.');
        if (parts.Length != 3 || !long.TryParse(parts[0], out _)) return null;
        try
        {
            using var signing = ECDsa.Create();
            signing.ImportPkcs8PrivateKey(Convert.FromBase64String(parts[1]), out _);
            using var agreement = ECDiffieHellman.Create();
            agreement.ImportPkcs8PrivateKey(Convert.FromBase64String(parts[2]), out _);
            return new ContactClipboardPublicKeySet(signing.ExportSubjectPublicKeyInfo(), agreement.ExportSubjectPublicKeyInfo());
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>Stores a key set secret (replacing any), only when it parses.</summary>
    public bool WriteSecret(string relayOrigin, Guid participant, string secret)
    {
        if (PublicOf(secret) is null) return false;
        lock (_gate)
            return _secrets.Write(NameOf(relayOrigin, participant), secret);
    }

    private static string TrustName(string relayOrigin, ContactTrustScope scope) =>
        "contact-trust-v1:" + relayOrigin + "|" + scope.LocalParticipantId.ToString("D") + "|" + scope.RemoteParticipantId.ToString("D");

    /// <summary>The contact key set pinned for one contact: "revision.verified.signing.agreement".</summary>
    public ContactTrustLoadResult LoadTrust(string relayOrigin, ContactTrustScope scope)
    {
        var read = _secrets.Read(TrustName(relayOrigin, scope));
        if (read.Status == ContactSecretReadStatus.Missing) return new(ContactSecurityLoadStatus.Missing, null);
        var parts = read.Value?.Split('.') ?? [];
        if (read.Status != ContactSecretReadStatus.Found || parts.Length != 4 || !long.TryParse(parts[0], out var revision))
            return new(ContactSecurityLoadStatus.Unavailable, null);
        try
        {
            return new(ContactSecurityLoadStatus.Ready, new ContactTrustRecord(scope,
                new ContactClipboardPublicKeySet(Convert.FromBase64String(parts[2]), Convert.FromBase64String(parts[3])), revision, parts[1] == "1"));
        }
        catch (FormatException)
        {
            return new(ContactSecurityLoadStatus.Unavailable, null);
        }
    }

    public bool SaveTrust(string relayOrigin, ContactTrustRecord record) =>
        _secrets.Write(TrustName(relayOrigin, record.Scope), record.Revision + "." + (record.Verified ? "1" : "0") + "."
            + Convert.ToBase64String(record.PinnedKeySet.SigningPublicKey) + "." + Convert.ToBase64String(record.PinnedKeySet.AgreementPublicKey));

    /// <summary>Records that the user confirmed the code of a key set grant sealed for this device.</summary>
    public bool NoteGrantConfirmed(string relayOrigin, Guid participant, Guid joinRequestId, string securityCode) =>
        _secrets.Write("contact-grant-confirmed-v1:" + relayOrigin + "|" + participant.ToString("D") + "|" + joinRequestId.ToString("D"), securityCode);

    public bool GrantConfirmed(string relayOrigin, Guid participant, Guid joinRequestId, string securityCode)
    {
        var read = _secrets.Read("contact-grant-confirmed-v1:" + relayOrigin + "|" + participant.ToString("D") + "|" + joinRequestId.ToString("D"));
        return read.Status == ContactSecretReadStatus.Found && string.Equals(read.Value, securityCode, StringComparison.Ordinal);
    }
}
