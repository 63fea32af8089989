using System.Security.Cryptography;
using VellaTor.Core.Crypto;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The account-key side of the recipient lane (the envelope shape is the clipboard service's).</summary>
internal sealed partial class FolderKeyStore
{
    /// <summary>True while an account-key envelope of this version taken in through the recipient lane is not yet stored.</summary>
    public bool IsAccountRecipientPending(string accountId, string serverUrl, string deviceId, int keyVersion)
        => File.Exists(RecipientRecordPath("account", accountId, serverUrl, deviceId, keyVersion.ToString()));

    /// <summary>
    /// Records the envelope, opens it with this device's key pair and stores the account key; the
    /// record goes once the stored key reads back equal. False leaves it pending.
    /// </summary>
    public bool ImportAccountRecipient(string accountId, string serverUrl, string deviceId, ClipboardSyncService.AccountKeyEnvelopeImport envelope)
    {
        var record = RecipientRecordPath("account", accountId, serverUrl, deviceId, envelope.KeyVersion.ToString());
        lock (_gate)
        {
            try
            {
                WriteText(record, envelope.EnvelopeFingerprint);
                using var pair = GetOrCreateDeviceKeyPair();
                var key = AccountKeyEnvelope.Unwrap(
                    new AccountKeyEnvelope.Sealed(envelope.EphemeralPublicKey, envelope.Ciphertext, envelope.Nonce),
                    pair, accountId, envelope.KeyVersion, deviceId);
                StoreAccountKey(accountId, envelope.KeyVersion, key);
                var stored = TryGetAccountKey(accountId, envelope.KeyVersion);
                if (stored is null || !CryptographicOperations.FixedTimeEquals(stored.AsSpan(), key.AsSpan()))
                    return false;
                File.Delete(record);
                return true;
            }
            catch (Exception e) when (e is CryptographicException or SecureStoreException or FormatException or IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
