/*
 * Turns per-folder sync status reports into the state, status text and attention of each folder's
 * dashboard row. A live report enters through OnFolderStatusReport, passes through
 * ApplyFolderStatusReportAt and reaches the core method. The core method drops reports refused by
 * the agent-UI run tracker, reports arriving out of order, and reports for missing, excluded or
 * stopping folders. It then projects and normalizes observed activity, caches the report, updates
 * relay health timestamps, reduces the report to a FolderRowKind and paints the view model. A
 * stored sync-check proof overrides that painting only while later reports stay settled with the
 * same digest and the enabled full-sync device set is unchanged; otherwise the proof is dropped,
 * and a row still showing it is repainted as Checking.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using VellaTor.Core;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Localization;
using SkiaSharp;
using QRCoder;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// The total is the larger of planned and done, so a transfer that outgrew its plan never shows
    /// more done than total. For example, 10 MB planned and 12 MB done shows as 12 MB of 12 MB. The
    /// file counts are handled the same way.
    /// </summary>
    internal static string FormatFolderProgressText(FolderTransferProgress progress)
    {
        var total = Math.Max(progress.BytesPlanned, progress.BytesDone);
        var totalFiles = Math.Max(progress.FilesPlanned, progress.FilesDone);
        // Zero bytes are written as "0 B" directly rather than through FormatSize.
        var done = progress.BytesDone == 0
            ? "0 B"
            : LauncherHelpers.FormatSize(progress.BytesDone);
        // A transfer with at most one file, such as 1 planned and 0 done, shows only the byte
        // counts and leaves out the file counter.
        if (totalFiles <= 1)
            return Loc.TF("Dash_Progress_BytesOnly", done, LauncherHelpers.FormatSize(total));

        return Loc.TF("Dash_Progress_Format", done, LauncherHelpers.FormatSize(total), progress.FilesDone, totalFiles);
    }

    /// <summary>
    /// Remaining bytes are the stretched total minus the bytes done, clamped at zero. For example,
    /// 100 planned and 40 done leaves 60; 120 done makes the total 120 and leaves 0. Nothing left
    /// yields an empty string rather than a "0 left" label.
    /// </summary>
    internal static string FormatFolderProgressRemaining(FolderTransferProgress progress)
    {
        var total = Math.Max(progress.BytesPlanned, progress.BytesDone);
        var left = Math.Max(0L, total - progress.BytesDone);
        return left <= 0 ? string.Empty : Loc.TF("Folders_Progress_Left", LauncherHelpers.FormatSize(left));
    }

    /// <summary>
    /// Returns null when the row shows no text or no progress was painted, so the caller keeps what
    /// it has. Otherwise it rebuilds the text in the current language from the painted progress
    /// values.
    /// </summary>
    internal static string? RelocalizedFolderProgressText(
        string? shownText, FolderTransferProgress? painted)
        => string.IsNullOrEmpty(shownText) || painted is not { } progress
            ? null
            : FormatFolderProgressText(progress);

    /// <summary>
    /// Live reports are always treated as fresh observations, never as relocalization repaints, and
    /// are stamped with the current UTC time.
    /// </summary>
    private void OnFolderStatusReport(SyncStatusReport r)
        => ApplyFolderStatusReport(r, isRelocalize: false, isFreshObservation: true);

    private void ApplyFolderStatusReport(SyncStatusReport r, bool isRelocalize, bool isFreshObservation)
        => ApplyFolderStatusReportAt(r, isRelocalize, isFreshObservation, DateTimeOffset.UtcNow);

    /// <summary>
    /// Diagnostics are looked up by the trimmed folder id; a null id is looked up as an empty
    /// string.
    /// </summary>
    private string? FolderKeyOfferDiagnosticsLine(FolderViewModel vm)
        => _folderKeyOfferWatch.DescribeForDiagnostics((vm.FolderId ?? string.Empty).Trim());

    /// <summary>
    /// Yields a label only when the trimmed id is non-empty and the watch says the key was never
    /// offered. The label prefers the local path shortened to 46 characters and falls back to the
    /// display name when the path is blank.
    /// </summary>
    private string? FolderKeyNeverOfferedLabel(FolderViewModel vm)
    {
        var folderId = (vm.FolderId ?? string.Empty).Trim();
        if (folderId.Length == 0 || !_folderKeyOfferWatch.IsNeverOffered(folderId)) return null;
        return string.IsNullOrWhiteSpace(vm.LocalPath)
            ? vm.DisplayName
            : FolderPathDisplay.Shorten(vm.LocalPath, 46);
    }

    /// <summary>
    /// True when a transfer completed or the startup reconcile finished. It is also true when
    /// Synced with all files done or nothing left to send, for example Synced at 3 of 5 files but
    /// with zero total bytes and no queued uploads. Converging counts only with all files done,
    /// zero total bytes and no queued uploads.
    /// </summary>
    internal static bool ShouldRetireFolderTransferTelemetry(SyncStatusReport r)
        => r.Cause == SyncCause.TransferCompleted ||
           (r.Phase == SyncPhase.Synced &&
               (r.FilesDone >= r.FilesTotal || (r.BytesTotal == 0 && r.QueuedUploads == 0))) ||
           (r.Phase == SyncPhase.Converging && r.FilesDone >= r.FilesTotal &&
               r.BytesTotal == 0 && r.QueuedUploads == 0) ||
           r.Cause == SyncCause.StartupReconcileComplete;

    private void ApplyFolderStatusReportAt(
        SyncStatusReport r, bool isRelocalize, bool isFreshObservation, DateTimeOffset observedUtc)
        => ApplyFolderStatusReportCoreAt(r, isRelocalize, isFreshObservation, observedUtc, null);

    /// <summary>
    /// A non-null source means the report came from an agent UI event. Only such reports go through
    /// the run tracker's accept, handoff and commit checks.
    /// </summary>
    private void ApplyFolderStatusReportCoreAt(
        SyncStatusReport r, bool isRelocalize, bool isFreshObservation,
        DateTimeOffset observedUtc, AgentUiEvent? source)
    {
        // Until the run's baseline is complete, only source-tagged reports are applied.
        if (_agentUiRuns.IsIncomplete(r.FolderId) && source is null) return;
        // The rejection is recorded against the source event before the report is dropped, so
        // nothing in the row changes.
        if (source is not null && !_agentUiRuns.CanAcceptStatus(source, r))
        {
            ObserveAgentUiRender(source, "source-rejected");
            return;
        }
        // A source-tagged, initialized report that would heal the run's gap takes over from any
        // folder scan in progress. The scan is not projected into the report, and it is removed
        // once the report commits.
        var consumesHandoff = source != null && r.Phase != SyncPhase.Uninitialized
                              && _agentUiRuns.WouldHealGap(source);
        var scanning = _folderScans.IsScanning(r.FolderId) && !consumesHandoff;

        // The raw report is kept because relay progress is judged on what was received, not on
        // activity projected from scans or telemetry.
        var beforeTelemetry = r;
        r = SyncStatusInvariant.Normalize(ProjectObservedActivity(
            r, scanning,
            _telemetry.HasRecentInFlight(r.FolderId, observedUtc)));

        // Rows are matched by exact folder id; a report for a folder with no row is only recorded.
        var vm = _folderViewModels.FirstOrDefault(f => f.FolderId == r.FolderId);
        if (vm is null)
        {
            ObserveAgentUiRender(source, "missing-row");
            return;
        }
        if (TryPaintExcludedFolder(vm))
        {
            ObserveAgentUiRender(source, "excluded");
            return;
        }

        // While sync is stopping, a fresh report paints the folder as not running;
        // relocalization repaints keep the current folder view.
        if (_syncStopping && !isRelocalize)
        {
            ApplyFolderState(vm, FolderSyncState.AgentNotRunning);
            ObserveAgentUiRender(source, "sync-stopping");
            return;
        }

        // Ordering is checked only for fresh observations, against the last applied report or the
        // ordering saved before a gap. Relocalization repaints skip this check and reuse cached
        // reports.
        if (isFreshObservation
            && (_lastStatusByFolder.TryGetValue(r.FolderId, out var lastForOrder)
                || _agentUiStatusOrderingBeforeGap.TryGetValue(r.FolderId, out lastForOrder))
            && !AcceptStatusEnvelopeForFolder(r, lastForOrder))
        {
            ObserveAgentUiRender(source, "old-envelope");
            return;
        }
        // When the run tracker commits the report, the handoff scan is cleared and the folder's
        // telemetry is marked idle.
        if (source != null && _agentUiRuns.CommitStatus(source, r))
        {
            if (consumesHandoff) _folderScans.Remove(r.FolderId);
            _telemetry.NoteFolderIdle(r.FolderId);
        }
        // Once a report passes the ordering check, the pre-gap ordering is no longer needed; later
        // checks use the last applied status instead.
        _agentUiStatusOrderingBeforeGap.Remove(r.FolderId);

        TrackHeldLocalChanges(r, isFreshObservation, observedUtc);
        // The previous conflict count is read before the cache is overwritten, so a change can be
        // detected below. It is null for a folder's first report.
        int? previousConflicts = _lastStatusByFolder.TryGetValue(r.FolderId, out var stalePrevious)
            ? stalePrevious.Conflicts : null;
        _lastStatusByFolder[r.FolderId] = r;
        if (isFreshObservation)
            ApplyIncomingChangeNotices(vm, r);
        // Hold release is noted only when an earlier report exists, and it is given both the old
        // and the new cause.
        if (isFreshObservation && stalePrevious != null)
            UploadLedgerStartup.NoteFolderHoldReleased(stalePrevious.Cause, r.Cause);

        // Only freshly-loaded progress (not relocalization repaints) marks the relay as
        // healthy.
        if (isFreshObservation)
        {
            _lastStatusReceivedUtcByFolder[r.FolderId] = observedUtc;
            if (r.Cause == SyncCause.SettledSessionTransport)
                WakeRelayHealthProbeOnTransportFailure();

            // The shared relay-progress time only moves forward. It is set when this folder's raw
            // report shows progress against the raw baseline kept from its previous fresh report.
            if (ShowsRelayProgress(
                    _relayProgressBaselineByFolder.GetValueOrDefault(r.FolderId), beforeTelemetry)
                && (_lastRelayProgressUtc is not { } knownRelayProgress
                    || observedUtc > knownRelayProgress))
            {
                _lastRelayProgressUtc = observedUtc;
            }
            // The baseline is replaced on every fresh report, whether or not progress was seen.
            _relayProgressBaselineByFolder[r.FolderId] = beforeTelemetry;

            // While a relay-unreachable probe is running, each fresh report queues a coherence
            // update on the UI thread.
            if (_relayUnreachableProbeStartedUtc is not null)
                Dispatcher.UIThread.Post(UpdateThisDeviceCoherence);
        }
        // The result of adding the folder id to the structured set, together with the old and new
        // conflict counts, decides whether conflict counts are requested again.
        if (ShouldRecountOnStatus(_structuredFolders.Add(r.FolderId), previousConflicts, r.Conflicts))
            RequestConflictCountRefresh();

        // The render is recorded as cached here, once the report is stored, before any
        // row-specific painting.
        ObserveAgentUiRender(source, "cached", true);

        // If this folder's root overlaps another synced root, do not overwrite its row with generic statuses (like "Waiting for other device")
        if (vm.IsRootOverlapBlocked)
        {
            if (!isRelocalize) RefreshStructuredSyncStatus();
            return;
        }

        // Once a status report supersedes file progress, the progress belongs to a
        // previous transfer generation. Do not let its late telemetry callback resurrect
        // it.
        if (!isRelocalize && ShouldRetireFolderTransferTelemetry(r))
            _telemetry.NoteFolderIdle(r.FolderId);

        // Fresh progress resets the stuck timer.
        if (!isRelocalize && _folderStuck.TryGetValue(r.FolderId, out var existing))
            existing.RegisterProgress();

        // The reducer sees the row's current state, the normalized report, whether the report is
        // fresh, and whether an unknown required peer exists right now.
        var kind = FolderPresentationReducer.ReduceStructuredStatus(
            vm.SyncState, r, isFreshObservation,
            HasUnknownRequiredPeer(r.FolderId, DateTimeOffset.UtcNow));

        // Held local changes take precedence over a donor wait. A WaitingDonor or StrandedNoDonor
        // result for a folder with a held entry becomes LocalChangesNotShared.
        if ((kind == FolderRowKind.WaitingDonor
             || kind == FolderRowKind.StrandedNoDonor) &&
            _heldLocalChangesByFolder.ContainsKey(r.FolderId))
        {
            kind = FolderRowKind.LocalChangesNotShared;
        }

        // The chosen kind is cached per folder, and RepaintInvalidatedSyncCheckProof compares
        // against it later. It is cached before the hold watch runs, so that watch sees every
        // report, not just E2E ones.
        _lastFolderRowKindByFolder[r.FolderId] = kind;
        var deviceWithoutE2eClearing = _deviceWithoutE2eHoldWatch.Observe(
            r.FolderId, r, observedUtc);

        // These two locals are assigned only by the cases that compute state and stickiness
        // instead of fixing them.
        FolderSyncState state;
        bool attentionSticky;
        switch (kind)
        {
            case FolderRowKind.Syncing:
                ApplyFolderState(vm, FolderSyncState.Syncing);
                vm.StatusText = Loc.T(SyncingStatusKey(r.Phase));
                break;
            case FolderRowKind.Preparing:
                ApplyFolderState(vm, FolderSyncState.Syncing);
                vm.StatusText = Loc.T("Dash_State_Preparing");
                break;
            // A plain up-to-date row replaces its status text only while a coverage wait is noted;
            // otherwise it keeps the text that ApplyFolderState leaves.
            case FolderRowKind.UpToDate:
                ApplyFolderState(vm, FolderSyncState.InSync);
                if (NoteCoverageWait(r))
                    vm.StatusText = Loc.T("SyncCheck_Incomplete_Title");
                break;
            case FolderRowKind.UpToDateVerified:
                ApplyFolderState(vm, FolderSyncState.InSync);
                vm.StatusText = NoteCoverageWait(r)
                    ? Loc.T("SyncCheck_Incomplete_Title") : Loc.T("Dash_State_UpToDate");
                // With incomplete fleet coverage, the attention is the "why" of a one-off
                // diagnosis for an in-sync, verified row. Otherwise it shows how long ago the
                // folder was verified.
                vm.AttentionReason = r.FleetCoverageIncomplete
                    ? FolderStatusDiagnosisProjector.Project(new FolderStatusDiagnosisSnapshot
                    {
                        State = FolderSyncState.InSync,
                        RowKind = FolderRowKind.UpToDateVerified,
                        Report = r, ReportReceivedUtc = DateTimeOffset.UtcNow,
                        AgentRunning = true,
                        PeerDeviceNamesById = RelevantFolderDeviceNamesById(r.FolderId),
                        OnlinePeerDeviceIds = OnlineFolderPeerIds(r.FolderId, DateTimeOffset.UtcNow),
                    }).Why
                    : Loc.TF("Dash_Verified_CheckedAgo",
                        LauncherHelpers.FormatTimeAgo(r.LastVerifiedUtc));
                break;
            case FolderRowKind.Checking:
                ApplyFolderState(vm, FolderSyncState.Checking);
                break;
            case FolderRowKind.Backfill:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.AttentionReason = Loc.TF("Dash_Attention_Backfill",
                    r.FilesDone, r.FilesTotal);
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.DiskFull:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.StatusText = Loc.T("Dash_State_DiskFull");
                vm.AttentionReason = Loc.T("Dash_Attention_DiskFull");
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.RootMissing:
                // Never silently re-create a synced folder at its old LocalRoot.
                PaintRootMissing(vm);
                // Parking happens only for a fresh repaint; a relocalization only repaints the
                // missing-root row.
                if (!isRelocalize) ParkRootMissingFolder(r.FolderId);
                break;
            case FolderRowKind.SignedOut:
                // The row is a sticky sign-out error only when the session is known to be false or
                // the expired banner is showing. Otherwise it is painted as offline.
                if (AccountSessionForUi == false || SessionExpiredBanner.IsVisible)
                {
                    ApplyFolderState(vm, FolderSyncState.Error);
                    vm.StatusText = Loc.T("Dash_State_SignedOut");
                    vm.AttentionReason = Loc.T("Dash_Attention_SignedOut");
                    vm.AttentionIsSticky = true;
                }
                else
                {
                    ApplyFolderState(vm, FolderSyncState.Offline);
                }
                break;
            case FolderRowKind.Quota:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.StatusText = Loc.T("Dash_State_QuotaExceeded");
                vm.AttentionReason = Loc.T("Dash_Attention_Quota");
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.LocalFolderUnreadable:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.StatusText = Loc.T("Dash_State_LocalFolderUnreadable");
                vm.AttentionReason = Loc.T("Dash_Attention_LocalFolderUnreadable");
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.FolderNotWritable:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.StatusText = Loc.T("Dash_State_FolderNotWritable");
                vm.AttentionReason = Loc.T("Dash_Attention_FolderNotWritable");
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.E2ePolicyDowngradeRefused:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.StatusText = Loc.T("Dash_State_E2ePolicyDowngradeRefused");
                vm.AttentionReason = Loc.T("Dash_Attention_E2ePolicyDowngradeRefused");
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.E2eDeviceWithoutEncryption:
                (state, attentionSticky) = DeviceWithoutE2eHoldWatch.RowPresentation(deviceWithoutE2eClearing);
                ApplyFolderState(vm, state);
                vm.StatusText = Loc.T("Dash_State_E2eDeviceWithoutEncryption");
                vm.AttentionReason = Loc.T("Dash_Attention_E2eDeviceWithoutEncryption");
                vm.AttentionIsSticky = attentionSticky;
                break;
            case FolderRowKind.E2ePlaintextRevisionRefused:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.StatusText = Loc.T("Dash_State_E2ePlaintextRevisionRefused");
                vm.AttentionReason = Loc.T("Dash_Attention_E2ePlaintextRevisionRefused");
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.FileOverRelayLimit:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.StatusText = Loc.T("Dash_State_FileOverRelayLimit");
                vm.AttentionReason = FolderStatusDiagnosisProjector.DescribeOverRelayLimit(r);
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.JoinedNotSyncing:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.AttentionReason = Loc.T("Dash_Attention_JoinedNotSyncing");
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.FolderKeyUnavailable:
                // The never-offered label decides the state, the stickiness, the headline and the
                // explanation. When the label exists, the explanation also depends on whether this
                // device is known to own the folder.
                attentionSticky = FolderKeyNeverOfferedLabel(vm) is not null;
                ApplyFolderState(vm, attentionSticky
                    ? FolderSyncState.FolderKeyNeverOffered
                    : FolderSyncState.FolderKeyUnavailable);
                vm.AttentionIsSticky = attentionSticky;
                vm.StatusText = FolderStatusDiagnosisProjector
                    .FolderKeyUnavailableHeadline(FolderKeyNeverOfferedLabel(vm) is not null);
                vm.AttentionReason = FolderKeyNeverOfferedLabel(vm) is { } never
                    ? FolderStatusDiagnosisProjector.FolderKeyNeverOfferedWhy(
                        never, vm.OwnershipKnown && vm.IsOwner)
                    : Loc.T("Dash_Attention_FolderKeyUnavailable");
                break;
            case FolderRowKind.LocalDivergence:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.AttentionReason = Loc.T("Dash_Attention_LocalDivergence");
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.PathCollision:
                ApplyFolderState(vm, FolderSyncState.Error);
                // The headline depends on whether any incompatible inbound paths survive
                // sanitizing. At least one gives the name headline; none gives the generic
                // collision text.
                vm.StatusText = SyncStatusReport
                    .SanitizeAffectedPaths(r.IncompatibleInboundPaths, bounded: false).Count > 0
                    ? Loc.T("FolderName_Headline")
                    : Loc.T("Dash_State_PathCollision");
                vm.AttentionReason = FolderStatusDiagnosisProjector.PathCollisionAttention(r);
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.LocalChangesNotShared:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.AttentionReason = DescribeLocalChangesNotShared(
                    ReadAuthoritativeFolderRole(r.FolderId));
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.Conflicts:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.AttentionReason = Loc.TF("Dash_Attention_Conflicts",
                    r.ConflictDecisionsRequired.ToString("N0"));
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.NoSubscriber:
                ApplyFolderState(vm, FolderSyncState.NoDevices);
                vm.AttentionReason = DescribeTerminalWait(
                    FolderRowKind.NoSubscriber, r, default);
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.WaitingDonor:
            {
                // Donor peers are resolved inside each donor case, and braces scope the local to
                // that case.
                var donor = ResolveDonorWaitPeers(r.FolderId);
                ApplyFolderState(vm, FolderSyncState.Pending);
                vm.StatusText = DescribeDonorWaitStatus(r, donor);
                vm.AttentionReason = DescribeTerminalWait(
                    FolderRowKind.WaitingDonor, r, donor);
                break;
            }
            case FolderRowKind.StrandedNoDonor:
            {
                var donor = ResolveDonorWaitPeers(r.FolderId);
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.AttentionReason = DescribeTerminalWait(
                    FolderRowKind.StrandedNoDonor, r, donor);
                vm.AttentionIsSticky = true;
                break;
            }
            case FolderRowKind.WaitingServer:
                ApplyFolderState(vm, FolderSyncState.Offline);
                vm.AttentionReason = Loc.T("Dash_Waiting_Server");
                break;
            case FolderRowKind.WaitingPeer:
                ApplyFolderState(vm, FolderSyncState.Pending);
                vm.StatusText = DescribeWaitingPeerStatus(r);
                // Coverage incomplete shows the incomplete body. Waiting for a shadow, or for a
                // peer with no queued uploads, shows "peer syncing". Anything else shows the
                // queued upload count, for example 4 for WaitingForPeer with 4 uploads queued.
                vm.AttentionReason = r.Cause == SyncCause.CoverageIncomplete
                    ? Loc.T("SyncCheck_Incomplete_Body")
                    : r.Cause == SyncCause.WaitingForShadow ||
                      (r.Cause == SyncCause.WaitingForPeer && r.QueuedUploads == 0)
                        ? Loc.T("Dash_Waiting_PeerSyncing") : Loc.TF("Dash_Waiting_Peer", r.QueuedUploads);
                break;
            case FolderRowKind.WaitingRateLimited:
                ApplyFolderState(vm, FolderSyncState.Syncing);
                vm.AttentionReason = Loc.T("Dash_Waiting_RateLimited");
                break;
            case FolderRowKind.WaitingRelayThrottled:
                ApplyFolderState(vm, FolderSyncState.Pending);
                vm.AttentionReason = Loc.T("Dash_Waiting_RelayThrottled");
                break;
            case FolderRowKind.WaitingFileInUse:
                ApplyFolderState(vm, FolderSyncState.Pending);
                vm.AttentionReason = Loc.TF("Dash_Waiting_FileInUse", r.BlockedFiles);
                break;
            case FolderRowKind.WaitingUploadsHeld:
                ApplyFolderState(vm, FolderSyncState.Pending);
                vm.StatusText = Loc.T("Dash_State_UploadsHeld");
                vm.AttentionReason = Loc.T("Dash_Waiting_UploadsHeld");
                break;
            case FolderRowKind.BlockedGeneric:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.AttentionReason = Loc.T("Dash_Attention_NoProgress");
                vm.AttentionIsSticky = true;
                break;
            case FolderRowKind.DownloadIntegrityFailure:
                ApplyFolderState(vm, FolderSyncState.Error);
                vm.AttentionReason = Loc.T("Dash_Attention_NoProgress");
                vm.AttentionIsSticky = true;
                break;
            // A resting row with no change keeps whatever it already shows.
            case FolderRowKind.RestingUnchanged:
                break;
        }

        // A still-valid sync-check proof overrides the reducer's painting. The kind is then
        // re-derived from the stored proof's result, or from the proof's state when no proof is
        // stored, and cached again.
        var observedSyncCheck = ResolveFreshSyncCheckPresentation(r, observedUtc);
        if (observedSyncCheck is not null)
        {
            ApplyFolderState(vm, observedSyncCheck.State);
            // Only a proof that paints an error keeps its attention sticky.
            vm.AttentionIsSticky = observedSyncCheck.State == FolderSyncState.Error;
            kind = _syncCheckProofByFolder.TryGetValue(
                    r.FolderId, out var observedSyncCheckProof)
                ? observedSyncCheckProof.Folder.Status == SyncCheckStatus.ConvergenceRefreshInProgress
                  && r.Phase == SyncPhase.Converging
                  ? FolderPresentationReducer.ClassifyStatusRow(
                      r, folderIdInbound: false, deviceWithoutE2eClearing: false)
                  : RowKindForSyncCheckResult(
                      observedSyncCheckProof.Folder, observedSyncCheckProof.RefusePass)
                : RowKindForState(observedSyncCheck.State, r);
            _lastFolderRowKindByFolder[r.FolderId] = kind;
        }

        // A folder with held local changes is diagnosed from its held report.
        var statusForTrayWait = kind == FolderRowKind.LocalChangesNotShared
                                && _heldLocalChangesByFolder.TryGetValue(r.FolderId, out var heldForWait)
            ? heldForWait.Report : r;
        ApplyCanonicalFolderDiagnosis(vm, kind, statusForTrayWait, observedSyncCheck?.Detail, null,
            FolderStatusLocalCondition.None, observedUtc,
            kind == FolderRowKind.LocalChangesNotShared &&
            _heldLocalChangesByFolder.TryGetValue(r.FolderId, out var held)
                ? held.ObservedUtc : null);
        // Settled states with no transfer clear the progress bar and text, so stale transfer
        // numbers do not remain visible.
        if (FolderPresentationReducer.IsSettledNoTransferState(vm.SyncState))
        {
            vm.ProgressText = string.Empty;
            vm.ProgressPercent = 0;
        }
        // The excluded note is rebuilt on every applied report, and its tooltip is built from the
        // new note.
        vm.ExcludedNote = DescribeExcludedNote(r);
        vm.ExcludedNoteTooltip = DescribeExcludedTooltip(r, vm.ExcludedNote);

        // The detail pane is rebuilt only when it is open on this folder.
        if (_folderDetailOpenFolderId == r.FolderId)
            PopulateFolderDetail(r.FolderId);
        // Relocalization skips the structured status refresh, but the device sync banner is
        // refreshed every time.
        if (!isRelocalize)
            RefreshStructuredSyncStatus();
        RefreshDeviceSyncBanner();
    }

    /// <summary>
    /// "Pending" is shown only when the agent waits for a peer while uploads are queued; every
    /// other waiting-peer row says it is waiting for the peer.
    /// </summary>
    internal static string DescribeWaitingPeerStatus(SyncStatusReport r)
        => r.Cause == SyncCause.WaitingForPeer && r.QueuedUploads > 0
            ? Loc.T("Dash_State_Pending") : Loc.T("Dash_State_WaitingForPeer");

    /// <summary>
    /// Returns the proof's row presentation, or null when there is no usable proof; any proof found
    /// unusable is removed.
    /// </summary>
    private SyncCheckPresentation.FolderRowPresentation? ResolveFreshSyncCheckPresentation(
        SyncStatusReport report, DateTimeOffset nowUtc)
    {
        // Verification proves agreement in its snapshot. It cannot hide a newer structured
        // local refusal.
        if (_heldLocalChangesByFolder.ContainsKey(report.FolderId) ||
            HasRootBindingRefusal(report.FolderId))
        {
            _syncCheckProofByFolder.Remove(report.FolderId);
            return null;
        }

        // Every listed condition must hold for the proof to apply. For example, a Synced report
        // with a matching digest still drops the proof once its expiry time has passed or its
        // verification is no longer fresh.
        if (!_syncCheckProofByFolder.TryGetValue(report.FolderId, out var proof))
            return null;
        // The proof holds only for a settled report with the same digest while it is
        // unexpired and fresh; any other report drops it.
        if (report.Phase != SyncPhase.Synced ||
            report.Cause != SyncCause.None ||
            string.IsNullOrWhiteSpace(report.Digest) ||
            !string.Equals(report.Digest, proof.Digest, StringComparison.Ordinal) ||
            nowUtc >= proof.ExpiresAtUtc ||
            !FolderPresentationReducer.IsVerificationFresh(proof.VerifiedUtc, nowUtc))
        {
            _syncCheckProofByFolder.Remove(report.FolderId);
            return null;
        }

        return SyncCheckPresentation.FolderRow(proof.Folder, proof.RefusePass);
    }

    private void StoreFolderSubscriptionSnapshot(
        string folderId, FolderSubscriptions snapshot)
    {
        // A proof stays valid only while the enabled full-sync device set is unchanged.
        if (_syncCheckProofByFolder.TryGetValue(folderId, out var storedSyncProof) &&
            !(storedSyncProof.SubscribedDeviceIds?.SetEquals(
                EnabledFullSyncDeviceIds(snapshot)) ?? false))
        {
            InvalidateSyncCheckProof(folderId);
        }

        _folderSubscriptionSnapshots[folderId] = snapshot;
        // This device's own entry is the runner's "not synced here" hold: switched off, the folder's agent
        // stops; switched on again, the next start pass starts it. The hold is kept as the folder's resting
        // state, which the next start's settings load hands the runner before any agent starts.
        if (snapshot.Devices.FirstOrDefault(device =>
                string.Equals(device.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase)) is { } self)
        {
            _folderRunner.SetSubscriptionDisabled(folderId, !self.Enabled);
            PersistFolderRestingStateIfChanged(folderId, self.Enabled ? FolderSyncState.Idle : FolderSyncState.NotSyncedHere);
        }
    }

    /// <summary>
    /// Repaints as Checking a row still showing the removed proof's result. A folder with no row is
    /// ignored.
    /// </summary>
    private void RepaintInvalidatedSyncCheckProof(
        string folderId, SyncCheckResultProof proof)
    {
        var vm = _folderViewModels.FirstOrDefault(candidate => candidate.FolderId == folderId);
        if (vm is null) return;
        var presentation = SyncCheckPresentation.FolderRow(proof.Folder, proof.RefusePass);
        var presentedRowKind = RowKindForSyncCheckResult(proof.Folder, proof.RefusePass);
        // The row counts as showing the proof when its state matches and either the cached kind
        // matches (with a diagnosis present) or the status text matches exactly.
        var rowKindAlreadyMatches = vm.StatusDiagnosis is not null
                                    && _lastFolderRowKindByFolder.TryGetValue(
                                        folderId, out var cachedRowKind)
                                    && cachedRowKind == presentedRowKind;
        // Only a row still showing this proof's result is repainted.
        if (vm.SyncState != presentation.State
            || !rowKindAlreadyMatches
               && !string.Equals(vm.UnflattenedStatusText, presentation.StatusText,
                   StringComparison.Ordinal))
        {
            return;
        }

        // The row falls back to Checking with non-sticky attention until a new report or proof
        // paints it again.
        ApplyFolderState(vm, FolderSyncState.Checking);
        _lastFolderRowKindByFolder[folderId] = FolderRowKind.Checking;
        vm.AttentionIsSticky = false;
    }

    /// <summary>
    /// The set includes only devices that are enabled and support full folder sync. Blank ids are
    /// dropped, and ids are compared case-insensitively.
    /// </summary>
    private static IReadOnlySet<string> EnabledFullSyncDeviceIds(
        FolderSubscriptions snapshot)
        => snapshot.Devices
            .Where(device => device.Enabled && device.SupportsFullFolderSync)
            .Select(device => device.DeviceId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The proof is removed first, then used for the repaint; a folder without a proof is left
    /// alone.
    /// </summary>
    private void InvalidateSyncCheckProof(string folderId)
    {
        if (_syncCheckProofByFolder.Remove(
            folderId, out var proof))
        {
            RepaintInvalidatedSyncCheckProof(folderId, proof);
        }
    }

    /// <summary>
    /// Drops all proofs at once without repainting any row.
    /// </summary>
    private void ClearSyncCheckProofs() => _syncCheckProofByFolder.Clear();

}
