namespace VellaTor.Core.Crypto;

/// <summary>Whether an upload goes encrypted, plain, or waits.</summary>
public static class EncryptionPolicy
{
    public enum UploadDecision
    {
        /// <summary>The folder is not end-to-end encrypted.</summary>
        Plaintext,
        Encrypt,
        /// <summary>The folder is encrypted but this device cannot encrypt now, or a member device could not read it: hold.</summary>
        CryptoUnavailable,
    }

    /// <summary>
    /// An encrypted folder never uploads plaintext: it encrypts when every member device supports
    /// encryption and this device has the key; otherwise the upload is held.
    /// </summary>
    public static UploadDecision DecideUpload(bool folderEncrypted, bool allDevicesSupported, bool canEncrypt) =>
        !folderEncrypted ? UploadDecision.Plaintext
        : allDevicesSupported && canEncrypt ? UploadDecision.Encrypt
        : UploadDecision.CryptoUnavailable;
}

/// <summary>Why refreshing a folder's encryption policy from the relay failed.</summary>
public enum PolicyRefreshFailureKind
{
    Transport,
    AuthContractFault,
    IdentityRejected,
}
