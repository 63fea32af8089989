/// <summary>
/// Final recovery policy after snapshot baseline/edit-wins checks have selected
/// an old-device authoritative bulk. Kept pure so conflict regressions can be
/// verified without staging Keychain credentials or GUI state.
/// </summary>
internal static class AuthoritativeSnapshotRecovery {
    /// <summary>
    /// Restore only when the incoming entry is not a delete, nothing exists locally, and the
    /// mutation is not quarantined.
    /// </summary>
    public static bool CanRestoreMissingLivePath(
        bool incomingDeleted,
        bool localPathExists,
        bool mutationQuarantined)
        => !incomingDeleted && !localPathExists && !mutationQuarantined;

    public static bool CanOverrideNewerLocalVersion(
        bool authoritativeSnapshot,
        bool canRestoreMissingLivePath)
        => authoritativeSnapshot && canRestoreMissingLivePath;

    /// <summary>
    /// Equal versions are never skipped, only a strictly newer local one that cannot be restored.
    /// </summary>
    public static bool ShouldSkipNewerLocalVersion(
        int localVersion,
        int incomingVersion,
        bool canRestoreMissingLivePath)
        => localVersion > incomingVersion && !canRestoreMissingLivePath;

    /// <summary>
    /// Grace applies exactly when restore is not allowed.
    /// </summary>
    public static bool ShouldUseMissingRestoreGrace(bool canRestoreMissingLivePath)
        => !canRestoreMissingLivePath;
}
