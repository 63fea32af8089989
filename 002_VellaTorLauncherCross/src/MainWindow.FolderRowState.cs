using System.Collections.ObjectModel;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

// Per-folder row state kept between status reports, and the visible log rows.
public partial class MainWindow
{
    // When each folder entered Checking; removed when it leaves.
    private readonly Dictionary<string, DateTimeOffset> _folderCheckingSinceUtc = new(StringComparer.OrdinalIgnoreCase);

    // Since when a folder's state has stood without proof.
    private readonly Dictionary<string, DateTimeOffset> _folderUnprovenSince = new(StringComparer.OrdinalIgnoreCase);

    // The last report each folder's relay progress was measured against.
    private readonly Dictionary<string, SyncStatusReport> _relayProgressBaselineByFolder = new(StringComparer.OrdinalIgnoreCase);

    // The snapshot each row's diagnosis was last projected from, for relocalizing.
    private readonly Dictionary<string, FolderStatusDiagnosisSnapshot> _lastDiagnosisSnapshotByFolder = new(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<string, RetiredStatusEnvelopeState> _statusEnvelopeStateByFolder = new(StringComparer.OrdinalIgnoreCase);

    // Folders created here, with the list sequence at creation.
    private readonly Dictionary<string, long> _createdLiveFolderIds = new(StringComparer.OrdinalIgnoreCase);

    // Folders whose root-overlap re-arm failure was already reported.
    private readonly HashSet<string> _rootOverlapRearmFailedReported = new(StringComparer.OrdinalIgnoreCase);

    private IReadOnlyList<string> _leftBehindNoticePaths = [];

    private readonly ObservableCollection<LogEntryViewModel> _visibleLogEntries = new();

    /// <summary>Single-folder form of the folder operation admission.</summary>
    private FolderOperationCoordinator.Lease? BeginFolderOperation(
        TransferOperationContext context, string folderId, string statusKey) =>
        BeginFolderOperation(context, [folderId], statusKey);

    /// <summary>The relay's subscription snapshot for the folder is held and lists at least one device.</summary>
    private bool FolderSubscriptionsHasServerContent(string folderId, out FolderSubscriptions? snapshot) =>
        _folderSubscriptionSnapshots.TryGetValue(folderId, out snapshot) && snapshot.Devices.Count > 0;

    /// <summary>
    /// A fresh report of unshared local changes holds the folder (the first sighting's time is
    /// kept, the report refreshed); a fresh settled report with no cause releases it. Other
    /// reports, and stale ones, leave the hold as it is.
    /// </summary>
    private void TrackHeldLocalChanges(SyncStatusReport report, bool isFreshObservation, DateTimeOffset observedUtc)
    {
        if (!isFreshObservation) return;
        if (report.Cause == SyncCause.LocalChangesNotShared)
        {
            var since = _heldLocalChangesByFolder.TryGetValue(report.FolderId, out var held) ? held.ObservedUtc : observedUtc;
            _heldLocalChangesByFolder[report.FolderId] = (report, since);
            return;
        }
        if (report.Cause is SyncCause.None or SyncCause.Ok
            && report.Phase is SyncPhase.Synced or SyncPhase.Live or SyncPhase.SyncCurrent or SyncPhase.Idle)
            _heldLocalChangesByFolder.Remove(report.FolderId);
    }
}
