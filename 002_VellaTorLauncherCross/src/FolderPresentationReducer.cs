using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Turns agent status reports and device facts into the one state and row kind a folder row
/// shows. Pure: no UI, no clock of its own.
/// </summary>
internal static class FolderPresentationReducer
{
    /// <summary>A status report older than this no longer proves anything about the folder.</summary>
    internal static readonly TimeSpan StatusReportFreshnessWindow = TimeSpan.FromMinutes(2);

    /// <summary>A verification proof older than this is not shown as verified.</summary>
    internal static readonly TimeSpan VerificationFreshnessWindow = TimeSpan.FromMinutes(15);

    internal static bool IsStatusReportFresh(DateTimeOffset? receivedUtc, DateTimeOffset nowUtc) =>
        receivedUtc is { } received && received <= nowUtc && nowUtc - received <= StatusReportFreshnessWindow;

    internal static bool IsVerificationFresh(DateTimeOffset verifiedUtc, DateTimeOffset nowUtc) =>
        verifiedUtc <= nowUtc && nowUtc - verifiedUtc <= VerificationFreshnessWindow;

    /// <summary>The changed-only boundary every device caller goes through to set a row's state.</summary>
    internal static void SetState(FolderViewModel vm, FolderSyncState state)
    {
        if (vm.SyncState != state) vm.SyncState = state;
    }

    /// <summary>States a device fact owns: partial agent evidence must not repaint them.</summary>
    internal static bool IsDeviceFactRestingState(FolderSyncState state) => state is
        FolderSyncState.Stopped or FolderSyncState.Paused or FolderSyncState.PausedByUser or
        FolderSyncState.Inactive or FolderSyncState.Resting or FolderSyncState.AgentNotRunning or
        FolderSyncState.NotSyncedHere or FolderSyncState.NotThisDevice or FolderSyncState.Missing or
        FolderSyncState.NoPermission or FolderSyncState.PermissionRequired or
        FolderSyncState.NoLongerShared or FolderSyncState.Revoked;

    /// <summary>States that carry no transfer, so no progress text belongs on the row.</summary>
    internal static bool IsSettledNoTransferState(FolderSyncState state) =>
        IsDeviceFactRestingState(state) || state is
            FolderSyncState.InSync or FolderSyncState.InitiallySynced or FolderSyncState.Idle or
            FolderSyncState.Connected or FolderSyncState.NoDevices;

    /// <summary>Live, unstalled progress turns a quiet or waiting row into Syncing.</summary>
    internal static bool ShouldPromoteLiveProgressState(FolderSyncState state, FolderTransferProgress progress) =>
        progress.IsActive && !progress.IsStalled && state is
            FolderSyncState.Idle or FolderSyncState.Checking or FolderSyncState.Scanning or
            FolderSyncState.InSync or FolderSyncState.InitiallySynced or FolderSyncState.Connected or
            FolderSyncState.Pending or FolderSyncState.Retrying;

    /// <summary>
    /// Only the poll-owned Error latch retracts, and only with a fresh report for the folder, a
    /// sync peer, and no agent of this device still claiming the folder.
    /// </summary>
    internal static bool ShouldRetractPollOwnedLatch(
        FolderSyncState state, bool hasFreshReport, bool agentRunning, bool hasSyncPeer) =>
        state == FolderSyncState.Error && hasFreshReport && !agentRunning && hasSyncPeer;

    /// <summary>
    /// The row kind for a structured report. A stale report never moves a device-fact row nor
    /// revives transfer progress, and an unknown required peer keeps the row from claiming sync.
    /// </summary>
    internal static FolderRowKind ReduceStructuredStatus(
        FolderSyncState currentState, SyncStatusReport report, bool isFreshObservation, bool hasUnknownRequiredPeer)
    {
        if (!isFreshObservation && IsDeviceFactRestingState(currentState))
            return FolderRowKind.RestingUnchanged;
        var kind = ClassifyStatusRow(report);
        if (!isFreshObservation && kind is FolderRowKind.Syncing or FolderRowKind.Preparing)
            return FolderRowKind.RestingUnchanged;
        if (hasUnknownRequiredPeer && kind is FolderRowKind.UpToDate or FolderRowKind.UpToDateVerified)
            return FolderRowKind.WaitingPeer;
        return kind;
    }

