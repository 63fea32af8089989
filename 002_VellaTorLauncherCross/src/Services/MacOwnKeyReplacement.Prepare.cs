using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>A replacement own key staged for the restart, with the metadata digests it was bound to.</summary>
internal sealed record MacOwnKeyPreparedReplacement(
    string ReplacementId,
    MacOwnKeyBinding Binding,
    Guid ParticipantId,
    string ExpectedFingerprint,
    string ReplacementPrivateKey,
    string Consent,
    string SettingsSha256,
    string AccountSessionSha256,
    DateTimeOffset PreparedAtUtc);

// Staging a consented replacement of the device's own key in the custody folder.
internal static partial class MacOwnKeyReplacement
{
    /// <summary>The custody asset holding the staged replacement.</summary>
    internal const string PreparedAsset = "mac-own-key-replacement";

    /// <summary>
    /// Writes the replacement key, the consent and the settings/session digests into the custody
    /// folder under the held lease; throws when the binding is invalid or the record cannot be written.
    /// </summary>
    public static MacOwnKeyPreparedReplacement Prepare(ProfileEpochGuard.ProfileEpochLease lease,
        MacOwnKeyBinding binding, Guid participantId, string expectedFingerprint, string replacementPrivateKey,
        string consent, string settingsSha256, string accountSessionSha256)
    {
        if (!binding.IsValid || participantId == Guid.Empty || string.IsNullOrWhiteSpace(expectedFingerprint)
            || string.IsNullOrWhiteSpace(replacementPrivateKey))
            throw new InvalidDataException("The replacement is not bound to a valid account key.");
        var files = MacOwnKeyCustodyFiles.Open(lease.Profile)
            ?? throw new IOException("The custody folder cannot be opened.");
        var prepared = new MacOwnKeyPreparedReplacement(Guid.NewGuid().ToString("D"), binding, participantId,
            expectedFingerprint, replacementPrivateKey, consent, settingsSha256, accountSessionSha256, DateTimeOffset.UtcNow);
        if (!files.Write(PreparedAsset, JsonSerializer.Serialize(prepared)))
            throw new IOException("The replacement could not be staged.");
        return prepared;
    }

    /// <summary>
    /// Throws unless the settings and session files still have the digests the replacement was
    /// bound to; the staged record is withdrawn first.
    /// </summary>
    public static void RequireBoundMetadata(ProfileEpochGuard.ProfileEpochLease lease, MacOwnKeyPreparedReplacement prepared)
    {
        if (MacOwnKeyActivation.Digest(ReadMetadataText(Path.Combine(lease.Profile, "launcher-settings.json"))) == prepared.SettingsSha256
            && MacOwnKeyActivation.Digest(ReadMetadataText(Path.Combine(lease.Profile, "account-session.json"))) == prepared.AccountSessionSha256)
            return;
        MacOwnKeyCustodyFiles.Open(lease.Profile)?.Delete(PreparedAsset);
        throw new InvalidOperationException("The profile metadata changed after the replacement was prepared.");
    }
}
