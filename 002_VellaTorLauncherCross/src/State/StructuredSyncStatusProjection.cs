using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// Folds every folder's observation into the Home sync line: state "applied", "pending" or
/// "stopped", with detail "idle", "running", "waiting", "starting", "stopped", "disk-full" or
/// "retrying".
/// </summary>
internal static class StructuredSyncStatusProjection
{
    internal static StructuredSyncStatusToken FromObservations(
        IReadOnlyCollection<StructuredFolderStatusObservation> observations, DateTimeOffset nowUtc)
    {
        // Folders paused on purpose, not startable here or not synced here do not drive the line.
        var active = observations.Where(o => !o.Paused && !o.NotStartableHere && !o.NotSyncedHere).ToList();
        if (active.Count == 0)
            return observations.Any(o => o.Paused)
                ? new StructuredSyncStatusToken("stopped", "stopped")
                : new StructuredSyncStatusToken("applied", "idle");

        var kinds = active
            .Where(o => o.AgentRunning && o.Report is not null
                        && FolderPresentationReducer.IsStatusReportFresh(o.ReceivedAtUtc, nowUtc))
            .Select(o => FolderPresentationReducer.ClassifyStatusRow(o.Report!))
            .ToList();
        if (kinds.Contains(FolderRowKind.DiskFull))
            return new StructuredSyncStatusToken("pending", "disk-full");
        // An agent that should run but does not, once diagnosed, or any blocked folder, is retrying.
        if (active.Any(o => !o.AgentRunning && o.AgentNotRunningDiagnosed) || kinds.Any(IsBlocked))
            return new StructuredSyncStatusToken("pending", "retrying");
        // Agents still coming up, or without a fresh report yet.
        if (active.Any(o => !o.AgentRunning) || kinds.Count < active.Count)
            return new StructuredSyncStatusToken("pending", "starting");
        if (kinds.Any(kind => kind is FolderRowKind.Syncing or FolderRowKind.Preparing
                or FolderRowKind.Checking or FolderRowKind.Backfill))
            return new StructuredSyncStatusToken("pending", "running");
        if (kinds.Any(kind => kind is not (FolderRowKind.UpToDate or FolderRowKind.UpToDateVerified or FolderRowKind.RestingUnchanged)))
            return new StructuredSyncStatusToken("pending", "waiting");
        return new StructuredSyncStatusToken("applied", "running");
    }

    private static bool IsBlocked(FolderRowKind kind) => kind is
        FolderRowKind.SignedOut or FolderRowKind.RootMissing or FolderRowKind.LocalFolderUnreadable or
        FolderRowKind.FolderNotWritable or FolderRowKind.Quota or FolderRowKind.FolderKeyUnavailable or
        FolderRowKind.E2ePolicyDowngradeRefused or FolderRowKind.E2ePlaintextRevisionRefused or
        FolderRowKind.E2eDeviceWithoutEncryption or FolderRowKind.PathCollision or
        FolderRowKind.FileOverRelayLimit or FolderRowKind.StrandedNoDonor or
        FolderRowKind.LocalChangesNotShared or FolderRowKind.LocalDivergence or FolderRowKind.Conflicts or
        FolderRowKind.BlockedGeneric or FolderRowKind.DownloadIntegrityFailure;
}
