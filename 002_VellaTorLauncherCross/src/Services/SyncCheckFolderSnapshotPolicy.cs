using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A folder's state as the read-only sync-check snapshot counts it: whether it
/// is subscribed, still busy, unavailable, or waiting for a donor to provide
/// files, with the donor-wait figures from its status report.
/// </summary>
internal readonly record struct SyncCheckFolderAvailability(
    bool SubscriptionEnabled,
    bool Busy,
    bool Unavailable,
    bool WaitingForDonor,
    int WaitingForDonorFiles,
    int DonorWaitHours);

/// <summary>
/// One pure function, handed every input as a value, so the snapshot's status
/// rules can be checked with no launcher, telemetry, or sync engine.
/// </summary>
internal static class SyncCheckFolderSnapshotPolicy
{
    /// <param name="syncState">The folder's published sync state.</param>
    /// <param name="durableRestingState">
    /// The folder's durable resting state, or null when there is none. A durable
    /// not-synced-here/no-longer-shared stop means the folder is not subscribed.
    /// </param>
    /// <param name="report">The folder's latest status report, or null.</param>
    internal static SyncCheckFolderAvailability Decide(
        FolderSyncState syncState,
        string? durableRestingState,
        SyncStatusReport? report)
    {
        // NotSynced, NoPermission, or a durable not-synced-here/no-longer-shared stop each mean
        // the folder is not subscribed.
        bool subscription =
            syncState is not (FolderSyncState.NotSynced or FolderSyncState.NoPermission)
            && durableRestingState is not ("not-synced-here" or "no-longer-shared");
        // Donor wait requires at least one waiting file; a zero count does not count as waiting.
        bool waitingForDonor = subscription
            && report is not null
            && report.Cause == SyncCause.WaitingForDonor
            && report.WaitingForDonorFiles > 0;
        // Error counts as unavailable unless the report's cause is CheckTimeout.
        bool folderUnavailable = syncState is FolderSyncState.NoPermission
            or FolderSyncState.Offline or FolderSyncState.Retrying or FolderSyncState.NoSources
            || (syncState == FolderSyncState.Error && !(report is not null && report.Cause == SyncCause.CheckTimeout));
        // This runs after the line above, so an Error with an Analyzed report is never
        // unavailable, whatever its cause.
        if (syncState == FolderSyncState.Error && report is not null && report.Phase == SyncPhase.Analyzed)
        {
            folderUnavailable = false;
        }

        // Unsubscribed or donor-waiting folders are never busy. A subscribed unavailable folder
        // is, as is an Idle one without a digest.
        bool folderBusy = subscription && !waitingForDonor
            && (folderUnavailable
                || report is null
                || report.Phase != SyncPhase.Idle
                || string.IsNullOrEmpty(report.Digest));
        // The donor figures are passed through even when the folder is not counted as waiting.
        return new(
            subscription,
            folderBusy,
            folderUnavailable,
            waitingForDonor,
            report?.WaitingForDonorFiles ?? 0,
            report?.DonorWaitHours ?? 0);
    }
}
