/*
 * Builds the main window's folder detail overlay and the row classification it depends on.
 * RowKindForState turns a folder's sync state and its last status report into a row kind.
 * PopulateFolderDetail combines the folder's view model, that report, a cached or freshly
 * projected diagnosis and the last painted transfer into the overlay's text, sections and action
 * buttons, and overrides all of them while a folder operation is busy. A per-folder deadline
 * dictionary and one lazily created DispatcherTimer re-diagnose folders once their diagnosis
 * deadline passes, repainting the overlay if it shows that folder. Opening and closing the overlay
 * save and restore keyboard focus, and conflict review captures the account and folder bindings at
 * click time so a later account or path change invalidates the dialog's roots.
 */
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VellaTor.Core.Folders;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using FolderEntry = VellaTor.Launcher.Cross.FolderEntry;
using FolderViewModel = VellaTor.Launcher.Cross.FolderViewModel;
using VellaTor.Core.Localization;
using FolderRowKind = VellaTor.Launcher.Cross.Services.FolderRowKind;
using FolderSubscriptions = VellaTor.Launcher.Cross.Services.FolderSubscriptions;
using FolderSubDevice = VellaTor.Launcher.Cross.Services.FolderSubDevice;
using IFolderUpdatesActions = VellaTor.Launcher.Cross.ViewModels.IFolderUpdatesActions;
using IIncomingChangeActions = VellaTor.Launcher.Cross.ViewModels.IIncomingChangeActions;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Uses the trimmed device name as the key unless it is blank or equals the device id ignoring
    /// case, in which case the key is "\0id:" plus the id, so it cannot clash with a typed name.
    /// Example: name "Laptop", id "A1" gives "Laptop"; name "a1", id "A1" gives "\0id:A1".
    /// </summary>
    private static string PeerNameDedupKey(FolderSubDevice device) {
        string name = device.DeviceName?.Trim() ?? string.Empty;
        return string.IsNullOrWhiteSpace(name) || string.Equals(name, device.DeviceId?.Trim(), StringComparison.OrdinalIgnoreCase)
            ? "\0id:" + device.DeviceId
            : name;
    }

    /// <summary>
    /// Keeps enabled, full-sync-capable devices other than the local one, drops blank display
    /// names, and collapses devices whose keys match ignoring case, keeping the first. Two devices
    /// both named "Laptop" therefore yield one entry, while two unnamed devices stay separate
    /// because their keys carry different ids. Names are sorted by current culture, ignoring case.
    /// </summary>
    internal static IReadOnlyList<string> RelevantFolderDeviceNames(FolderSubscriptions snapshot, string localDeviceId) {
        return snapshot.Devices
            .Where(device => device.Enabled && device.SupportsFullFolderSync && !string.Equals(device.DeviceId, localDeviceId, StringComparison.OrdinalIgnoreCase))
            .Select(device => (Key: PeerNameDedupKey(device), Name: FolderPeerDisplayName.Resolve(device.DeviceName, device.DeviceId)))
            .Where(peer => !string.IsNullOrWhiteSpace(peer.Name))
            .DistinctBy(peer => peer.Key, StringComparer.OrdinalIgnoreCase)
            .Select(peer => peer.Name)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// A null report is allowed: every branch then falls back to its plain row kind. States not
    /// listed, and Error without a report, end as RestingUnchanged.
    /// </summary>
    internal static FolderRowKind RowKindForState(FolderSyncState state, SyncStatusReport? report) {
        switch (state) {
            case FolderSyncState.Syncing:
                return report?.Phase == SyncPhase.Verifying ? FolderRowKind.Verifying : FolderRowKind.Syncing;
            case FolderSyncState.InSync:
                return report?.Verified == true ? FolderRowKind.InSyncVerified : FolderRowKind.InSync;
            case FolderSyncState.Checking:
                return FolderRowKind.Checking;
            case FolderSyncState.Idle:
            case FolderSyncState.Connected:
                return FolderRowKind.RestingUnchanged;
            case FolderSyncState.Pending:
                // With a null report the Cause is null and the default arm returns Pending, so the
                // null-forgiving access in the donor arm is only reached when a report exists.
                return report?.Cause switch {
                    SyncCause.WaitingForDonor => report!.DonorEvidence == DonorWaitEvidence.DonorUnreachable
                        ? FolderRowKind.DonorUnreachable
                        : FolderRowKind.WaitingForDonor,
                    SyncCause.WaitingForPeer => FolderRowKind.WaitingForPeer,
                    SyncCause.AwaitingApproval => FolderRowKind.AwaitingApproval,
                    SyncCause.InitialIndexing => FolderRowKind.InitialIndexing,
                    SyncCause.Paused => FolderRowKind.Paused,
                    _ => FolderRowKind.Pending,
                };
            case FolderSyncState.NoDevices:
                return report?.Cause == SyncCause.NoEligiblePeers ? FolderRowKind.NoEligiblePeers : FolderRowKind.Unavailable;
            case FolderSyncState.Offline:
                return report?.Cause == SyncCause.PeersOffline ? FolderRowKind.PeersOffline : FolderRowKind.Unavailable;
            case FolderSyncState.Error:
                // Error rows with a report take their kind from the shared status-row reducer.
                if (report is not null)
                    return FolderPresentationReducer.ClassifyStatusRow(report, false, false);
                break;
        }
        return FolderRowKind.RestingUnchanged;
    }

    /// <summary>
    /// Does nothing after the diagnosis lifetime is closed. A deadline is stored only if it lies
    /// after nowUtc; a past or null deadline removes the folder's entry. The single timer is then
    /// stopped and re-armed for the earliest remaining deadline, or left stopped when none remain.
    /// </summary>
    private void ScheduleFolderDiagnosisDeadline(string folderId, DateTimeOffset? deadlineUtc, DateTimeOffset nowUtc) {
        if (_folderDiagnosisLifetimeClosed) return;
        if (deadlineUtc is { } deadline && deadline > nowUtc)
            _folderDiagnosisDeadlineByFolder[folderId] = deadline;
        else
            _folderDiagnosisDeadlineByFolder.Remove(folderId);
        _folderDiagnosisDeadlineTimer ??= CreateFolderDiagnosisDeadlineTimer();
        _folderDiagnosisDeadlineTimer.Stop();
        if (_folderDiagnosisDeadlineByFolder.Count == 0) return;
        DateTimeOffset next = _folderDiagnosisDeadlineByFolder.Values.Min();
        // Example: with deadlines 2 s and 5 s after nowUtc, the interval becomes 2 s; a deadline
        // already due gets 1 ms instead of a non-positive span.
        _folderDiagnosisDeadlineTimer.Interval = next <= nowUtc ? TimeSpan.FromMilliseconds(1) : next - nowUtc;
        _folderDiagnosisDeadlineTimer.Start();
    }

    private DispatcherTimer CreateFolderDiagnosisDeadlineTimer() {
        var timer = new DispatcherTimer();
        // The tick always rediagnoses against the wall clock at the moment it fires, not the time
        // it was scheduled.
        timer.Tick += (_, _) => RefreshExpiredFolderDiagnoses(DateTimeOffset.UtcNow);
        return timer;
    }

    private void RefreshExpiredFolderDiagnoses(DateTimeOffset nowUtc) {
        // The timer is stopped first so it does not tick again while this pass runs; it is
        // re-armed at the end only if deadlines remain.
        _folderDiagnosisDeadlineTimer?.Stop();
        if (_folderDiagnosisLifetimeClosed) return;
        // Expired keys are copied to an array because entries are removed from the dictionary
        // inside the loop.
        string[] expired = _folderDiagnosisDeadlineByFolder.Where(pair => pair.Value <= nowUtc).Select(pair => pair.Key).ToArray();
        foreach (string folderId in expired) {
            _folderDiagnosisDeadlineByFolder.Remove(folderId);
            FolderViewModel? folder = _folderViewModels.FirstOrDefault(f => f.FolderId == folderId);
            if (folder is null) continue;
            // A Connected folder that has stayed unproven for at least the initial-sync stall
            // window is marked InitialSyncStalled instead of being rediagnosed.
            if (folder.SyncState == FolderSyncState.Connected
                && _folderUnprovenSince.TryGetValue(folderId, out DateTimeOffset unprovenSince)
                && nowUtc >= unprovenSince + InitialSyncWatchdog.DefaultStallWindow) {
                ApplyFolderState(folder, FolderSyncState.InitialSyncStalled);
            } else {
                // Prefers the last row kind recorded for the folder; otherwise derives one from
                // its state and last report, then reapplies the canonical diagnosis without extra
                // detail.
                FolderRowKind rowKind = _lastFolderRowKindByFolder.GetValueOrDefault(folderId, RowKindForState(folder.SyncState, _lastStatusByFolder.GetValueOrDefault(folderId)));
                ApplyCanonicalFolderDiagnosis(folder, rowKind, null, null, null, FolderStatusLocalCondition.None, nowUtc, null);
            }
            // Keeps an open overlay in step with the rediagnosed folder.
            if (_folderDetailOpenFolderId == folderId) PopulateFolderDetail(folderId);
        }
        if (_folderDiagnosisDeadlineByFolder.Count > 0) {
            DateTimeOffset next = _folderDiagnosisDeadlineByFolder.Values.Min();
            // Same re-arm rule as scheduling: wait until the earliest remaining deadline, or 1 ms
            // if it is already due.
            _folderDiagnosisDeadlineTimer!.Interval = next <= nowUtc ? TimeSpan.FromMilliseconds(1) : next - nowUtc;
            _folderDiagnosisDeadlineTimer.Start();
        }
    }

    /// <summary>
    /// Restores ownership and access management for a paused folder and clears the ended flag, then
    /// reapplies the action policy for that ownership.
    /// </summary>
    internal static void ApplyPausedFolderAccess(FolderViewModel vm, bool isOwner) {
        vm.IsOwner = isOwner;
        vm.CanManageAccess = true;
        vm.AccessEnded = false;
        ApplyProjectedFolderActionPolicy(vm, isOwner);
    }

    /// <summary>
    /// Turns off sharing and access management and marks access ended; IsOwner is left as it was.
    /// </summary>
    internal static void DisableStaleFolderAccess(FolderViewModel vm) {
        vm.CanManageSharing = false;
        vm.CanManageAccess = false;
        vm.AccessEnded = true;
    }

    private void OpenFolderDetail(string folderId) {
        // The currently focused element becomes the target that closing the overlay returns focus
        // to.
        OpenFolderDetailFromControl(folderId, FocusManager?.GetFocusedElement());
    }

    private void OpenFolderDetailFromControl(string folderId, IInputElement? invokingControl) {
        // A blank id leaves the overlay closed and the saved focus unchanged.
        if (string.IsNullOrWhiteSpace(folderId)) return;
        _folderDetailReturnFocus = invokingControl ?? FocusManager?.GetFocusedElement();
        _folderDetailOpenFolderId = folderId;
        // The versions button carries the open folder's id in its Tag.
        FolderDetailVersionsButton.Tag = folderId;
        FolderDetailOverlay.IsVisible = true;
        PopulateFolderDetail(folderId);
        // Focus is moved to the close button in a posted Input-priority callback, so it runs after
        // this handler has made the overlay visible.
        Dispatcher.UIThread.Post(() => FolderDetailCloseButton.Focus(), DispatcherPriority.Input);
    }

    /// <summary>
    /// An unknown folder id still renders: the id serves as the name and an empty report is used.
    /// The diagnosis comes from the folder's cached StatusDiagnosis when present; otherwise it is
    /// projected from the folder's state, exclusion, row kind, report and online peers, or, with no
    /// folder, from an Idle resting state.
    /// </summary>
    private void PopulateFolderDetail(string folderId) {
        FolderViewModel? folder = _folderViewModels.FirstOrDefault(f => f.FolderId == folderId);
        string displayName = folder?.DisplayName ?? folderId;
        SyncStatusReport report = _lastStatusByFolder.TryGetValue(folderId, out var lastReport)
            ? lastReport
            : new SyncStatusReport { FolderId = folderId };
        FolderStatusDiagnosis diagnosis = folder?.StatusDiagnosis
            ?? (folder is not null
                ? FolderStatusDiagnosisProjector.Project(new FolderStatusDiagnosisSnapshot {
                    State = folder.SyncState,
                    NotSyncedHere = folder.SyncState != FolderSyncState.NoLongerShared && IsFolderExcludedFromThisDevice(folder.FolderId),
                    RowKind = RowKindForState(folder.SyncState, report),
                    Report = report,
                    AgentRunning = folder.SyncState != FolderSyncState.AgentNotRunning,
                    OnlinePeerDeviceIds = OnlineFolderPeerIds(folder.FolderId, DateTimeOffset.UtcNow),
                })
                : FolderStatusDiagnosisProjector.Project(new FolderStatusDiagnosisSnapshot {
                    State = FolderSyncState.Idle,
                    RowKind = FolderRowKind.RestingUnchanged,
                    Report = report,
                }));
        // Only when the row shows progress text and a transfer was painted does the report take
        // that painted progress, so the overlay matches the row.
        if (folder?.ProgressText.Length > 0 && _lastPaintedTransferByFolder.TryGetValue(folderId, out var progress))
            report = FolderDetailViewModel.WithDisplayedProgress(report, progress);
        FolderDetailViewModel detail = FolderDetailViewModel.FromDiagnosis(displayName, report, diagnosis);
        // The local path is shortened to 46 characters in the title; the full path goes in the
        // tooltip.
        FolderDetailTitle.Text = string.IsNullOrWhiteSpace(folder?.LocalPath)
            ? detail.Title
            : detail.Title + " · " + FolderPathDisplay.Shorten(folder.LocalPath, 46);
        ToolTip.SetTip(FolderDetailTitle, string.IsNullOrWhiteSpace(folder?.LocalPath) ? null : folder.LocalPath);
        FolderDetailSeverity.Text = detail.SeverityText;
        FolderDetailHeadline.Text = detail.Headline;
        FolderDetailWhatHappened.Text = detail.WhatHappened;
        FolderDetailWhy.Text = detail.Why;
        FolderDetailDataSafety.Text = detail.DataSafety;
        FolderDetailAutomaticRecovery.Text = detail.AutomaticRecovery;
        FolderDetailResolvedWhen.Text = detail.ResolvedWhen;
        FolderDetailEvidenceSection.IsVisible = detail.HasEvidence;
        FolderDetailEvidence.Text = detail.Evidence;
        FolderDetailSecondaryIssuesSection.IsVisible = detail.HasSecondaryIssues;
        FolderDetailSecondaryIssues.Text = detail.SecondaryIssues;
        FolderDetailAffectedItemsSection.IsVisible = detail.HasAffectedItems;
        FolderDetailAffectedItems.Text = detail.AffectedItems;
        // Problems that the report hides from the list are counted and appended as a line, which
        // also forces the affected-items section visible even if the detail had none.
        if (_lastStatusByFolder.TryGetValue(folderId, out var statusReport)) {
            int hiddenCount = FolderNameProblem.HiddenCount(statusReport);
            if (hiddenCount > 0) {
                FolderDetailAffectedItems.Text += "\n" + Loc.TF("FolderName_MoreProblems", hiddenCount);
                FolderDetailAffectedItemsSection.IsVisible = true;
            }
        }
        RenderFolderNameProblems(folder?.LocalPath, detail.Diagnosis.NameProblems);
        RenderRenamePreservedCopies(folder?.LocalPath, folder?.IsOperationBusy ?? false);
        FolderDetailTechnicalDetails.Text = detail.TechnicalDetails;
        // Buttons are rebuilt on every populate. The first is styled primary, each Tag holds its
        // action id for TryGetFolderDetailAction, and ReviewNameProblems stays disabled when there
        // are no name problems even if the action itself is enabled.
        FolderDetailActionsPanel.Children.Clear();
        IReadOnlyList<FolderStatusAction> actions = detail.Actions;
        for (int index = 0; index < actions.Count; index++) {
            FolderStatusAction action = actions[index];
            var button = new Button {
                Content = action.Label,
                IsEnabled = action.IsEnabled && (action.Id != FolderStatusActionId.ReviewNameProblems || detail.Diagnosis.NameProblems.Count > 0),
                Tag = action.Id,
                Margin = new Thickness(0, 0, 8, 8),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            if (index == 0) button.Classes.Add("primary");
            AutomationProperties.SetAutomationId(button, $"FolderDetailAction_{action.Id}");
            button.Click += FolderDetailActionClicked;
            FolderDetailActionsPanel.Children.Add(button);
        }
        // Reasons from disabled actions are de-duplicated ordinally and shown one per line.
        string[] unavailableReasons = actions
            .Where(action => !action.IsEnabled && !string.IsNullOrWhiteSpace(action.UnavailableReason))
            .Select(action => action.UnavailableReason)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        FolderDetailActionUnavailable.IsVisible = unavailableReasons.Length != 0;
        FolderDetailActionUnavailable.Text = string.Join(Environment.NewLine, unavailableReasons);
        // Must run after the buttons and unavailable text are set, because the footer's visibility
        // is computed from them.
        UpdateFolderDetailResolveFooter();
        FolderDetailNowSection.IsVisible = detail.HasNowTransferring;
        FolderDetailNowText.Text = detail.NowTransferring;
        FolderDetailRemainingSection.IsVisible = detail.HasRemaining;
        FolderDetailRemainingText.Text = detail.Remaining;
        FolderStatusSeverity severity = detail.Diagnosis.Severity;
        bool isSevere = severity is FolderStatusSeverity.Warning or FolderStatusSeverity.Error;
        // The moment is shown for warning or error severity, or whenever secondary issues exist.
        ShowFolderDetailMoment(isSevere || detail.HasSecondaryIssues);
        FolderDetailCompletedSection.IsVisible = detail.HasCompleted;
        FolderDetailCompletedText.Text = detail.Completed;
        bool showOperationProgress = folder?.ShowOperationProgress ?? false;
        FolderDetailOperationProgress.IsIndeterminate = showOperationProgress;
        FolderDetailOperationProgress.IsVisible = showOperationProgress;
        // A busy operation overrides everything written above: texts come from the operation
        // status, all optional sections and actions are hidden, and the footer is recomputed, so
        // it ends hidden. Recovery-blocked uses the warning label and the journal-repair text;
        // verifying deletion only changes the recovery text.
        if (folder?.IsOperationBusy == true) {
            bool recoveryBlocked = folder.OperationStatusKey == "FolderOperation_RecoveryBlocked";
            bool verifyingDeletion = folder.OperationStatusKey == "FolderOperation_VerifyingDeletion";
            FolderDetailSeverity.Text = Loc.T(recoveryBlocked ? "Notify_Label_Warning" : "FolderOperation_Working");
            FolderDetailHeadline.Text = folder.StatusText;
            FolderDetailWhatHappened.Text = folder.StatusText;
            FolderDetailWhy.Text = Loc.T("FolderOperation_ConflictingActionsBlocked");
            FolderDetailDataSafety.Text = Loc.T("FolderOperation_FilesPreserved");
            FolderDetailAutomaticRecovery.Text = Loc.T(recoveryBlocked
                ? "FolderOperation_JournalRepairRequired"
                : verifyingDeletion ? "FolderOperation_ReadBackOnly" : "FolderOperation_WaitForRequest");
            FolderDetailResolvedWhen.Text = Loc.T(recoveryBlocked ? "FolderOperation_JournalRepairRequired" : "FolderOperation_AwaitingConfirmation");
            FolderDetailEvidenceSection.IsVisible = false;
            FolderDetailSecondaryIssuesSection.IsVisible = false;
            FolderDetailAffectedItemsSection.IsVisible = false;
            FolderDetailNameProblemsSection.IsVisible = false;
            FolderDetailRenamePreservedSection.IsVisible = false;
            FolderDetailNowSection.IsVisible = false;
            FolderDetailRemainingSection.IsVisible = false;
            FolderDetailCompletedSection.IsVisible = false;
            FolderDetailActionsPanel.Children.Clear();
            FolderDetailActionUnavailable.IsVisible = false;
            UpdateFolderDetailResolveFooter();
            FolderDetailTechnicalDetails.Text = folder.StatusText;
            ShowFolderDetailMoment(false);
        }
    }

    /// <summary>
    /// Clearing the open id stops deadline refreshes from repainting the overlay. The saved focus
    /// is copied and cleared before posting, so a later open records a fresh target.
    /// </summary>
    private void CloseFolderDetailClicked(object? sender, RoutedEventArgs e) {
        FolderDetailOverlay.IsVisible = false;
        _folderDetailOpenFolderId = null;
        IInputElement? returnFocus = _folderDetailReturnFocus;
        _folderDetailReturnFocus = null;
        if (returnFocus is not null)
            Dispatcher.UIThread.Post(() => returnFocus.Focus(), DispatcherPriority.Input);
    }

    private void UpdateFolderDetailResolveFooter() {
        // The footer appears when there is at least one action button or at least one unavailable
        // reason.
        FolderDetailResolveFooter.IsVisible = FolderDetailActionsPanel.Children.Count > 0 || FolderDetailActionUnavailable.IsVisible;
    }

    /// <summary>
    /// Accepts the enum itself or anything whose string form parses as a member name, such as a Tag
    /// of "ReviewNameProblems"; a null value yields false.
    /// </summary>
    internal static bool TryGetFolderDetailAction(object? value, out FolderStatusActionId action) {
        if (value is FolderStatusActionId id) {
            action = id;
            return true;
        }
        return Enum.TryParse(value?.ToString(), out action);
    }

    private ConflictReviewDialog CreateReadOnlyConflictDialog(IReadOnlyList<(string DisplayName, string LocalPath)> folders) {
        // The dialog receives the root guard captured now, at the moment it is created.
        return new ConflictReviewDialog(folders, CaptureConflictRootGuard(folders), null);
    }

    /// <summary>
    /// The account generation, owner and folder-id/path bindings are captured once. The guard
    /// returns true for a root only while the owner is non-blank and unchanged, the generation is
    /// still current, the root is not a previous account's path, the agent session at the root
    /// belongs to that owner, and the root matches a captured binding whose folder still exists at
    /// the same path. A folder moved to a new path after capture is therefore rejected.
    /// </summary>
    private Func<string, bool> CaptureConflictRootGuard(IReadOnlyList<(string DisplayName, string LocalPath)> folders) {
        long generation = _accountGeneration.Capture();
        string owner = ResolveTransferOwnerAccountId();
        (string FolderId, string LocalPath)[] bindings = _folders
            .Where(folder => folders.Any(item => StarterFolderPlacement.SamePath(item.LocalPath, folder.LocalPath)))
            .Select(folder => (folder.FolderId, folder.LocalPath))
            .ToArray();
        return root =>
            !string.IsNullOrWhiteSpace(owner)
            && _accountGeneration.IsCurrent(generation)
            && string.Equals(owner, ResolveTransferOwnerAccountId(), StringComparison.Ordinal)
            && !IsPreviousAccountFolderPath(root)
            && string.Equals(owner, _auth.ReadAgentAuthSession(root)?.OwnerUserId, StringComparison.Ordinal)
            && bindings.Any(binding => StarterFolderPlacement.SamePath(binding.LocalPath, root)
                && _folders.Any(current => current.FolderId == binding.FolderId && StarterFolderPlacement.SamePath(current.LocalPath, binding.LocalPath)));
    }

    /// <summary>
    /// Works on whichever folder the overlay has open; a missing folder or blank path only shows
    /// the context-changed toast.
    /// </summary>
    private async void ReviewFolderConflictsClicked(object? sender, RoutedEventArgs e) {
        string? folderId = _folderDetailOpenFolderId;
        FolderEntry? folder = _folders.FirstOrDefault(f => f.FolderId == folderId);
        if (folder is null || string.IsNullOrWhiteSpace(folder.LocalPath)) {
            ShowLocalizedToast("Main_ToastTitle_Folders", "Main_ReviewContextChanged", null, false, true);
            return;
        }
        (string DisplayName, string LocalPath)[] folders = [(folder.DisplayName, folder.LocalPath)];
        // The conflict dialog, and with it its root guard, is created before any preserved-copies
        // dialog is shown, so the guard reflects the state at click time.
        ConflictReviewDialog conflictDialog = CreateReadOnlyConflictDialog(folders);
        bool showedPreserved = BuildPreservedLocalPresentation(folders).HasAnythingToReport;
        if (showedPreserved) {
            await new PreservedLocalDialog(folders).ShowDialog(this);
            RecountAllConflicts();
            // Stops if the window was hidden while the preserved-copies dialog was open.
            if (!IsVisible) return;
        }
        // If preserved copies were shown and no conflicts remain, nothing further is shown; the
        // no-conflicts toast appears only when neither dialog had anything to show.
        if (!conflictDialog.HasCurrentContext) {
            ShowLocalizedToast("Main_ToastTitle_Folders", "Main_ReviewContextChanged", null, false, true);
        } else if (conflictDialog.RemainingCount > 0) {
            await conflictDialog.ShowDialog(this);
        } else if (!showedPreserved) {
            RecountAllConflicts();
            ShowLocalizedToast("Main_ToastTitle_Folders", "Main_NoConflictsRemain", null, false, true);
        }
    }
}
