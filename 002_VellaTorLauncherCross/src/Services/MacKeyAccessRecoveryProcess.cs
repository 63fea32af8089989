using VellaTor.Launcher.Cross.Services.ContactSecurity.ProfileDistribution;
using System.Text.Json;
using VellaTor.Launcher.Cross.Services.ContactSecurity;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The user-approved macOS helper run that recovers access to this app's own Keychain keys.
/// </summary>
internal static class MacKeyAccessRecoveryProcess
{
    /// <summary>Key access recovery exists only where the keys live in the macOS Keychain.</summary>
    internal static bool IsSupported => OperatingSystem.IsMacOS();

    /// <summary>
    /// Whether an executable file name is the launcher's own host (the apphost carries the
    /// assembly name), not the dotnet host or a helper.
    /// </summary>
    internal static bool IsLauncherHostName(string? fileName) =>
        fileName is not null
        && string.Equals(fileName, typeof(MacKeyAccessRecoveryProcess).Assembly.GetName().Name, StringComparison.Ordinal);

    /// <summary>
    /// Runs the user-approved Keychain read under the profile lease and backs the captured own
    /// keys up as the authorized legacy snapshot. BackedUp when saved, NoMacOwnKeys when there
    /// were none; a run the user did not request is declined (Cancelled).
    /// </summary>
    internal static Task<MacKeyRecoveryResult> AuthorizeAsync(ProfileEpochLeaseIdentity identity,
        CancellationToken cancellationToken, Action<int, int>? progress, bool userRequested) => Task.Run(async () =>
    {
        if (!IsSupported) return MacKeyRecoveryResult.Unavailable;
        if (!userRequested) return MacKeyRecoveryResult.Cancelled;
        try
        {
            using var lease = await ProfileEpochGuard.AcquireAsync(identity, cancellationToken);
            MacKeyAccessRecovery.RequireLegacyCustody(lease);
            // Stand-in: the approved reader is the same Keychain binding the launcher uses.
            var keychain = new NativeMacNoPromptGenericPasswordApi();
            var migration = new MacOwnKeyMigration(keychain, new FileSecureTokenStore(lease.Profile),
                new OwnerOnlyFileContactSecretStore(Path.Combine(lease.Profile, "mac-own-key-preparations-v1")),
                lease.Profile);
            var captured = migration.CaptureAuthorizedSnapshot(keychain.Read, cancellationToken, progress);
            if (captured.State != SecureStoreState.Found) return MacKeyRecoveryResult.Unavailable;
            if (captured.Value!.Items.Count == 0) return MacKeyRecoveryResult.NoMacOwnKeys;
            var files = MacOwnKeyCustodyFiles.Open(lease.Profile);
            return files is not null && files.Write(MacOwnKeyCustody.AuthorizedLegacySnapshotAsset,
                    JsonSerializer.Serialize(captured.Value.Items.ToArray()))
                ? MacKeyRecoveryResult.BackedUp
                : MacKeyRecoveryResult.Unavailable;
        }
        catch (OperationCanceledException) { return MacKeyRecoveryResult.Cancelled; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
            or SecureStoreException)
        {
            return MacKeyRecoveryResult.Unavailable;
        }
    });
}
