/*
 * Handles two account flows in the main window: withdrawing a folder join that is waiting for
 * approval, and tearing down all local state of the signed-in account. A pending join lives both
 * in memory (_volatilePendingJoin) and in PendingJoinStore, and the in-memory copy is preferred
 * whenever it exists. If the server reports that approval won the race against a withdrawal, the
 * record is kept with both cancellation flags set, so CompleteJoinAfterCancellationApprovalWon can
 * later clear them and resume the join. The withdrawal checks the account generation after each
 * await and stops once the account has changed. Teardown stops processes, wipes folder state and
 * keys, persists a cleaned settings record, and returns the names of items whose removal it could
 * not verify.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow
    {
        // The user decided to stop waiting for approval of this join. The
        // request is withdrawn on the server; if the approval already won,
        // the join is kept so it can still be completed.
        private async Task CancelWaitingForApprovalAsync()
        {
            // Generation and device ID are captured before any await. The server call and every
            // later IsStillCurrent check then refer to the account that was active when the user
            // clicked.
            var generation = _accountGeneration.Capture();
            var deviceId = _deviceId;
            if (!IsStillCurrent())
                return;

            // The server request is cancelled if the folder lifecycle token is cancelled. The
            // linked source is disposed when the method returns.
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(CaptureFolderE2eLifecycleToken());

            // A previous attempt already learned that approval won, so there is nothing to
            // withdraw. Only the overlay is hidden, and the record keeps its flags for completion.
            if (_joinCancellationApprovalWon)
            {
                HideWaitingForApprovalOverlay();
                return;
            }

            ResetJoiningCodeConfirmation();
            // Disabled to prevent repeated clicks while the withdrawal runs. Each failure path
            // below enables it again.
            WaitingForApprovalCancelButton.IsEnabled = false;
            // Polling is stopped first so a poll result cannot act on the join while it is being
            // withdrawn.
            await _pendingJoinPollingOwner.CancelAsync();
            if (!IsStillCurrent())
                return;

            var stored = PendingJoinStore.LoadForCancellation();
            // The method gives up only when the disk record is unavailable and no in-memory copy
            // exists. Any other status with no record in either place leaves pending null and
            // falls through to the final clear.
            if (stored.Status == PendingJoinStore.CancellationLoadStatus.Unavailable
                && _volatilePendingJoin is null)
            {
                WaitingForApprovalStatusText.Text = Loc.T("Main_JoinCancelFailed");
                WaitingForApprovalCancelButton.IsEnabled = true;
                return;
            }

            var pending = _volatilePendingJoin ?? stored.Record;
            if (pending is not null)
            {
                // The withdrawal request is saved before the server is contacted. If that save
                // fails, nothing is sent and the user can retry.
                var cancellationRequested = pending with
                {
                    CancellationRequested = true
                };
                _volatilePendingJoin = cancellationRequested;
                if (!PendingJoinStore.Save(cancellationRequested))
                {
                    WaitingForApprovalStatusText.Text = Loc.T("Main_JoinCancelFailed");
                    WaitingForApprovalCancelButton.IsEnabled = true;
                    return;
                }

                // The request goes to the server the join was made against, taken from the record,
                // not to the URL currently typed in the window.
                var cancellationService = new InviteService(pending.ServerUrl, string.Empty, AppendLog);
                var response = await cancellationService.CancelJoinRequestAsync(
                    pending.JoinRequestId,
                    pending.PollToken,
                    deviceId,
                    cancel.Token);
                // After the await, the method returns silently if the account changed or the
                // in-memory join was cleared or replaced. A replacement is detected by an ordinal
                // request ID, poll token or server URL mismatch, and the new join is left alone.
                if (!IsStillCurrent()
                    || _volatilePendingJoin is not { } live
                    || !string.Equals(live.JoinRequestId, pending.JoinRequestId, StringComparison.Ordinal)
                    || live.PollToken != pending.PollToken
                    || live.ServerUrl != pending.ServerUrl)
                {
                    return;
                }

                // Approval beat the withdrawal. Both flags are stored so the approved join can
                // still be completed rather than lost.
                if (response.IsSuccess && response.Value == "approved")
                {
                    _volatilePendingJoin = pending with
                    {
                        CancellationRequested = true,
                        CancellationApprovalWon = true
                    };
                    var approvalRetained = PendingJoinStore.Save(_volatilePendingJoin);
                    ShowCancelledJoinApprovalWinner();
                    // The approval winner is shown even when saving failed, but the user is warned
                    // that it was not kept.
                    if (!approvalRetained)
                    {
                        WaitingForApprovalHintText.Text = Loc.T("Main_WaitingForApprovalNotSaved");
                        ShowLocalizedToast(
                            "Main_ToastTitle_Device",
                            "Main_WaitingForApprovalNotSaved",
                            null,
                            true,
                            true);
                    }
                    return;
                }

                // A non-terminal outcome means the join may still be pending on the server. The
                // error is shown and polling is restarted under a new lease.
                if (!IsTerminalJoinCancelOutcome(response))
                {
                    WaitingForApprovalStatusText.Text = Loc.T("Main_JoinCancelFailed");
                    WaitingForApprovalCancelButton.IsEnabled = true;
                    // The lease is taken after another await, so the join is re-checked. A stale
                    // lease is handed back through Complete so the polling owner is not left held.
                    var lease = await _pendingJoinPollingOwner.BeginAsync();
                    if (!IsStillCurrent()
                        || _volatilePendingJoin is not { } current
                        || !string.Equals(current.JoinRequestId, pending.JoinRequestId, StringComparison.Ordinal)
                        || current.PollToken != pending.PollToken
                        || current.ServerUrl != pending.ServerUrl)
                    {
                        _pendingJoinPollingOwner.Complete(lease);
                        return;
                    }

                    // Not awaited: the poll loop takes over the lease and runs in the background.
                    _ = PollForJoinApprovalAsync(
                        cancellationService,
                        pending.JoinRequestId,
                        pending.PollToken,
                        pending.FolderId,
                        pending.JoinFolderInput,
                        pending.WrapSecret,
                        lease);
                    return;
                }
            }

            // Reached after a terminal cancel outcome, or when no record existed in either place.
            // Memory and disk are cleared together.
            _volatilePendingJoin = null;
            PendingJoinStore.Clear();
            HideWaitingForApprovalOverlay();

            bool IsStillCurrent() => _accountGeneration.Matches(generation);
        }

        // Completes a join whose approval arrived before its cancellation:
        // the cancellation flags are cleared and the pending join resumes.
        private async void CompleteJoinAfterCancellationApprovalWon()
        {
            // Completion needs a record: either the in-memory copy or a disk record with status
            // Ready, whose Record is then assumed non-null.
            var currentPending = PendingJoinStore.LoadForCancellation();
            if (_volatilePendingJoin is null
                && currentPending.Status != PendingJoinStore.CancellationLoadStatus.Ready)
            {
                WaitingForApprovalStatusText.Text = Loc.T("Main_JoinCancelFailed");
                return;
            }

            var restored = _volatilePendingJoin ?? currentPending.Record!;
            // The approval-won state may have been cleared meanwhile, in which case there is
            // nothing to complete.
            if (!_joinCancellationApprovalWon)
                return;

            // The cleared flags are saved before the in-memory flag and the button are reset. A
            // failed save therefore leaves the button visible for another try.
            if (!PendingJoinStore.Save(restored with
            {
                CancellationRequested = false,
                CancellationApprovalWon = false
            }))
            {
                WaitingForApprovalStatusText.Text = Loc.T("Main_JoinCancelFailed");
                return;
            }
            _joinCancellationApprovalWon = false;
            WaitingForApprovalCompleteJoinButton.IsVisible = false;
            // Resumption picks up the restored record and continues the join as if no withdrawal
            // had been requested.
            await ResumePendingJoinIfAnyAsync();
        }

        private async Task<IReadOnlyList<string>> RunAccountTeardownAsync()
        {
            // Holds readable names of items whose removal could not be verified; they are logged
            // and returned. Failures that cannot be tolerated throw instead, at the legacy key
            // owner check and at settings persistence.
            var residual = new List<string>();
            // Cleared only after the clean state is persisted. If an exception escapes, the flag
            // stays set.
            _accountTeardownInProgress = true;
            AdvanceAccountGeneration();
            if (JoinFolderOverlay.IsVisible)
                CloseJoinFolderOverlay();
            CancelContactClipboardOperations();

            // The scope captured when teardown was requested wins over one captured now. It is
            // reset so a later teardown cannot reuse it.
            var outgoingScope = _teardownScopeCapturedAtStart.OrElse(CaptureOutgoingAccountScope());
            _teardownScopeCapturedAtStart = default;
            var outgoingAccountId = outgoingScope.AccountId;
            var outgoingDeviceId = outgoingScope.DeviceId;
            RetireSessionEndedByServerAction(outgoingAccountId, outgoingDeviceId);
            RecordResetClearBeforeTeardown(outgoingAccountId);

            var credentialClean = true;
            // A leftover credential is passed on below, so the configuration reset knows the
            // credential was not removed.
            if (!ClearAccountRemoteDesktopCredential(outgoingScope))
            {
                credentialClean = false;
                residual.Add("Remote Desktop credential");
            }

            // The disabled target is the next account's starting point.
            if (!ResetManagedRemoteDesktopConfiguration("disabled", !credentialClean))
            {
                residual.Add("Remote Desktop configuration");
            }
            DisposeManagedRemoteDesktop();

            // Snapshot taken because _folders is cleared later. It is used for the per-folder
            // wipe, the parked bindings and the final log count.
            var folderList = _folders.ToList();

            _folderRunner.StopProcesses(false);
            _folderRunner.ForgetAll();

            // Release ClipboardSync before its token is wiped. The next
            // account must not inherit this account's sync process.
            _clipboardSync.Disable();
            // Uses |= so an earlier pending notice survives. The notice is raised only if sync was
            // on for this account.
            _clipboardOffForNextAccountNotice |= ClipboardSyncCheckBox.IsChecked == true;
            ClipboardSyncCheckBox.IsChecked = false;

            _remoteAccessSupervisor.Forget("remote-listen");
            _remoteAccess.StopAllTunnels();
            StopManagedRemoteDesktopTarget();
            _remoteAccess.Stop();
            _sharedFolderBrowse.Stop();
            _remoteAccessEnabled = false;

            // Stop the periodic refresh rather than awaiting any of its
            // in-flight HTTP.
            _deviceRefreshTimer.Stop();

            foreach (var folder in folderList)
            {
                _auth.ClearFolderAuthSessions(folder.LocalPath);
                WipeFolderLocalState(folder.LocalPath);
            }

            // Destroy exactly the outgoing account's content key.
            var capturedSettings = _settingsService.Raw;
            // Settings are read on the UI thread, and the key wipe then runs on a worker thread
            // against that snapshot.
            var keyClear = await Task.Run(() => WipeContentKeyScoped(outgoingAccountId, capturedSettings));
            if (keyClear == ContentKeyClear.PartitionNotRetired)
            {
                // macOS keychain partition: the owed retirement is recorded so the
                // next account rebinds to its own partition.
                residual.Add("account keychain partition");
                AppendUserLog(Loc.T("Main_ResetKeychainPartitionPending"));
                Telemetry.CaptureNotice(
                    "macOS keychain partition retirement deferred; the next account rebinds to its own partition",
                    "account-teardown",
                    new[] { "mac-partition-retire-deferred" });
                RecordOwedMacPartitionRetirement(outgoingAccountId, outgoingDeviceId);
            }
            if (keyClear == ContentKeyClear.Unverified)
            {
                // Never count this as a secure reset, and never lose the only
                // record of which account left an owed deletion.
                residual.Add("account encryption keys");
                RecordDeferredAccountKeyResetClear(outgoingAccountId);
            }
            else if (keyClear == ContentKeyClear.NoSecret
                && !string.IsNullOrWhiteSpace(outgoingAccountId))
            {
                // With no secret there is nothing left to delete, so any deferred clear recorded
                // for this account is dropped. A blank account ID is skipped.
                _folderKeyStore?.ForgetDeferredResetClear(outgoingAccountId);
            }

            var purge = await _contactClipboardSecurityStore.ResetAndPurgeAsync(
                () => AccountKeyMaterialTeardown.Purge(LauncherRuntimeOptions.GetVellaTorPath(Array.Empty<string>())));

            if (purge.Removed.Count > 0)
            {
                AppendUserLog(
                    "Removed the previous account's keys: " + string.Join(", ", purge.Removed) + ".");
            }
            if (purge.Retained is { Count: > 0 })
            {
                AppendUserLog(Loc.T("Main_ResetKeysRetainedNote"));
            }
            foreach (var failed in purge.Failed)
            {
                AppendUserLog($"Could not remove previous account key material: {failed}.");
                Telemetry.CaptureNotice(
                    $"account key material left on disk after teardown ({failed})",
                    "account-teardown",
                    new[] { "account-key-material-purge-failed" });
            }
            // Each failed path was already logged and reported, so it counts once in the residual
            // list.
            if (purge.Failed.Count > 0) residual.Add("account key material");
            // Unlike the residual items above, unverified ownership of legacy keys aborts the
            // teardown.
            if (!SecureOutgoingLegacyKeyOwner("teardown"))
                throw new AccountKeyCustodyNotClearedException("Could not verify ownership of legacy account keys.");

            _syncStoppedByUser = false;
            _syncStopping = false;

            _auth.ClearAccountSession();

            if (residual.Count > 0)
            {
                AppendUserLog(
                    "Local cleanup could not verify removal of: " + string.Join(", ", residual) + ".");
            }

            _folders.Clear();
            // Folders are parked under the outgoing account ID. When that is blank, the UserId
            // from the stored settings is used instead.
            _signedOutFolderBindings = AccountTeardownSettings.ParkDeletedAccountFolders(
                _signedOutFolderBindings,
                string.IsNullOrWhiteSpace(outgoingAccountId)
                    ? _settingsService.Raw?.UserId
                    : outgoingAccountId,
                folderList);
            _remoteDesktopPreferences.Clear();
            _contactsFolderId = null;
            _settingsView.ClearToken();
            _verifiedUserId = null;
            ForgetDeliveryReceiptsForAccountChange();
            _accountEmail = null;
            _lastDeviceLinkMint = null;
            _lastAccountLinkInvite = null;
            _signedOutDeliberately = true;

            // When no settings are loaded, a default record is built so a clean state can still be
            // derived and saved.
            var current = _settingsService.Raw ?? new LauncherSettings(
                string.Empty,
                string.Empty,
                3,
                string.Empty,
                false,
                _deviceId ?? string.Empty,
                null,
                new List<FolderEntry>(),
                null,
                null,
                null,
                false,
                null,
                null,
                false,
                null,
                false,
                false,
                true,
                null,
                null,
                null,
                0L,
                null,
                true,
                null,
                null,
                false,
                null,
                null,
                null,
                0L,
                true);

            // The clean state keeps the parked bindings, the trimmed server URL text and this
            // device's identity.
            var cleanState = AccountTeardownSettings.Create(
                current with { SignedOutFolderBindings = _signedOutFolderBindings },
                (ServerUrlTextBox.Text ?? string.Empty).Trim(),
                _deviceId ?? string.Empty,
                _deviceName,
                outgoingAccountId);

            // The first save attempt is for settings that keep received folders. If it fails, a
            // save that clears them is tried. If both fail, the method throws before the UI
            // refresh and the flag reset.
            var persistedReceived = await _receivedFolderSaveCoordinator.EnqueueVerifiedSave(
                async () => await SaveSettingsForReceivedFoldersAsync(cleanState));
            if (!persistedReceived)
            {
                persistedReceived = await _receivedFolderSaveCoordinator.EnqueueVerifiedSave(
                    () => SaveClearedReceivedFolderSettingsAsync(cleanState));
            }

            if (!persistedReceived)
            {
                throw new IOException("Could not persist clean local account state.");
            }

            ForgetClipboardSwitchForAccountChange(false);
            ClearDeviceRoster();
            RefreshFolderViewModels();

            // Reached only after persisting succeeded, so the settings refresh sees the cleaned
            // state.
            _accountTeardownInProgress = false;
            RefreshSettingsAfterAccountTeardown();

            // Logs the number of folders torn down and residual entries for diagnostics.
            DiagLog.Ok("ACCOUNT",
                $"local teardown persisted folders={folderList.Count} files=untouched residual={residual.Count}");
            return residual;
        }
    }
}
