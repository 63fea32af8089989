/*
 * Turns the window's in-memory folder state into user-facing results: the local-changes review
 * dialog, the explicit sync check, folder-access blocks and rechecks, resync requests and live
 * transfer lines. A sync check starts in BuildSyncCheckFolderInputs, which reads only last-known
 * reports and row states. SyncCheckDialog then runs the check, and
 * ApplySyncCheckOutcomeWithExpiryAt maps each folder result onto its row and decides whether to
 * keep a time-limited proof for it. Work that awaits captures the account generation first and
 * drops its result if the window is closing or the account changed meanwhile. Row state, the last
 * report, held local changes and proofs are kept in per-folder dictionaries that these methods
 * read and update together.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Core.Conflicts;
using VellaTor.Core.Paths;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Folder paths a runner reported as denied / stalled at the OS layer
    /// (TCC). Cleared when the path re-probes readable on a permission recheck.
    /// </summary>
    private readonly HashSet<string> _tccBlockedFolderPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paths for which the user has already been told about a block. HashSet.Add returning true is
    /// what lets ApplyTccFolderPermissionBlocked log and toast only once per path. A successful
    /// recheck removes the entry, so a later block is announced again.
    /// </summary>
    private readonly HashSet<string> _reportedTccBlockedFolderPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Checked after each await in the re-arm, resume and recheck paths so their work is dropped
    /// once the window is closing.
    /// </summary>
    private bool _isClosing;
    /// <summary>
    /// Used here to drop the UI's cached folder read before a permission recheck and to retry
    /// pending folder session removal after one succeeds.
    /// </summary>
    private readonly AuthTokenService _auth;
    /// <summary>
    /// Callers capture a generation before awaiting and compare it with IsCurrent afterwards; a
    /// mismatch means the account changed and the result is discarded.
    /// </summary>
    private readonly AccountGenerationGate _accountGeneration = new();
    /// <summary>
    /// When null, OnCheckSyncStatusRequested returns at once and no check dialog opens.
    /// </summary>
    private SyncCheckService? _syncCheck;
    /// <summary>
    /// Dereferenced with the null-forgiving operator below, so the block and resync paths expect it
    /// to be set.
    /// </summary>
    private FolderRunnerService? _folderRunner;
    /// <summary>
    /// Compared ordinally with each check cell's DeviceId to find this device's digest.
    /// </summary>
    private string? _deviceId;
    /// <summary>
    /// Row lookups use ordinal comparison in the sync-check and transfer paths and case-insensitive
    /// comparison in the access and resync paths.
    /// </summary>
    private readonly ObservableCollection<FolderViewModel> _folderViewModels = new();
    /// <summary>
    /// Passed to SyncCheckFolderSnapshotPolicy.Decide together with the row state and last report.
    /// </summary>
    private readonly Dictionary<string, string> _folderRestingStates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// When a folder has an entry, its enabled full-sync device ids are stored in a new proof; with
    /// no entry the proof gets null.
    /// </summary>
    private readonly Dictionary<string, FolderSubscriptions> _folderSubscriptionSnapshots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// True when the user explicitly paused sync. Used to suppress the agent
    /// from auto-restarting on polling events.
    /// </summary>
    private bool _syncStoppedByUser;
    // Folders this launcher wants running.
    private List<FolderEntry> _folders = new();
    // Per-folder escalation state, kept so it survives every tick.
    private readonly Dictionary<string, FolderStuckEscalation> _folderStuck = new();
    // Last report per folder, so selecting a row can show its detail with no
    // live event needed. Keyed by folder id.
    private readonly Dictionary<string, SyncStatusReport> _lastStatusByFolder = new();
    /// <summary>
    /// Proof kept from an explicit check. It is written only for a non-expired outcome with a
    /// benign row state and a digest for this device; every other path removes or invalidates it.
    /// </summary>
    private readonly Dictionary<string, SyncCheckResultProof> _syncCheckProofByFolder = new();
    /// <summary>
    /// Last row kind chosen for each folder, written by the sync-check apply path.
    /// </summary>
    private readonly Dictionary<string, FolderRowKind> _lastFolderRowKindByFolder = new();
    /// <summary>
    /// Folder whose detail panel is currently open, or null when nothing
    /// is selected.
    /// </summary>
    private string? _folderDetailOpenFolderId;
    /// <summary>
    /// Guards against a second check dialog; reset in the finally block so an error in the dialog
    /// does not leave checks disabled.
    /// </summary>
    private bool _syncCheckDialogOpen;
    // Last transfer line painted per folder.
    private readonly Dictionary<string, FolderTransferProgress> _lastPaintedTransferByFolder = new();
    // Read-only last-known contact/folder tables (owned by ContactFolderSnapshotStore).
    private readonly ContactFolderSnapshotStore _contactStore = new();
    /// <summary>
    /// When null, no contributor access request is wired into the dialog and a request returns
    /// Refused.
    /// </summary>
    private MembershipMutationClient? _membershipMutations;
    /// <summary>
    /// Held local-changes report with the time it was observed. While a folder has an entry, an
    /// in-sync check result does not clear the row; it turns it into LocalChangesNotShared.
    /// </summary>
    private readonly Dictionary<string, (SyncStatusReport Report, DateTimeOffset ObservedUtc)> _heldLocalChangesByFolder = new(StringComparer.Ordinal);
    /// <summary>
    /// Returns without a dialog when the folder is unknown or its local path is blank.
    /// </summary>
    private async Task ReviewFolderLocalChangesAsync(string folderId)
    {
        var folder = _folders.FirstOrDefault(f => f.FolderId == folderId);
        if (folder == null || string.IsNullOrWhiteSpace(folder.LocalPath)) return;
        // The role comes from the authoritative role reader; Read and Readonly make the dialog
        // read-only.
        var role = ContactFolderVocabulary.ParseRole(ReadAuthoritativeFolderRole(folder.FolderId));
        var projected = _contactStore.Current.Folders.FirstOrDefault(f =>
            string.Equals(f.FolderId, folder.FolderId, StringComparison.OrdinalIgnoreCase));
        // Null when the current user owns the folder or no readable name is found; the dialog
        // receives it as is.
        var ownerLabel = ResolveFolderOwnerDisplayLabel(projected);
        var dialog = new LocalChangesNotSharedDialog(
            folder.LocalPath, ResolveFolderDisplayLabel(folder.FolderId, folder.DisplayName), role is FolderRole.Read or FolderRole.Readonly);
        // The second argument is true only when the projection says an upgrade was already
        // requested. The request callback is null when there is no mutation client or the role is
        // Read or Readonly.
        dialog.ConfigureContributorAccessRequest(
            ownerLabel,
            projected?.RoleUpgradeRequested == true,
            _membershipMutations != null && role is not (FolderRole.Read or FolderRole.Readonly)
                ? ct => RequestFolderContributorAccessFromDialogAsync(folder.FolderId, ct)
                : null);
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Picks a name for a folder owner. The contact whose id ordinally matches OwnerUserId is
    /// preferred, then the projected OwnerDisplayName. Any candidate that LooksLikeOpaqueUserId
    /// rejects is skipped, and the result is null when no candidate remains or the user is the
    /// owner.
    /// </summary>
    private string? ResolveFolderOwnerDisplayLabel(FolderAccessItem? projected)
    {
        if (projected == null || projected.IsOwner) return null;
        var contact = !string.IsNullOrWhiteSpace(projected.OwnerUserId)
            ? _contactStore.Current.Contacts.FirstOrDefault(c =>
                string.Equals(c.ContactUserId, projected.OwnerUserId, StringComparison.Ordinal))
            : null;
        if (!string.IsNullOrWhiteSpace(contact?.DisplayLabel)
            && !MemberViewModel.LooksLikeOpaqueUserId(contact.DisplayLabel))
            return contact.DisplayLabel.Trim();
        // A null or whitespace-only name trims to an empty string, which falls through to null.
        var ownerDisplay = (projected.OwnerDisplayName ?? string.Empty).Trim();
        return ownerDisplay.Length > 0 && !MemberViewModel.LooksLikeOpaqueUserId(ownerDisplay)
            ? ownerDisplay
            : null;
    }

    /// <summary>
    /// Returns Refused at once when no mutation client exists; otherwise the mutation status goes
    /// straight back to the dialog.
    /// </summary>
    private async Task<AccessRequestMutationStatus> RequestFolderContributorAccessFromDialogAsync(
        string folderId,
        CancellationToken cancellationToken)
    {
        if (_membershipMutations == null) return AccessRequestMutationStatus.Refused;
        var apiBase = ResolveContactApiServerUrl();
        // ConfigureAwait(true) keeps the continuation on the captured context, which the
        // projection refresh below runs on.
        var status = await _membershipMutations
            .RequestContributorAccessAsync(apiBase, folderId, cancellationToken)
            .ConfigureAwait(true);
        // A duplicate request counts as success here, so both outcomes refresh the contact
        // projection. That refresh is called without await, and the status is returned before it
        // finishes.
        if (status is AccessRequestMutationStatus.Succeeded or AccessRequestMutationStatus.DuplicateMutationNoOp)
            RefreshContactProjectionAsync(false);
        return status;
    }

    /// <summary>
    /// Joins a sync-relative path onto its folder root and returns the full path. For example, root
    /// "/data/f" and "a/b.txt" give "/data/f/a/b.txt". It returns null for blank input, for a path
    /// SyncPathSafety treats as the root itself or outside it, and when GetFullPath throws.
    /// </summary>
    internal static string? ResolveLocalChangePath(string rootPath, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(rootPath)
            || string.IsNullOrWhiteSpace(relativePath)
            || SyncPathSafety.IsRootOrEscapes(rootPath, relativePath))
            return null;
        try { return Path.GetFullPath(Path.Combine(rootPath, relativePath)); }
        catch { return null; }
    }

    /// <summary>
    /// The static lambda captures nothing. It reads each folder's preserved listing from a service
    /// path, and Directory.Exists is passed so Build can test paths.
    /// </summary>
    private static PreservedLocalPresentation BuildPreservedLocalPresentation(IReadOnlyList<(string FolderLocalPath, string ActivityLabel)> folders)
        => PreservedLocalPresentation.Build(
            folders,
            static servicePath => PreservedLocalListing.TryRead(servicePath),
            Directory.Exists);
    /// <summary>
    /// Patch one folder's Conflicts count and refresh the
    /// detail dialog if it's showing this folder. Runs on the
    /// UI thread (callers marshal).
    /// </summary>
    private void UpdateFolderConflictCount(string folderId, int remaining)
    {
        // With a previous report, only Conflicts is replaced and the whole report is reapplied.
        // Without one, a minimal report is stored and the detail panel is refreshed only if it is
        // showing this folder.
        if (_lastStatusByFolder.TryGetValue(folderId, out var last))
        {
            ApplyFolderStatusReport(last with { Conflicts = remaining }, false, false);
        }
        else
        {
            // Every field other than FolderId and Conflicts keeps its default value.
            _lastStatusByFolder[folderId] = new SyncStatusReport
            {
                FolderId = folderId,
                Conflicts = remaining,
            };
            if (_folderDetailOpenFolderId == folderId) PopulateFolderDetail(folderId);
        }
    }
    /// <summary>
    /// Recount every folder's conflicts from disk (ordinary conflicts plus the
    /// preserved local listing) and refresh any open dialog. Runs on the UI thread.
    /// </summary>
    private void RecountAllConflicts()
    {
        foreach (var folder in _folders)
        {
            try
            {
                // Ordinary conflicts are counted under the local path. The preserved listing is
                // read from the service directory that SyncPathSafety derives from that path.
                var ordinary = ConflictReview.Count(folder.LocalPath);
                var document = PreservedLocalListing.TryRead(
                    SyncPathSafety.ResolveServiceDirectoryPath(folder.LocalPath));
                // A folder with no preserved listing counts only its ordinary conflicts.
                // For example, 3 ordinary conflicts plus a listing with 2 entries gives 5.
                var remaining = ordinary + (document?.TotalCount ?? 0);
                UpdateFolderConflictCount(folder.FolderId, remaining);
            }
            catch { /* one unreadable folder must not stop the rest */ }
        }
        // Runs once after every folder has been recounted, including folders whose recount threw.
        RequestConflictCountRefresh();
    }
    /// <summary>
    /// Shared accessor for a folder's escalation state, created on first use.
    /// </summary>
    private FolderStuckEscalation GetFolderStuck(string folderId)
    {
        // A single lookup both returns and creates the entry, so later calls for the same id share
        // one escalation object. The key comparison is ordinal and case-sensitive.
        if (!_folderStuck.TryGetValue(folderId, out var s)) _folderStuck[folderId] = s = new FolderStuckEscalation();
        return s;
    }
    /// <summary>
    /// Opens the Check Sync Status dialog (one at a time) and applies its
    /// final outcome to the folder rows.
    /// </summary>
    private async void OnCheckSyncStatusRequested(object? sender, EventArgs e)
    {
        // Returns when there is no check service or a dialog is already open.
        if (_syncCheck == null || _syncCheckDialogOpen) return;
        _syncCheckDialogOpen = true;
        try
        {
            // RequestFolderResync is handed to the dialog so it can restart a folder's agent from
            // within the check.
            var dialog = new SyncCheckDialog(_syncCheck, RequestFolderResync);
            await dialog.ShowDialog(this);
            // A null outcome leaves every row and proof untouched.
            var finalOutcome = dialog.FinalOutcome;
            // The handler is async void, so this catch keeps dialog errors from escaping and only
            // logs them.
            if (finalOutcome != null) ApplySyncCheckOutcomeWithExpiry(finalOutcome, dialog.FinalExpiresAtUtc);
        }
        catch (Exception ex) { AppendLog("Check Sync Status dialog error: " + ex.Message); }
        finally { _syncCheckDialogOpen = false; }
    }

    private void ApplySyncCheckOutcomeWithExpiry(SyncCheckOutcome outcome, DateTimeOffset? expiresAtUtc)
    {
        // Reads the clock once, so every folder in one outcome is judged against the same instant.
        ApplySyncCheckOutcomeWithExpiryAt(outcome, expiresAtUtc, DateTimeOffset.UtcNow);
    }

    private void ApplySyncCheckOutcomeWithExpiryAt(SyncCheckOutcome outcome, DateTimeOffset? expiresAtUtc, DateTimeOffset observedUtc)
    {
        // With no expiry, or an expiry at or before the observation time, every folder's proof is
        // invalidated and no row changes. For example, an expiry equal to observedUtc counts as
        // expired.
        if (expiresAtUtc is not { } expiresAt || expiresAt <= observedUtc)
        {
            foreach (var folder in outcome.Folders) InvalidateSyncCheckProof(folder.FolderId);
            return;
        }

        foreach (var folder in outcome.Folders)
        {
            // Folders without a row are skipped entirely, including proof handling.
            var vm = _folderViewModels.FirstOrDefault(candidate => string.Equals(
                candidate.FolderId, folder.FolderId, StringComparison.Ordinal));
            if (vm == null) continue;
            var row = SyncCheckPresentation.FolderRow(outcome, folder);
            // A fresh result is not trusted when the last report's phase reads
            // "only-on-this-device"; the proof is invalidated and the row is left as it was.
            if (folder.Status == SyncCheckStatus.Fresh
                && _lastStatusByFolder.TryGetValue(folder.FolderId, out var classifiedReport)
                && SyncCheckEvaluator.ReportPhase(classifiedReport.Phase, classifiedReport.Cause)
                    == "only-on-this-device")
            {
                InvalidateSyncCheckProof(folder.FolderId);
            }
            else if (row.State == FolderSyncState.InSync && HasRootBindingRefusal(folder.FolderId))
            {
                InvalidateSyncCheckProof(folder.FolderId);
            }
            else if (row.State == FolderSyncState.InSync
                && _heldLocalChangesByFolder.TryGetValue(folder.FolderId, out var held))
            {
                _syncCheckProofByFolder.Remove(folder.FolderId);
                if (vm.SyncState == FolderSyncState.InSync)
                {
                    ApplyFolderState(vm, FolderSyncState.Error);
                    vm.AttentionIsSticky = true;
                    _lastFolderRowKindByFolder[folder.FolderId] = FolderRowKind.LocalChangesNotShared;
                    ApplyCanonicalFolderDiagnosis(
                        vm,
                        FolderRowKind.LocalChangesNotShared,
                        held.Report,
                        adaptedSurfaceText: null,
                        adaptedState: null,
                        localCondition: FolderStatusLocalCondition.None,
                        sameInspectionMinUtc: observedUtc,
                        contactDataMinUtc: held.ObservedUtc);
                }
            }
            else
            {
                // This device's cell counts only if it is Fresh or Waiting and has a non-blank
                // digest; its digest is what a proof records.
                var deviceCell = folder.Cells.FirstOrDefault(cell =>
                    cell.State is SyncCheckCellState.Fresh or SyncCheckCellState.Waiting
                    && string.Equals(cell.DeviceId, _deviceId, StringComparison.Ordinal)
                    && !string.IsNullOrWhiteSpace(cell.Digest));
                // A proof is kept only for these states. Any other row state, or one of these
                // without a device digest, removes the stored proof.
                if (row.State is FolderSyncState.Checking or FolderSyncState.InSync
                    or FolderSyncState.Pending or FolderSyncState.NoDevices
                    or FolderSyncState.InitiallySynced or FolderSyncState.Resting)
                {
                    if (!string.IsNullOrWhiteSpace(deviceCell?.Digest))
                    {
                        IReadOnlySet<string>? subscribedDeviceIds = _folderSubscriptionSnapshots.TryGetValue(folder.FolderId, out var subscriptions)
                            ? EnabledFullSyncDeviceIds(subscriptions)
                            : null;
                        // The proof records the digest, observation and expiry times, the folder
                        // result, whether passing is refused, and the subscribed device set, which
                        // may be null.
                        _syncCheckProofByFolder[folder.FolderId] = new SyncCheckResultProof(
                            deviceCell.Digest,
                            observedUtc,
                            expiresAt,
                            folder,
                            SyncCheckPresentation.ShouldRefusePass(outcome, folder),
                            subscribedDeviceIds);
                    }
                    else
                    {
                        _syncCheckProofByFolder.Remove(folder.FolderId);
                    }
                }
                else
                {
                    _syncCheckProofByFolder.Remove(folder.FolderId);
                }
                // Unlike the earlier branches, this path always repaints the row from the check
                // result. Attention stays sticky only for Error.
                ApplyFolderState(vm, row.State);
                vm.AttentionIsSticky = row.State == FolderSyncState.Error;
                var rowKind = RowKindForSyncCheckResult(
                    folder: folder,
                    refusePass: SyncCheckPresentation.ShouldRefusePass(outcome, folder));
                // A RootMissing result is reclassified from the last report when that report is
                // BlockedGeneric, so the row shows the report's specific kind.
                if (folder.Status == SyncCheckStatus.RootMissing
                    && _lastStatusByFolder.TryGetValue(folder.FolderId, out var blocked)
                    && blocked.Phase == SyncPhase.BlockedGeneric)
                {
                    rowKind = FolderPresentationReducer.ClassifyStatusRow(blocked, false, false);
                }
                _lastFolderRowKindByFolder[folder.FolderId] = rowKind;
                // The row's detail text from the check is used as surface text, and no report is
                // passed.
                ApplyCanonicalFolderDiagnosis(
                    vm,
                    rowKind,
                    report: null,
                    adaptedSurfaceText: row.Detail,
                    adaptedState: null,
                    localCondition: FolderStatusLocalCondition.None,
                    sameInspectionMinUtc: null,
                    contactDataMinUtc: null);
            }
        }
    }

    /// <summary>
    /// Result-row meaning after an explicit check. `refusePass` keeps the
    /// waiting-for-peer row regardless of the reported status.
    /// </summary>
    private static FolderRowKind RowKindForSyncCheckResult(
        SyncCheckFolderResult folder,
        bool refusePass)
    {
        // Branches are tried in order and the first match wins. For example, PeerBusy where the
        // comparison format is unverified gives Checking even if only comparison is busy.
        // FreshDivergent gives RootMissing only when this device's own cell has a missing root;
        // otherwise it gives WaitingPeer.
        if (refusePass) return FolderRowKind.WaitingPeer;

        return folder.Status switch
        {
            SyncCheckStatus.Fresh => SyncCheckPresentation.HasNoSubscribedDevices(folder)
                ? FolderRowKind.RestingUnchanged
                : FolderRowKind.UpToDate,
            SyncCheckStatus.RootMissing => FolderRowKind.BlockedGeneric,
            SyncCheckStatus.Discordant => FolderRowKind.LocalDivergence,
            // A missing root on this device is a local fault, not a peer wait.
            SyncCheckStatus.FreshDivergent => folder.Cells.Any(c =>
                c is { State: SyncCheckCellState.RootMissing, IsThisDevice: true })
                ? FolderRowKind.RootMissing
                : FolderRowKind.WaitingPeer,
            SyncCheckStatus.Waiting => FolderRowKind.WaitingDonor,
            SyncCheckStatus.PeerBusy when SyncCheckEvaluator.IsPureComparisonFormatUnverified(folder)
                => FolderRowKind.Checking,
            SyncCheckStatus.PeerBusy when SyncCheckPresentation.HasOnlyComparisonBusy(folder)
                => FolderRowKind.WaitingPeer,
            SyncCheckStatus.PeerBusy => FolderRowKind.Syncing,
            _ => FolderRowKind.Checking,
        };
    }
    /// <summary>
    /// Assemble the per-folder check inputs from the UI's in-memory last-known
    /// state. UI thread only (reads ObservableCollections). Nothing live is probed.
    /// </summary>
    private IReadOnlyList<SyncCheckFolderInput> BuildSyncCheckFolderInputs()
    {
        // Called off the UI thread, it synchronously reruns itself on the UI thread through Invoke
        // and returns that result.
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.Invoke(BuildSyncCheckFolderInputs);

        var inputs = new List<SyncCheckFolderInput>();
        foreach (var vm in _folderViewModels)
        {
            // Rows with a blank id and projection-only rows produce no input.
            if (string.IsNullOrWhiteSpace(vm.FolderId) || vm.IsProjectionOnly) continue;
            _lastStatusByFolder.TryGetValue(vm.FolderId, out var last);
            _folderRestingStates.TryGetValue(vm.FolderId, out var restingState);
            // With no last report, the digest is null and the file and byte counts are 0.
            var digest = last?.Digest;
            var snapshot = SyncCheckFolderSnapshotPolicy.Decide(vm.SyncState, restingState, last);
            // The display name falls back to the folder id and a null local path becomes empty.
            // For example, a report with Cause RootMissing gives "root-missing" even when the
            // snapshot is unavailable.
            inputs.Add(new SyncCheckFolderInput(
                FolderId: vm.FolderId,
                DisplayName: string.IsNullOrWhiteSpace(vm.DisplayName) ? vm.FolderId : vm.DisplayName,
                LocalPath: vm.LocalPath ?? string.Empty,
                LastDigest: digest,
                LastDigestFiles: last?.DigestFiles ?? 0,
                LastDigestBytes: last?.DigestBytes ?? 0,
                // A parked missing root or a root-missing report wins over the
                // snapshot's availability and the reported phase.
                Phase: _folders.Any(folder => folder.FolderId == vm.FolderId && folder.RootMissingParked)
                    || last?.Cause == SyncCause.RootMissing
                    ? "root-missing"
                    : snapshot.Unavailable
                        ? "unavailable"
                        : SyncCheckEvaluator.ReportPhase(last?.Phase, last?.Cause),
                SubscriptionEnabled: snapshot.SubscriptionEnabled,
                Busy: snapshot.Busy,
                WaitingForDonor: snapshot.WaitingForDonor,
                WaitingForDonorFiles: snapshot.WaitingForDonorFiles,
                DonorWaitHours: snapshot.DonorWaitHours));
        }
        return inputs;
    }

    /// <summary>
    /// Runs after the last root overlap cleared: re-arms the agents with a
    /// fresh folder token unless the window is closing or the account changed.
    /// </summary>
    private async Task ReArmAfterRootOverlapClearedWithFolderTokenAsync(string folderId, long generation)
    {
        // A null token becomes empty. Re-arming stops if the window is closing, the generation
        // captured by the caller is stale, or no token was obtained.
        var token = await GetAccessTokenForFolder(folderId) ?? string.Empty;
        if (_isClosing || !_accountGeneration.IsCurrent(generation) || string.IsNullOrWhiteSpace(token)) return;
        DiagLog.Ok("OVERLAP", "root overlap cleared; re-arming agents");
        StartAgentsForDiscoveredFolders(token, null);
    }

    /// <summary>
    /// Stops when the window is closing, the account changed, or the user paused sync; otherwise
    /// the fetched token, possibly empty, is passed on.
    /// </summary>
    private async Task ResumeFolderWithFolderTokenAsync(string folderId, long generation)
    {
        var token = await GetAccessTokenForFolder(folderId) ?? string.Empty;
        if (_isClosing || !_accountGeneration.IsCurrent(generation) || _syncStoppedByUser) return;
        StartAgentsForDiscoveredFolders(token, null);
    }

    /// <summary>
    /// The toast and the user log show the described message, while the diagnostic log records only
    /// the overlap relation.
    /// </summary>
    private void ShowAddFolderOverlapToast(string displayName, SyncRootConflict overlap)
    {
        var msg = SyncRootOverlapPolicy.Describe(overlap);
        ShowToast(Loc.T("Main_ToastTitle_Folders"), msg);
        AppendUserLog("Cannot add '" + displayName + "': " + msg);
        DiagLog.Fail("FOLDERS", "add", $"root-overlap relation={overlap.Relation}");
    }

    private void ShowBlockedAddFolderAccessToast(string displayName)
    {
        // macOS gets a distinct access-denied message; other systems use the generic
        // unreadable-folder text.
        var msg = OperatingSystem.IsMacOS()
            ? Loc.T("Settings_Browse_AccessDeniedMac")
            : Loc.T("Dash_Attention_LocalFolderUnreadable");
        ShowToast(Loc.T("Main_ToastTitle_Folders"), msg);
        AppendUserLog("Cannot add '" + displayName + "': " + msg);
    }

    /// <summary>
    /// Marks a folder as blocked by the OS. It records the path, cancels any pending agent start,
    /// and turns the row into a sticky LocalFolderUnreadable error. Blank ids or paths are ignored.
    /// </summary>
    private void ApplyTccFolderPermissionBlocked(FolderEntry folder)
    {
        if (string.IsNullOrWhiteSpace(folder.FolderId)
            || string.IsNullOrWhiteSpace(folder.LocalPath))
        {
            return;
        }

        _tccBlockedFolderPaths.Add(folder.LocalPath);
        // Cancels a start already queued for this folder.
        _folderRunner!.CancelPendingStart(folder.FolderId);
        var reason = OperatingSystem.IsMacOS()
            ? Loc.T("Settings_Browse_AccessDeniedMac")
            : Loc.T("Dash_Attention_LocalFolderUnreadable");

        var existing = _folderViewModels.FirstOrDefault(f =>
            string.Equals(f.FolderId, folder.FolderId, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            ApplyFolderState(existing, FolderSyncState.Error);
            existing.AttentionIsSticky = true;
            existing.AttentionReason = reason;
            ApplyCanonicalFolderDiagnosis(
                existing,
                FolderRowKind.LocalFolderUnreadable,
                report: null,
                adaptedSurfaceText: reason,
                adaptedState: null,
                localCondition: FolderStatusLocalCondition.None,
                sameInspectionMinUtc: null,
                contactDataMinUtc: null);
        }

        // Add returns false for a path already reported, so repeated blocks update the row
        // silently until a successful recheck clears the entry.
        if (_reportedTccBlockedFolderPaths.Add(folder.LocalPath))
        {
            DiagLog.Warn("AUTH", "folder permission denied or stalled by OS (TCC): " + folder.LocalPath);
            AppendUserLog("Folder access needed for '" + folder.DisplayName + "': " + reason);
            ShowToast(Loc.T("Main_ToastTitle_Folders"), reason);
        }
    }

    /// <summary>
    /// Rechecks a folder's readability and, if it passes, clears its block and restarts it. Unknown
    /// folders and blank paths are ignored.
    /// </summary>
    private async Task RecheckFolderAccessAndResumeAsync(string folderId)
    {
        var entry = _folders.FirstOrDefault(f =>
            string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        if (entry == null || string.IsNullOrWhiteSpace(entry.LocalPath))
        {
            return;
        }

        // Captured before the probe's await so a result from a previous account is dropped.
        var generation = _accountGeneration.Capture();
        // Both cached readings for the path are invalidated before the probe runs.
        FolderPathAccessProbe.Shared.Invalidate(entry.LocalPath);
        _auth.InvalidateUiFolderRead(entry.LocalPath);
        // The probe is limited to two seconds, with false as the fallback value.
        var probe = await FolderPathAccessProbe.Shared.RunAsync(
            entry.LocalPath,
            FolderPathAccessProbe.ProbeDirectoryReadability,
            timeout: TimeSpan.FromSeconds(2),
            fallback: false,
            operationName: "dir-readability");
        if (_isClosing || !_accountGeneration.IsCurrent(generation)) return;
        // Stalled, denied or incomplete probes re-apply the block. This toast appears every time,
        // while the block's own toast appears only once per path.
        if (probe.IsStalledOrDenied || probe.State != FolderPathAccessState.Completed)
        {
            ApplyTccFolderPermissionBlocked(entry);
            var denied = OperatingSystem.IsMacOS()
                ? Loc.T("Settings_Browse_AccessDeniedMac")
                : Loc.T("Dash_Attention_LocalFolderUnreadable");
            ShowToast(Loc.T("Main_ToastTitle_Folders"), denied);
            return;
        }

        // A completed probe that reports the folder unreadable only shows a toast; block tracking
        // is left as it is.
        if (!probe.Value)
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Dash_Attention_LocalFolderUnreadable"));
            return;
        }

        // Both sets are cleared so a later denial is recorded and announced again.
        _tccBlockedFolderPaths.Remove(entry.LocalPath);
        _reportedTccBlockedFolderPaths.Remove(entry.LocalPath);
        InvalidateStructuredFolderStatus(folderId);
        _auth.RequestPendingFolderSessionRemovalRetry();
        var existing = _folderViewModels.FirstOrDefault(f =>
            string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            // Sticky attention is cleared before the state change so the row can leave Error and
            // show Checking.
            existing.AttentionIsSticky = false;
            existing.AttentionReason = null;
            ApplyFolderState(existing, FolderSyncState.Checking);
        }

        // The agent is started directly. RequestFolderResync then stops and starts it again on a
        // worker thread. Both steps are skipped while the user has paused sync.
        if (!_syncStoppedByUser) StartSingleFolderAgent(folderId, "permission recheck");
        if (!_syncStoppedByUser) RequestFolderResync(folderId);
    }

    /// <summary>
    /// Does nothing unless a row with a local path exists. The stop and restart run in the
    /// background and are not awaited, so the caller is not told whether they succeeded.
    /// </summary>
    private void RequestFolderResync(string folderId)
    {
        var folderVm = _folderViewModels.FirstOrDefault(f =>
            string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        var path = folderVm?.LocalPath;
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var displayName = folderVm!.DisplayName;
        _ = Task.Run(async () =>
        {
            try
            {
                // The stop may end on a join timeout instead of waiting indefinitely, and the
                // restart follows it.
                await _folderRunner!.StopAsync(folderId, "folder-resync", allowJoinTimeout: true);
                StartSingleFolderAgent(folderId, "manual folder resync");
            }
            catch (Exception ex)
            {
                // Failures are only logged; the row is not changed here.
                DiagLog.Fail("AGENT", "resync request", $"folder={folderId} {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Paints live transfer progress onto a folder's row. Updates for folders without a row are
    /// ignored.
    /// </summary>
    private void OnFolderTransferUpdated(string folderId, FolderTransferProgress progress)
    {
        var vm = _folderViewModels.FirstOrDefault(f => f.FolderId == folderId);
        if (vm == null) return;

        // Live progress promotes the row to Syncing so the dashboard shows
        // work in progress.
        if (FolderPresentationReducer.ShouldPromoteLiveProgressState(vm.SyncState, progress))
            ApplyFolderState(vm, FolderSyncState.Syncing);
        // Only active, non-stalled transfers on a Syncing row set a diagnosis. Its phase follows
        // the direction: Receiving, Sending, or otherwise ComparingDigest.
        if (progress.IsActive && !progress.IsStalled && vm.SyncState == FolderSyncState.Syncing)
            ApplyCanonicalFolderDiagnosis(vm, FolderRowKind.Syncing, new()
            {
                FolderId = folderId,
                Phase = progress.Direction switch
                {
                    FolderTransferDirection.Receiving => SyncPhase.Receiving,
                    FolderTransferDirection.Sending => SyncPhase.Sending,
                    _ => SyncPhase.ComparingDigest,
                },
            });

        // A settled row is cleared even while a transfer reports itself active.
        if (!progress.IsActive || FolderPresentationReducer.IsSettledNoTransferState(vm.SyncState))
        {
            // No transfer in flight, or the folder is at rest: clear the line.
            vm.ProgressText = string.Empty;
            vm.ProgressPercent = 0;
            return;
        }

        // Only painted progress is remembered per folder; cleared updates leave the previous entry
        // in place.
        vm.ProgressPercent = progress.Percent;
        vm.ProgressText = FormatFolderProgressText(progress);
        vm.ProgressRemainingText = FormatFolderProgressRemaining(progress);
        _lastPaintedTransferByFolder[folderId] = progress;
    }
}