    /// <summary>
    /// Cause first, then phase. Local changes in a folder this device only receives are a local
    /// divergence; a device-without-encryption hold that is clearing reads as preparing.
    /// </summary>
    internal static FolderRowKind ClassifyStatusRow(
        SyncStatusReport report, bool folderIdInbound = false, bool deviceWithoutE2eClearing = false)
    {
        var r = SyncStatusInvariant.Normalize(report);
        switch (r.Cause)
        {
            case SyncCause.SignedOut: return FolderRowKind.SignedOut;
            case SyncCause.RootMissing: return FolderRowKind.RootMissing;
            case SyncCause.LocalFolderUnreadable or SyncCause.LocalStateUnavailable or SyncCause.OriginProviderUnavailable:
                return FolderRowKind.LocalFolderUnreadable;
            case SyncCause.LocalDownloadSuspended: return FolderRowKind.FolderNotWritable;
            case SyncCause.RestartRequired: return FolderRowKind.BlockedGeneric;
            case SyncCause.DiskFull or SyncCause.StorageFull: return FolderRowKind.DiskFull;
            // The relay refusing what the account stages (its allowance, or the relay's storage) is a full store, not a slowdown.
            case SyncCause.QuotaExceeded or SyncCause.RelayCapacityExceeded: return FolderRowKind.Quota;
            case SyncCause.ContentKeyUnavailable or SyncCause.ReceiveOnlyE2eRequired: return FolderRowKind.FolderKeyUnavailable;
            case SyncCause.E2ePolicyDowngradeRefused: return FolderRowKind.E2ePolicyDowngradeRefused;
            case SyncCause.E2ePlaintextRevisionRefused: return FolderRowKind.E2ePlaintextRevisionRefused;
            case SyncCause.E2eDeviceWithoutEncryption: return FolderRowKind.E2eDeviceWithoutEncryption;
            case SyncCause.DeviceWithoutE2eKeyPending:
                return deviceWithoutE2eClearing ? FolderRowKind.Preparing : FolderRowKind.E2eDeviceWithoutEncryption;
            case SyncCause.CaseVariantConflict or SyncCause.PathCollision: return FolderRowKind.PathCollision;
            case SyncCause.FileOverRelayLimit: return FolderRowKind.FileOverRelayLimit;
            case SyncCause.StrandedNoDonor: return FolderRowKind.StrandedNoDonor;
            case SyncCause.FullFolderDonorRequired or SyncCause.DonorRequired
                or SyncCause.WaitingForDonor or SyncCause.WaitingForInitialDownload:
                return FolderRowKind.WaitingDonor;
            case SyncCause.AwaitingApproval or SyncCause.WaitingForShadow or SyncCause.WaitingForPeer or SyncCause.AwaitingPriorityPeerChanges
                or SyncCause.NoEligiblePeers or SyncCause.NoPeersFound or SyncCause.CoverageIncomplete
                or SyncCause.PeersOffline or SyncCause.PeerOffline or SyncCause.PeerStatusUnknown or SyncCause.PeerSyncing:
                return FolderRowKind.WaitingPeer;
            case SyncCause.UploadsHeld: return FolderRowKind.WaitingUploadsHeld;
            case SyncCause.NoSubscriberHold or SyncCause.NoSubscriber or SyncCause.NoRecipients: return FolderRowKind.NoSubscriber;
            case SyncCause.LocalChangesNotShared:
                return folderIdInbound ? FolderRowKind.LocalDivergence : FolderRowKind.LocalChangesNotShared;
            case SyncCause.FileInUse: return FolderRowKind.WaitingFileInUse;
            case SyncCause.RateLimited: return FolderRowKind.WaitingRateLimited;
            case SyncCause.EncryptedUploadWaitingForRelay or SyncCause.ServerUnreachable or SyncCause.OfflineNoNetwork
                or SyncCause.ReconnectingExplicit or SyncCause.SettledSessionTransport:
                return FolderRowKind.WaitingServer;
            case SyncCause.RemoteReadsStale or SyncCause.RecoveryStale or SyncCause.RecoveryTreeRace or SyncCause.CheckTimeout:
                return FolderRowKind.Checking;
            case SyncCause.VersionTransition or SyncCause.SyncingLocalNotReady or SyncCause.InitialIndexing:
                return FolderRowKind.Preparing;
            case SyncCause.Paused: return FolderRowKind.RestingUnchanged;
        }

        if (r.ManifestRestaging && r.FilesTotal > 0) return FolderRowKind.Backfill;
        return r.Phase switch
        {
            SyncPhase.Conflict => FolderRowKind.Conflicts,
            SyncPhase.Blocked or SyncPhase.BlockedGeneric or SyncPhase.Error => FolderRowKind.BlockedGeneric,
            SyncPhase.Synced or SyncPhase.Live or SyncPhase.SyncCurrent or SyncPhase.Idle =>
                r.Verified ? FolderRowKind.UpToDateVerified : FolderRowKind.UpToDate,
            SyncPhase.Uninitialized or SyncPhase.Scanning or SyncPhase.Analyzed or SyncPhase.ComparingDigest => FolderRowKind.Checking,
            _ => FolderRowKind.Syncing,
        };
    }
}
