/*
 * Keeps the main window's folder rows in step with the configured folders and runs the Add folder
 * flow. RefreshFolderViewModels reconciles _folderViewModels against _folders and projection-only
 * ids. It drops duplicate and stale rows, orders rows by config index and creates new ones, then
 * layers projection, operation, root-overlap and access-left states on top. ApplyRootOverlapStates
 * flags rows whose local paths overlap and passes rows that have just been unblocked to
 * ReArmAfterRootOverlapCleared. Adding a folder is guarded by _addFolderInProgress plus a busy
 * button; a late picker answer is still honoured if the account generation is unchanged, and an
 * unanswered picker is reported once per task. Overridable hooks replace the native picker and the
 * adopt confirmation so tests can drive both without modal dialogs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Text.Json;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Helpers;
using ScrollViewer = Avalonia.Controls.ScrollViewer;
using TextBlock = Avalonia.Controls.TextBlock;
namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
    {
        private void UpdatePreviousAccountFolderNotice()
        {
            // The notice control may only be touched on the UI thread. Off-thread callers are
            // re-posted to the dispatcher, so for them the update happens later and this call
            // returns before anything is painted.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(UpdatePreviousAccountFolderNotice);
                return;
            }

            // The notice describes only what the reconciler really left out.
            PreviousAccountFolderIds();
            // With no notice text block there is nothing to paint, so nothing is computed either.
            if (PreviousAccountFolderNoticeText == null)
            {
                return;
            }

            // One line for the verified user, one per current folder as id|path, a "--" separator,
            // then one per signed-out binding as user|id|path. Example: user "u1" with folder "f1"
            // at "/a" and no bindings gives "u1\nf1|/a\n--". Any change in these inputs changes
            // the key.
            var noticeKey = string.Join('\n',
                new[] { _verifiedUserId ?? string.Empty }
                    .Concat(_folders.Select(f => f.FolderId + "|" + f.LocalPath))
                    .Concat(new[] { "--" })
                    .Concat(_signedOutFolderBindings.Select(b => b.UserId + "|" + b.Folder.FolderId + "|" + b.Folder.LocalPath)));

            // The left-behind list is recomputed only when the key differs, so repeated refreshes
            // over the same folders reuse the cached _leftBehindNoticePaths.
            if (!string.Equals(noticeKey, _leftBehindNoticeKey, StringComparison.Ordinal))
            {
                _leftBehindNoticeKey = noticeKey;
                _leftBehindNoticePaths = StarterFolderPlacement.LeftBehindFolders(
                    _signedOutFolderBindings, _verifiedUserId, _folders);
            }

            var leftBehind = _leftBehindNoticePaths;

            // An empty list hides the notice and clears its text; otherwise the paths are joined
            // with ", " into the localized message.
            PreviousAccountFolderNoticeText.IsVisible = leftBehind.Count > 0;
            PreviousAccountFolderNoticeText.Text = leftBehind.Count == 0
                ? string.Empty
                : Loc.TF("Dash_PreviousAccountFolderNotSyncing", string.Join(", ", leftBehind));
        }

        private void RecheckPreviousAccountFolderNotice()
        {
            // Nulling the cached key makes the ordinal comparison fail for any new key, forcing a
            // recompute even when folders and bindings are unchanged.
            _leftBehindNoticeKey = null!;
            UpdatePreviousAccountFolderNotice();
        }

        private void RefreshFolderViewModels()
        {
            UpdatePreviousAccountFolderNotice();
            // A membership change can mark a running folder removed; its row
            // must leave the list before this render paints rows from the
            // snapshot. Predicate-driven: pending/syncing folders are exempt.
            HideConfirmedDeletedFolders();
            UpdatePendingFolderSessionEligibility();
            // The QA visual fixture owns the folder panel exactly as it was
            // when it decided these rows. A real refresh must not erase that
            // decision.
            if (_qaVisualFixtureActive)
            {
                return;
            }
            // A second row for one folder id would paint the folder twice and
            // let each row's callbacks resolve to a different config index.
            // Keep one row per id, dropping the later duplicates.
            var byId = new Dictionary<string, FolderViewModel>(StringComparer.Ordinal);
            // ToList takes a snapshot, so rows can be removed from the live collection inside the
            // loop. Ids are trimmed before comparison, and a row with a blank id is removed as
            // well.
            foreach (var vm in _folderViewModels.ToList())
            {
                var id = (vm.FolderId ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(id) || byId.ContainsKey(id))
                {
                    _folderViewModels.Remove(vm);
                    continue;
                }
                byId[id] = vm;
            }
            // Projection-only ids count as present, so rows for folders known only from projection
            // survive the removal pass below.
            var newIds = new HashSet<string>(
                _folders.Select(f => f.FolderId).Concat(ProjectionOnlyFolderIds()), StringComparer.Ordinal);

            // Remove folders that no longer exist in config
            foreach (var id in byId.Keys.Where(id => !newIds.Contains(id)).ToList())
            {
                var vm = byId[id];
                _folderViewModels.Remove(vm);
                // A removed folder also loses its key-offer watch entry.
                _folderKeyOfferWatch.Clear(id);
            }

            // Add or update folders
            for (int i = 0; i < _folders.Count; i++)
            {
                var folder = _folders[i];
                var isOutgoing = IsOutgoingOrigin(folder);
                // Config is the authority for pause. Push it into the runner
                // on every refresh so no checked-in path (startup, membership
                // reconcile, account switch) can start a paused folder.
                _folderRunner?.SetPaused(folder.FolderId, folder.Paused);
                _folderRunner?.NoteFolderPath(folder.FolderId, folder.LocalPath);
                FolderViewModel vmResult;
                if (byId.TryGetValue(folder.FolderId, out var existing))
                {
                    vmResult = existing;
                    var wasProjectionOnly = existing.IsProjectionOnly;
                    existing.IsProjectionOnly = false;
                    existing.DisplayName = folder.DisplayName;
                    existing.LocalPath = folder.LocalPath;
                    existing.IsOutgoing = isOutgoing;
                    existing.IsPaused = folder.Paused;
                    existing.IsStarterFolder = folder.StarterFolder;
                    // Keep the view-model row in the same order as config so the
                    // membership panel's index-based config callbacks resolve to
                    // the card actually clicked.
                    var currentVmIndex = _folderViewModels.IndexOf(existing);
                    if (currentVmIndex != i)
                    {
                        _folderViewModels.Move(currentVmIndex, i);
                    }

                    // A row that was shown only from projection now has a real config entry. It
                    // clears the overlap flag, progress and status, forgets any stored resting
                    // state, and restarts as PausedByUser or Idle according to the config pause
                    // flag.
                    if (wasProjectionOnly)
                    {
                        var projectedState = folder.Paused
                            ? FolderSyncState.PausedByUser
                            : FolderSyncState.Idle;
                        existing.IsRootOverlapBlocked = false;
                        existing.ProgressText = string.Empty;
                        existing.StatusText = Loc.T("Main_StatusIdle");
                        existing.StatusColor = "#9AA7B4";
                        _folderRestingStates.Remove(folder.FolderId);
                        ApplyFolderState(existing, projectedState);
                    }
                }
                else
                {
                    var viewModel = new FolderViewModel
                    {
                        FolderId = folder.FolderId,
                        DisplayName = folder.DisplayName,
                        LocalPath = folder.LocalPath,
                        StatusText = Loc.T("Main_StatusIdle"),
                        StatusColor = "#9AA7B4",
                        IsOutgoing = isOutgoing,
                        IsPaused = folder.Paused,
                        IsStarterFolder = folder.StarterFolder
                    };
                    _folderViewModels.Insert(i, viewModel);
                    vmResult = viewModel;
                    // Idle is applied first, so a paused folder, or one without a stored resting
                    // token, stays Idle. A stored token can then replace it.
                    ApplyFolderState(viewModel, FolderSyncState.Idle);
                    if (!folder.Paused)
                    {
                        // A resting verdict earned about this folder is painted
                        // straight back rather than overtaken with "To join".
                        var storedState = RestingStateFromToken(
                            _folderRestingStates.TryGetValue(folder.FolderId, out var storedResting) ? storedResting : null);
                        if (storedState is { } reclaimed)
                        {
                            ApplyFolderState(viewModel, reclaimed);
                            // NoDevices additionally offers the add-devices prompt and the "only
                            // this device" summary.
                            if (reclaimed == FolderSyncState.NoDevices)
                            {
                                viewModel.ShowAddDevices = true;
                                viewModel.DeviceSummary = Loc.T("Dash_DeviceSummary_OnlyThis");
                            }
                        }
                    }
                }
                // This runs for both existing and new rows after their state was set, so a parked
                // missing root is painted over whatever state the row had.
                if (RootMaterializationPolicy.ShouldPaintRootMissingRow(folder.RootMissingParked, folder.Paused))
                    PaintRootMissing(vmResult);
            }

            // These passes run in sequence over the finished list. Root overlap and the
            // access-left paint run after the members view has been loaded with the rows.
            RefreshProjectionOnlyFolderRows();
            ApplyProjectionToFolderRows();
            FolderRowIdentityPresentation.Apply(_folderViewModels);
            ApplyFolderOperationStates();
            _folderMembersView.LoadFolders(_folderViewModels);
            ApplyRootOverlapStates();
            // Each folder the current user left is parked in the runner and painted as left. The
            // row lookup here ignores case in the id.
            foreach (var folder in _folders.Where(folder =>
                folder.AccessRemovalReason == FolderAccessRemovalReason.LeftByCurrentUser))
            {
                _folderRunner?.SetAccessParked(folder.FolderId, true);
                var viewModel = _folderViewModels.FirstOrDefault(viewModel =>
                    string.Equals(viewModel.FolderId, folder.FolderId, StringComparison.OrdinalIgnoreCase));
                if (viewModel != null) PaintAccessLeft(viewModel);
            }

            (ServiceLocator.GetOptional<IFolderCatalog>() as FolderCatalogStub)?.Sync(_folderViewModels);
        }

        private void ApplyRootOverlapStates()
        {
            // Paths are passed in config order, so a conflict's Index is a position in _folders.
            // The dictionary maps that position to its conflict.
            var roots = SyncRootOverlapPolicy.Partition(_folders.Select(folder => folder.LocalPath).ToList());
            var conflicts = roots.Conflicts.ToDictionary(conflict => conflict.Index);
            List<FolderViewModel>? unblocked = null;
            for (var index = 0; index < _folders.Count; index++)
            {
                // Rows are found by id; a config folder without a row is skipped.
                var viewModel = _folderViewModels.FirstOrDefault(folder => folder.FolderId == _folders[index].FolderId);
                if (viewModel == null) continue;
                var wasBlocked = viewModel.IsRootOverlapBlocked;
                viewModel.IsRootOverlapBlocked = conflicts.TryGetValue(index, out var conflict);
                // Only a change from blocked to unblocked shows Checking and queues the row for
                // re-arming. Rows that were never blocked are left alone here.
                if (!viewModel.IsRootOverlapBlocked && wasBlocked)
                {
                    ApplyFolderState(viewModel, FolderSyncState.Checking);
                    (unblocked ??= new List<FolderViewModel>()).Add(viewModel);
                }
                if (viewModel.IsRootOverlapBlocked)
                {
                    ApplyFolderState(viewModel, FolderSyncState.Error);
                    // Blocked is a decision the user must read; diagnostic
                    // activity must not erase it.
                    viewModel.AttentionIsSticky = true;
                    // The canonical diagnosis is the only assignment for this
                    // state: one SyncFolderProblem through the shared resolver
                    // onto both row copies.
                    ApplyCanonicalFolderDiagnosis(viewModel,
                        FolderRowKind.BlockedGeneric, null,
                        "Blocked: " + SyncRootOverlapPolicy.Describe(conflict!),
                        localCondition: FolderStatusLocalCondition.RootOverlap);
                }
            }
            // Re-arming happens once for the whole batch, not once per row.
            if (unblocked != null) ReArmAfterRootOverlapCleared(unblocked);
        }

        private void ReArmAfterRootOverlapCleared(IReadOnlyList<FolderViewModel> unblocked)
        {
            // An account session token is preferred; a missing session or token reads as empty.
            var token = _auth.ReadAccountSession()?.AccessToken ?? string.Empty;
            if (string.IsNullOrWhiteSpace(token))
            {
                // Without an account session, re-arm through the first
                // unblocked folder's own credential.
                var folderId = unblocked[0].FolderId ?? string.Empty;
                var generation = _accountGeneration.Capture();
                _ = ReArmAfterRootOverlapClearedWithFolderTokenAsync(folderId, generation);
            }
            if (!string.IsNullOrWhiteSpace(token))
            {
                DiagLog.Ok("OVERLAP", $"root overlap cleared for {unblocked.Count} folder(s); re-arming agents");
                // With a session token, agents are started for discovered folders directly.
                StartAgentsForDiscoveredFolders(token);
            }
            // This check runs right after the re-arm call. The folder-token path is not awaited,
            // so it may not have started anything yet. Any unblocked row that is not running and
            // not paused is put back to a sticky Error asking for Start.
            foreach (var viewModel in unblocked)
            {
                var id = viewModel.FolderId;
                if (string.IsNullOrWhiteSpace(id) || _folderRunner.IsRunningFor(id) || viewModel.IsPaused) continue;
                // A blocked folder cannot run until Start is pressed. Do not
                // silently substitute Idle: that reads as though nothing needs
                // the user. Keep the blocked state and ask for the click.
                ApplyFolderState(viewModel, FolderSyncState.Error);
                viewModel.AttentionIsSticky = true;
                ApplyCanonicalFolderDiagnosis(viewModel, FolderRowKind.BlockedGeneric, null,
                    Loc.T("Dash_RootOverlapCleared_NeedsStart"),
                    localCondition: FolderStatusLocalCondition.RootOverlapRestartRequired);
                // HashSet.Add returns false for an id already in the set, so this notice is sent
                // at most once per folder id while it stays in the set.
                if (_rootOverlapRearmFailedReported.Add(id))
                    Telemetry.CaptureNotice("Sync-root overlap cleared but the folder still has no owning agent " +
                        "process after a re-arm; the row is asking the user to press Start.", "launcher-sync",
                        new[] { "launcher-root-overlap-rearm-failed" });
            }
        }

        private async void AddFolderClicked(object sender, RoutedEventArgs e)
        {
            await AddFolderAsync();
        }

        private async Task AddFolderAsync()
        {
            // A second click while an add is running is logged and ignored. The finally block
            // clears the flag and re-enables the UI even if the core add throws.
            if (_addFolderInProgress)
            {
                DiagLog.Step("FOLDERS", "add ignored: one is already in progress");
                return;
            }
            _addFolderInProgress = true;
            SetAddFolderBusy(true);
            try
            {
                await AddFolderCoreAsync();
            }
            finally
            {
                _addFolderInProgress = false;
                SetAddFolderBusy(false);
            }
        }

        private async Task HonourLateAddFolderPickAsync(Task<AddFolderPick?> pickTask, long generation)
        {
            AddFolderPick? late;
            // This awaits a picker task that is still outstanding. A failure is logged by
            // exception type name only, and the answer is dropped.
            try { late = await pickTask; }
            catch (Exception ex)
            {
                DiagLog.Warn("FOLDERS", "late folder picker answer failed: " + ex.GetType().Name);
                return;
            }
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // The unanswered-picker marker is cleared only if it still points at this task, so
                // a newer picker's marker is kept.
                if (_unansweredAddFolderPicker == pickTask) _unansweredAddFolderPicker = null;
                // The pick is dropped silently if it was cancelled, the window is closing, or the
                // account generation changed since the pick began.
                if (late == null || _isClosing || !_accountGeneration.IsCurrent(generation)) return;
                // A late pick is not queued behind a running add; the user is told by toast that
                // it was not added.
                if (_addFolderInProgress)
                {
                    DiagLog.Step("FOLDERS", "late folder pick dropped: another add is in progress");
                    ShowFailureToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_AddFolderLatePickNotAdded"));
                    return;
                }
                DiagLog.Step("FOLDERS", "late folder pick accepted");
                // This uses the same guard and busy UI as AddFolderAsync, so a click during the
                // late add is ignored.
                _addFolderInProgress = true;
                SetAddFolderBusy(true);
                try { await AddFolderCoreAsync(late); }
                finally
                {
                    _addFolderInProgress = false;
                    SetAddFolderBusy(false);
                }
            });
        }

        private void SetAddFolderBusy(bool busy)
        {
            // The button may not exist yet; the members view has its own copy of the busy state.
            if (_addFolderButton != null) _addFolderButton.IsEnabled = !busy;
            _folderMembersView?.SetAddFolderBusy(busy);
        }

        private async Task ReportIfAddFolderPickerNeverAnswersAsync(Task pickTask)
        {
            // This waits for whichever comes first: the picker answering or the notice window
            // elapsing.
            await Task.WhenAny(pickTask, Task.Delay(PickerWatchdog.NoAnswerNoticeAfter));
            if (pickTask.IsCompleted) return;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // A report is made only if this task is still the current unanswered picker; a
                // task answered or replaced meanwhile is ignored.
                if (_unansweredAddFolderPicker == pickTask)
                    ReportUnansweredAddFolderPicker(pickTask, "no answer within the notice window");
            });
        }

        private void ReportUnansweredAddFolderPicker(Task pickTask, string how)
        {
            // The reference check stops a second report for the same picker task, for example from
            // both the watchdog and another caller.
            if (ReferenceEquals(_reportedAddFolderPicker, pickTask)) return;
            _reportedAddFolderPicker = pickTask;
            DiagLog.Warn("FOLDERS", "folder picker never answered (" + how + ")");
            Telemetry.CaptureNotice("The Add folder picker never answered (" + how + ").",
                FolderUpdatesRoute, new[] { "add-folder-picker-no-answer" });
        }

        // The one decision the user makes in the Add folder dialog: the chosen
        // folder and its friendly name. LocalPath null means the folder has no
        // local path.
        internal sealed record AddFolderPick(string? LocalPath, string Name);

        // Test seam. When non-null it replaces the native folder picker, so
        // QA drives the add flow without modal dialogs. Production leaves it
        // null and opens the real picker.
        internal Func<Task<AddFolderPick?>>? AddFolderPickerOverride { get; set; }

        private async Task<AddFolderPick?> OpenAddFolderPickerAsync(string start)
        {
            var storageProvider = StorageProvider;
            // The start location is resolved from the given path. The picker returns a list, and
            // only the first selection is used.
            var options = new FolderPickerOpenOptions
            {
                Title = Loc.T("Main_Picker_SelectFolderToSync"),
                SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(start)
            };
            var result = (await storageProvider.OpenFolderPickerAsync(options)).FirstOrDefault();
            // TryGetLocalPath can return null, which gives a pick whose LocalPath is null; a
            // cancelled picker gives a null pick.
            return result == null ? null : new AddFolderPick(result.TryGetLocalPath(), result.Name);
        }

        internal Func<string, Task<bool>>? ConfirmAdoptPreviousAccountFolderOverride { get; set; }

        private Task<bool> ConfirmAdoptPreviousAccountFolderAsync(string localPath)
        {
            // When the override is set, its answer is returned and no dialog is built.
            var confirmation = ConfirmAdoptPreviousAccountFolderOverride;
            if (confirmation != null) return confirmation(localPath);

            // The modal dialog is 460 wide, its height fits the content, it is centred on this
            // window and it cannot be resized.
            var dialog = new Window
            {
                Title = Loc.T("Main_AdoptPreviousAccountFolderTitle"),
                Width = 460,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false
            };
            var panel = new StackPanel { Margin = new Thickness(20), Spacing = 16 };
            panel.Children.Add(new TextBlock
            {
                Text = string.Format(Loc.T("Main_AdoptPreviousAccountFolderBody"), localPath),
                TextWrapping = TextWrapping.Wrap
            });
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var continueButton = new Button { Content = Loc.T("Main_AdoptPreviousAccountFolderConfirm") };
            var cancelButton = new Button { Content = Loc.T("Main_Cancel") };
            // Continue closes the dialog with true and Cancel with false.
            continueButton.Click += (_, _) => dialog.Close(true);
            cancelButton.Click += (_, _) => dialog.Close(false);
            EscapeDismiss.Bind(dialog, cancelButton);
            buttons.Children.Add(continueButton);
            buttons.Children.Add(cancelButton);
            panel.Children.Add(buttons);
            dialog.Content = panel;
            // The returned task completes when the dialog closes. Closing it without either button
            // yields default(bool), which is false.
            return dialog.ShowDialog<bool>(this);
        }
    }
}
