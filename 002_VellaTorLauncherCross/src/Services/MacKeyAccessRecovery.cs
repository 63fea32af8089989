namespace VellaTor.Launcher.Cross.Services;

/// <summary>Checks around recovering access to this Mac's own Keychain keys.</summary>
internal static class MacKeyAccessRecovery
{
    /// <summary>
    /// Throws unless the profile is still on legacy (Keychain) custody under this lease: a
    /// present or unreadable fence means file custody may already be active.
    /// </summary>
    internal static void RequireLegacyCustody(ProfileEpochGuard.ProfileEpochLease lease)
    {
        var fence = lease.ReadFence();
        if (fence.State != "absent")
            throw new InvalidOperationException("The profile is no longer on legacy key custody (fence " + fence.State + ").");
    }

    /// <summary>
    /// NoExistingKeys when the own-key services hold no items; Unavailable when a service list or an
    /// item cannot be read; BackedUp when every existing item reads.
    /// </summary>
    internal static MacKeyRecoveryResult CheckExistingAccess(
        IMacGenericPasswordApi keys,
        Func<string, string, MacKeychainStatus> read,
        CancellationToken cancellationToken)
    {
        var services = keys.EnumerateOwnKeyServices();
        if (services.State != SecureStoreState.Found || services.Value is null) return MacKeyRecoveryResult.Unavailable;
        var found = false;
        foreach (var service in services.Value.Append(MacOwnKeyMigration.PrimaryService).Distinct(StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!MacOwnKeyMigration.IsOwnKeyService(service)) return MacKeyRecoveryResult.Unavailable;
            var accounts = keys.Enumerate(service);
            if (accounts.Status == MacKeychainStatus.NotFound) continue;
            if (accounts.Status != MacKeychainStatus.Success) return MacKeyRecoveryResult.Unavailable;
            foreach (var account in accounts.Accounts)
            {
                cancellationToken.ThrowIfCancellationRequested();
                found = true;
                if (read(service, account) != MacKeychainStatus.Success) return MacKeyRecoveryResult.Unavailable;
            }
        }
        return found ? MacKeyRecoveryResult.BackedUp : MacKeyRecoveryResult.NoExistingKeys;
    }
}
