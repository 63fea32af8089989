/*
 * Adds a local folder to the account as a synced folder, from first pick to running sync. A path
 * comes from a queued test pick, a late picker answer, or a folder picker guarded by a timeout
 * watchdog. It then passes name, overlap and path-safety checks, a server session and a verified
 * server folder list. If same-named server folders exist, a dialog lets the user connect to one,
 * delete empty ones or create a new one. The device is then either switched back on for the chosen
 * folder, or a new private server folder is created; the local binding, activation, key, agent
 * session and settings follow. Every await is followed by a `StillCurrent` check, and the folder
 * id sits in `_foldersBeingAdded` from binding choice until the add ends.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Folders;
using VellaTor.Core.Localization;
using VellaTor.Core.Paths;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
    {
        /// <summary>
        /// `latePick` is non-null only when a picker that timed out earlier has since answered;
        /// that answer is used in place of opening a new picker.
        /// </summary>
        private async Task AddFolderCoreAsync(AddFolderPick latePick = null)
        {
            // The generation and lifecycle token captured here let `StillCurrent` detect that the
            // account generation moved on or the folder lifecycle was cancelled while an await was
            // pending; the add then stops quietly.
            var addGeneration = _accountGeneration.Capture();
            var addLifecycleCancellationToken = CaptureFolderE2eLifecycleToken();
            bool StillCurrent() => _accountGeneration.IsCurrent(addGeneration)
                && !addLifecycleCancellationToken.IsCancellationRequested;
            if (!StillCurrent()) return;
            var pickerOpenPath = LauncherHelpers.GetAddFolderPickerStart();
            string localPath;
            // A queued test path skips the picker, the watchdog and the empty-path check, and goes
            // straight to the internal-path and later checks.
            if (QaPickerBridge.TryDequeue(QaPickerBridge.PickKind.Folder, out var qaPath))
            {
                localPath = qaPath;
            }
            else
            {
                AddFolderPick pick;
                if (latePick != null)
                {
                    // The picker closed without an answer earlier, the user re-ran Add folder,
                    // and the earlier dialog has answered now. Honour the answer instead of
                    // making the user wait for a new modal.
                    pick = latePick;
                }
                else
                {
                    // The watchdog sees the still-unanswered picker task and whether the user was
                    // already warned; when it refuses, the flag is set so the next refusal passes
                    // `true`.
                    if (!PickerWatchdog.MayOpenAnotherPicker(
                            _unansweredAddFolderPicker, _unansweredAddFolderPickerWarned))
                    {
                        _unansweredAddFolderPickerWarned = true;
                        DiagLog.Step("FOLDERS",
                            "add paused: the previous folder picker may still be open");
                        ShowToast(Loc.T("Main_ToastTitle_Folders"),
                            Loc.T("Main_AddFolderPickerStillOpen"));
                        return;
                    }
                    // An earlier picker that is still running is reported before it is dropped, so
                    // only the new picker is tracked in `_unansweredAddFolderPicker` from here on.
                    var priorUnanswered = _unansweredAddFolderPicker;
                    if (priorUnanswered is { IsCompleted: false })
                    {
                        ReportUnansweredAddFolderPicker(
                            priorUnanswered, "replaced by a new picker");
                    }
                    _unansweredAddFolderPicker = null;
                    // When `AddFolderPickerOverride` is set, it supplies the pick task instead of
                    // the platform folder picker.
                    var openPicker = AddFolderPickerOverride;
                    var pickTask = openPicker != null
                        ? openPicker()
                        : OpenAddFolderPickerAsync(pickerOpenPath);
                    // `answered` is false when the pick task has not completed within
                    // `AddFolderTimeout`; the task itself keeps running.
                    var (answered, answeredPick) = await PickerWatchdog.WaitAsync(
                        pickTask, PickerWatchdog.AddFolderTimeout);
                    if (!answered)
                    {
                        DiagLog.Warn("FOLDERS",
                            "folder picker did not answer within the add-folder timeout; "
                            + "releasing Add folder and waiting for a late answer");
                        ShowToast(Loc.T("Main_ToastTitle_Folders"),
                            Loc.T("Main_AddFolderPickerNoAnswer"));
                        // The pending task is kept so the next Add folder consults the watchdog,
                        // and the warned flag is reset for it.
                        _unansweredAddFolderPicker = pickTask;
                        _unansweredAddFolderPickerWarned = false;
                        // Both follow-up tasks are started without awaiting, so this call returns
                        // now and Add folder is released while the dialog stays open.
                        ReportIfAddFolderPickerNeverAnswersAsync(pickTask);
                        HonourLateAddFolderPickAsync(pickTask, addGeneration);
                        return;
                    }
                    pick = answeredPick;
                }
                // The picker may have been open a long time, so currency is checked again before
                // its answer is used; a null pick ends the add with no message.
                if (!StillCurrent()) return;
                if (pick == null) return;
                // A null `LocalPath` becomes empty so the whitespace check below rejects both null
                // and blank paths.
                localPath = pick.LocalPath ?? string.Empty;
                if (string.IsNullOrWhiteSpace(localPath))
                {
                    // Never create a folder rooted at an empty path.
                    DiagLog.Warn("FOLDERS",
                        "folder picker returned no local path for '" + pick.Name + "'");
                    Telemetry.CaptureNotice(
                        "The folder picker returned an item with no usable local path, "
                        + "so Add Folder had nothing to add and would otherwise have "
                        + "created a folder rooted at an empty path.",
                        FolderUpdatesRoute, "folder-picker-no-local-path-add");
                    ShowToast(Loc.T("Main_ToastTitle_Folders"),
                        Loc.TF("Send_Reject_NoLocalPath", pick.Name));
                    return;
                }
            }

            // The reserved internal control directory is never registered.
            if (IsInternalVellatorPath(localPath))
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_InternalControlFolder"));
                return;
            }

            // Ordinary synced folder: the chosen path is registered verbatim, with no nested
            // subfolder appended.
            if (ShowAlreadySyncedLocalFolder(localPath))
            {
                return;
            }
            // A Start Fresh add is one whose pending placement path matches the chosen path; its
            // stored display name wins over the folder's own name. Otherwise trailing separators
            // are trimmed first, e.g. "/home/u/Photos/" becomes "/home/u/Photos" and yields
            // "Photos", where `GetFileName` on the untrimmed path would give "".
            var startFreshAdd = _startFreshAdding is not null
                && StarterFolderPlacement.SamePath(_startFreshAdding.LocalPath, localPath);
            var displayName = startFreshAdd && !string.IsNullOrWhiteSpace(_startFreshAdding.DisplayName)
                ? _startFreshAdding.DisplayName.Trim()
                : Path.GetFileName(localPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // A name that is still blank, such as the trimmed root "/" becoming "", falls back to
            // the localized default folder name.
            if (string.IsNullOrWhiteSpace(displayName)) displayName = Loc.T("Main_MyFolderDefault");

            // Refuse a label too long to store alongside the folder.
            var nameRejection = ValidateAddFolderDisplayName(displayName);
            if (nameRejection is not null)
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), nameRejection);
                AppendUserLog($"Cannot add '{displayName}': folder name exceeds {100} characters.");
                return;
            }

            // Check overlap and path safety before binding or creating anything on the server.
            var activeRoots = ActiveRootPaths(null);
            // The probe runs the lambda against the path with a two-second limit and requires a
            // directory; a stall or denied access ends the add with the blocked-access toast
            // instead of hanging the window.
            var addPathProbe = await FolderPathAccessProbe.Shared.RunAsync(
                localPath,
                path =>
                {
                    // Reading the first entry forces a real directory read, so an unreadable or
                    // hanging folder surfaces inside the bounded probe.
                    _ = Directory.EnumerateFileSystemEntries(path).FirstOrDefault();
                    var conflict = VellaTor.Core.Sync.SyncRootOverlapPolicy.FindConflict(path, activeRoots);
                    string rejection = null;
                    // An overlap conflict wins outright: the safety classifications run only when
                    // no active root overlaps.
                    if (conflict is null)
                    {
                        rejection = FolderServiceBindingRefusalText.FolderAddPreBindRefusal(
                            FolderServiceBinding.ClassifyPreBindRefusal(path));
                    }
                    FolderSessionPathRefusal sessionRefusal = FolderSessionPathRefusal.None;
                    if (conflict is null)
                    {
                        // Because of `??=`, the session-home routing check runs only when the
                        // pre-bind check found nothing, so `sessionRefusal` stays `None` unless
                        // that check ran.
                        rejection ??= FolderServiceBindingRefusalText.FolderAddPreBindRefusal(
                            FolderServiceBinding.ClassifySessionHomeRoutingRefusal(path, localPath, out sessionRefusal));
                    }
                    return (conflict, rejection, sessionRefusal);
                },
                TimeSpan.FromSeconds(2),
                requireDirectory: true,
                operationName: "add-folder-safety");
            if (!StillCurrent()) return;
            if (addPathProbe.IsStalledOrDenied)
            {
                ShowBlockedAddFolderAccessToast(displayName);
                return;
            }
            var conflict = addPathProbe.Value.conflict;
            if (conflict is not null)
            {
                ShowAddFolderOverlapToast(displayName, conflict);
                return;
            }
            // `badPath` is a localization key; it is translated for the toast and user log and
            // mapped to a log reason.
            var badPath = addPathProbe.Value.rejection;
            if (badPath is not null)
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T(badPath));
                AppendUserLog($"Cannot add '{displayName}': {Loc.T(badPath)}");
                DiagLog.Warn("FOLDER-ADD", FolderServiceBindingRefusalText.UnsafePathLogReason(badPath));
                var refusal = addPathProbe.Value.sessionRefusal;
                // Telemetry is sent only for refusals from the session-home routing check.
                if (refusal != FolderSessionPathRefusal.None)
                {
                    Telemetry.CaptureNotice(
                        $"Add-folder refused the local path before binding (refusal={refusal}).",
                        "folder-add", "folder-add-unsafe-path-refused", refusal.ToString());
                }
                return;
            }
            // Start Fresh adds skip the prompt about a previous account's folder; otherwise
            // declining the prompt, or losing currency while it is open, ends the add.
            if (!startFreshAdd
                && !await ConfirmPickNearPreviousAccountsFolderAsync(
                    "FOLDER-ADD", localPath, null, StillCurrent))
            {
                return;
            }

            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Dash_AddFolder_Working"));

            var rawServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
            if (string.IsNullOrWhiteSpace(rawServerUrl) || !Uri.TryCreate(rawServerUrl, UriKind.Absolute, out _))
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_ServerUrlInvalidCheckSettings"));
                return;
            }

            // A session without an access token is treated like a failed session, since every
            // later server call needs that token.
            var sourceSession = await EnsureBootstrapSessionAsync(rawServerUrl);
            if (!StillCurrent()) return;
            if (sourceSession is null || string.IsNullOrWhiteSpace(sourceSession.AccessToken))
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_CouldntReachServerSetup"));
                AppendUserLog("Cannot add a synced folder: failed to obtain an access token (server unreachable?).");
                return;
            }
            // Folder control calls use the API base resolved from the server URL.
            var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(rawServerUrl);
            var sourceDeviceId = _deviceId;

            // `createdNew` separates the create path from the reconnect path in the binding, undo
            // and enable steps below.
            var folderId = string.Empty;
            var folderName = string.Empty;
            var createdNew = false;
            string chosenExistingId = null;
            var serverFolders = await TryLoadServerFoldersAsync(serverUrl, sourceSession.AccessToken);
            if (!StillCurrent()) return;
            // If the server folder list itself could not be verified, stop the add: this
            // prevents a create when we cannot tell whether a same-named folder already exists.
            if (serverFolders is null)
            {
                DiagLog.Fail("FOLDER-ADD", "folder-list",
                    "Add folder aborted because the account folder list could not be verified.");
                Telemetry.CaptureNotice(
                    "Add folder aborted because the account folder list could not be verified.",
                    "folder-add", "folder-add-folder-list-unavailable");
                AppendUserLog("Add folder aborted because the account folder list could not be verified. Try again when the server is reachable.");
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_CannotReachServer"));
                return;
            }
            // Start Fresh never reconnects to a same-named folder.
            var existingSameName = startFreshAdd
                ? new List<FolderListItem>()
                : serverFolders.Where(f => f.SafeOfferIdentity && !f.NameUnavailable
                    && string.Equals(f.DisplayName, displayName, StringComparison.Ordinal))
                    .OrderByDescending(f => f.CreatedAtUtc).ToList();
            if (existingSameName.Count > 0)
            {
                var dupNameNote =
                    $"Add folder '{displayName}': {existingSameName.Count} same-named server folder(s) already on the account.";
                DiagLog.Step("FOLDER-ADD", dupNameNote);
                Telemetry.CaptureNotice(dupNameNote, "folder-add", "folder-add-duplicate-name");
            }
            // When no prompt is needed, `chosenExistingId` stays null and a new server folder is
            // created.
            var explicitChoice = DuplicateFolderResolution.ShouldPromptForExistingName(existingSameName.Count);
            if (explicitChoice)
            {
                // Only empty duplicates not connected to this device, with a confirmed safe
                // deletion impact, are offered for cleanup.
                var subscriptionClient = new FolderSubscriptionClient(serverUrl);
                var candidates = new List<SameNamedFolder>();
                var confirmedEmptyImpacts =
                    new Dictionary<string, FolderDeletionImpact>(StringComparer.Ordinal);
                foreach (var f in existingSameName)
                {
                    var count = await GetFolderLiveFileCountAsync(serverUrl, sourceSession.AccessToken, f.FolderId);
                    if (!StillCurrent()) return;
                    var connected = _folders.Any(x => string.Equals(x.FolderId, f.FolderId, StringComparison.Ordinal));
                    if (count is 0 && !connected)
                    {
                        var (disableOutcome, disableResponse) = await subscriptionClient.GetDeletionImpactAsync(
                            sourceSession.AccessToken, f.FolderId, cancellationToken: addLifecycleCancellationToken);
                        if (!StillCurrent()) return;
                        if (disableOutcome == SubscriptionOutcome.Ok
                            && disableResponse?.CanRemoveEmptyStray == true
                            && string.Equals(disableResponse.FolderId, f.FolderId, StringComparison.Ordinal))
                        {
                            confirmedEmptyImpacts[f.FolderId] = disableResponse;
                        }
                        else
                        {
                            Telemetry.CaptureNotice(
                                "Duplicate cleanup was not offered because a safe empty-stray deletion impact is unavailable.",
                                "folder-add",
                                "folder-empty-stray-impact-unavailable");
                        }
                    }
                    candidates.Add(new SameNamedFolder(f.FolderId, f.CreatedAtUtc, count, connected,
                            confirmedEmptyImpacts.ContainsKey(f.FolderId)));
                }
                // Row identity labels are refreshed first so the dialog shows the same labels as
                // the folder list, keyed case-insensitively by folder id.
                FolderRowIdentityPresentation.Apply(_folderViewModels);
                var labelsById = _folderViewModels
                    .Where(viewModel => !string.IsNullOrWhiteSpace(viewModel.FolderId)
                        && !string.IsNullOrWhiteSpace(viewModel.DisplayLabel))
                    .ToDictionary(
                        viewModel => viewModel.FolderId,
                        viewModel => viewModel.DisplayLabel,
                        StringComparer.OrdinalIgnoreCase);
                var dialog = new DuplicateFolderDialog(displayName, candidates, labelsById);
                await dialog.ShowDialog(this);
                if (!StillCurrent()) return;
                if (dialog.Action == DuplicateFolderDialog.ResultAction.Cancel)
                {
                    AppendUserLog($"Add folder '{displayName}': cancelled at the duplicate-folder chooser.");
                    return;
                }
                // Each deletion is re-filtered: the folder being connected to, any folder now
                // tracked locally, and any folder without a confirmed impact are skipped. The
                // confirmed impact is passed to the delete, and a failed removal shows the "impact
                // changed" toast.
                foreach (var deleteId in dialog.FolderIdsToDelete)
                {
                    if (!StillCurrent()) return;
                    if (string.Equals(deleteId, dialog.SelectedFolderId, StringComparison.Ordinal)) continue;
                    // Never delete a duplicate this device is connected to.
                    if (_folders.Any(folder => string.Equals(folder.FolderId, deleteId, StringComparison.Ordinal)))
                    {
                        continue;
                    }
                    if (!confirmedEmptyImpacts.TryGetValue(deleteId, out var disableImpact)) continue;
                    var removed = await DeleteServerFolderAsync(
                        serverUrl, sourceSession.AccessToken, deleteId, disableImpact, addLifecycleCancellationToken);
                    if (!StillCurrent()) return;
                    if (!removed)
                        ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_RemoveFolder_ImpactChanged"));
                    AppendUserLog($"Add folder cleanup: {(removed ? "removed" : "could not remove")} empty duplicate server folder {deleteId}.");
                    Telemetry.CaptureNotice($"Duplicate-folder cleanup: delete {deleteId} ok={removed}.",
                        "folder-add", "folder-add-duplicate-delete");
                }
                // A Create choice leaves `chosenExistingId` null, so the create branch below also
                // runs after duplicate cleanup.
                if (dialog.Action == DuplicateFolderDialog.ResultAction.Connect)
                {
                    chosenExistingId = dialog.SelectedFolderId;
                    AppendUserLog($"Add folder: connected this device to chosen folder ({chosenExistingId}).");
                }
                // Create: fall through and create a brand-new server folder alongside the same-named ones.
            }
            if (chosenExistingId is not null)
            {
                // The user chose to (re)connect this machine to one of the account's existing
                // server-side folders. Reuse that folder's identity instead of creating a duplicate.
                var existing = existingSameName.First(f => string.Equals(f.FolderId, chosenExistingId, StringComparison.Ordinal));
                folderId = existing.FolderId;
                folderName = string.IsNullOrWhiteSpace(existing.DisplayName) ? displayName : existing.DisplayName;

                // The id is marked as being added, and earlier opt-out records are cleared so a
                // past opt-out does not block the reconnect; every exit after this removes the
                // mark.
                _foldersBeingAdded.Add(folderId);
                _optOutRefusalsReported.Remove(folderId);
                _deviceFolderOptOuts.Forget(folderId);

                // Switch this device back on for the existing server folder directly, since the
                // folder is not yet tracked locally.
                var scopeOutcome = await new FolderSubscriptionClient(serverUrl).SetDeviceEnabledAsync(
                    sourceSession.AccessToken, folderId, sourceDeviceId, true,
                    cancellationToken: addLifecycleCancellationToken);
                if (!StillCurrent())
                {
                    _foldersBeingAdded.Remove(folderId);
                    return;
                }
                if (scopeOutcome == SubscriptionOutcome.Ok)
                {
                    var reattachLines = $"folder={folderId} device={_deviceId} enabled=True (folder re-added)";
                    DiagLog.Ok("SCOPE", reattachLines);
                    PersistFolderRestingStateIfChanged(folderId, FolderSyncState.Idle);
                }
                else
                {
                    var reattachMsg =
                        $"Add folder '{displayName}': reconnected to existing server folder {folderId} " +
                        $"but could not switch this device back on ({scopeOutcome}).";
                    DiagLog.Warn("FOLDER-ADD", "reattach: " + reattachMsg);
                    Telemetry.CaptureNotice(
                        $"Add folder reconnected to an existing server folder but could not switch this device back on ({scopeOutcome}).",
                        "folder-add", "folder-add-reattach-subscription-failed");
                    ShowToast(Loc.T("Main_ToastTitle_Folders"),
                        Loc.TF("Main_FolderReconnectedButOff", displayName));
                }
            }
            else
            {
                // Default / first add: create a brand-new server folder. Newly created folders
                // start as selected-device/private: only this device is included until the user
                // explicitly opens the folder to other devices from the scope screen.
                var serverFolder = await CreateServerFolderAsync(
                    serverUrl, sourceSession.AccessToken, displayName, "local:" + Path.GetFullPath(localPath),
                    addLifecycleCancellationToken);
                if (!StillCurrent()) return;
                if (serverFolder is null || string.IsNullOrWhiteSpace(serverFolder.FolderId))
                {
                    ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_CouldNotCreateFolder"));
                    return;
                }

                folderId = serverFolder.FolderId;
                folderName = string.IsNullOrWhiteSpace(serverFolder.DisplayName) ? displayName : serverFolder.DisplayName;
                createdNew = true;
                _foldersBeingAdded.Add(folderId);
                _optOutRefusalsReported.Remove(folderId);
                _deviceFolderOptOuts.Forget(folderId);
                // Privacy is set before local binding and activation, so no agent can upload into
                // the folder while it is still open to other devices; failures there are logged,
                // not thrown, so the add continues.
                await MakeFolderPrivateAsync(serverUrl, sourceSession.AccessToken, folderId, sourceDeviceId,
                    addLifecycleCancellationToken);
                if (!StillCurrent())
                {
                    _foldersBeingAdded.Remove(folderId);
                    return;
                }
            }

            try
            {
                // `Refused` stops the add, and a folder created by this run is deleted again;
                // `Reset` means stale internal sync state at the path was cleared before binding.
                var (localBindResult, localBindRefusal) = FolderServiceBinding.PrepareDetailed(
                    localPath, folderId, createdNew);
                if (localBindResult == FolderServiceBindingResult.Refused)
                {
                    if (createdNew)
                    {
                        // The delete result is ignored, and no impact is passed, unlike the
                        // duplicate cleanup above.
                        await DeleteServerFolderAsync(serverUrl, sourceSession.AccessToken, folderId,
                            cancellationToken: addLifecycleCancellationToken); // best-effort undo of the create
                    }
                    if (!StillCurrent()) return;
                    ShowToast(Loc.T("Main_ToastTitle_Folders"),
                        Loc.T(FolderServiceBindingRefusalText.ToastKey(localBindRefusal)));
                    DiagLog.Warn("FOLDER-ADD",
                        FolderServiceBindingRefusalText.BindRefusalLogReason(localPath, folderId, localBindRefusal));
                    Telemetry.CaptureNotice(
                        $"Add-folder was refused before activation: the local folder could not be bound (reason={localBindRefusal}).",
                        "folder-add", "folder-add-service-binding-refused", localBindRefusal.ToString());
                    return;
                }
                if (localBindResult == FolderServiceBindingResult.Reset)
                {
                    DiagLog.Ok("FOLDER-ADD",
                        "reset stale internal sync state before binding retained path to folder " + folderId);
                }

                // The folder starts paused only for a Start Fresh add whose placement asked for a
                // paused start.
                if (!await UpsertAndActivateFolderWithCancellationAsync(localPath, folderId, folderName,
                        addLifecycleCancellationToken, startFreshAdd && _startFreshAdding.Paused))
                {
                    ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_CouldNotCreateFolder"));
                    return;
                }
                if (!StillCurrent()) return;

                _knownLiveServerFolderIds.Add(folderId);

                // The returned flag says whether a key was stored; it is passed on to the
                // end-to-end encryption enable for new folders.
                var keyStored = EnsureFolderEncryptionKey(folderId, localPath);
                if (!StillCurrent()) return;

                // Keep the account session current and the settings sidecar in sync for the backup agent.
                _auth.WriteAgentAuthSession(
                    sourceSession.AccessToken,
                    sourceSession.AccessTokenExpiresAtUtc,
                    sourceSession.RefreshToken,
                    sourceSession.RefreshTokenExpiresAtUtc,
                    localPath,
                    _deviceId,
                    _verifiedUserId,
                    true,
                    true,
                    sourceSession.ServerUrl);
                SaveSettings();
                if (!StillCurrent()) return;
                // Only a folder created by this run is marked owned and has encryption enabled; a
                // reconnected folder keeps its stored scope and only gets its agents started.
                if (createdNew)
                {
                    // The folder this run created is this account's own: its row counts as owned (Choose
                    // devices offers it to contacts) before the contacts read lists it.
                    if (_folderViewModels.FirstOrDefault(f => string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase)) is { } created)
                        created.IsOwner = true;
                    // Only a freshly created (private) folder is enabled here. Existing folders
                    // are never touched; their stored per-folder scope is the source of truth.
                    var publicationBinding = await CaptureDeviceE2ePublicationBindingAsync();
                    await TryEnableFolderE2eAsync(
                        serverUrl, sourceSession.AccessToken, folderId, true, keyStored,
                        addLifecycleCancellationToken, StillCurrent,
                        publicationBinding.EnabledStateKey(folderId));
                    if (!StillCurrent()) return;
                    // Contact polling is started without awaiting; a normal add then opens the
                    // scope setup wizard, which Start Fresh skips.
                    PollContactProjectionAsync();
                    // A normal add opens the scope setup for the new folder.
                    if (!startFreshAdd)
                    {
                        await OpenScopeOverlayAsync(folderId, openSetupWizard: true);
                    }
                }
                else
                {
                    // Reconnect to an existing folder: its stored scope is the user's choice and is
                    // left untouched. No pre-enable, no initial upload — just start the agents.
                    StartAgentsForDiscoveredFolders(sourceSession.AccessToken);
                }
            }
            finally
            {
                // Runs on every exit from the try block, including the early returns, so the
                // in-progress mark never outlives the add.
                _foldersBeingAdded.Remove(folderId);
            }
        }

        /// <summary>
        /// Sets a newly created folder to selected-device scope with only this device enabled,
        /// before any local agent or setup wizard can upload into it.
        /// </summary>
        private async Task MakeFolderPrivateAsync(
            string serverUrl,
            string accessToken,
            string folderId,
            string sourceDeviceId,
            CancellationToken cancellationToken)
        {
            try
            {
                // Steps run in order: scope "selected", read subscriptions, disable other enabled
                // devices, enable this device. A cancellation between calls returns silently with
                // the steps done so far.
                var client = new FolderSubscriptionClient(serverUrl);
                await client.SetScopeAsync(accessToken, folderId, "selected", cancellationToken: cancellationToken);
                if (cancellationToken.IsCancellationRequested) return;
                var (outcome, subscriptions) = await client.GetSubscriptionsAsync(
                    accessToken, folderId, cancellationToken: cancellationToken);
                if (cancellationToken.IsCancellationRequested) return;
                // If the subscription read fails, only the scope change is applied and this device
                // is not explicitly enabled.
                if (outcome == SubscriptionOutcome.Ok && subscriptions is not null)
                {
                    // Only devices that are currently enabled and that the policy marks are
                    // switched off. For example, with this device A enabled, B enabled and C
                    // disabled, C is skipped, B is disabled if the policy says so, and A is then
                    // enabled.
                    var shutOffDevices = subscriptions.Devices.Where(d =>
                        d.Enabled && NewFolderScopePolicy.ShouldDisableDuringPrivateSetup(
                            d.DeviceId, sourceDeviceId));
                    foreach (var device in shutOffDevices)
                    {
                        if (cancellationToken.IsCancellationRequested) return;
                        await client.SetDeviceEnabledAsync(
                            accessToken, folderId, device.DeviceId, false,
                            cancellationToken: cancellationToken);
                    }
                    await client.SetDeviceEnabledAsync(
                        accessToken, folderId, sourceDeviceId, true,
                        cancellationToken: cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from cancellation inside a client call, is logged
                // and swallowed, so the caller carries on with binding.
                AppendLog($"[folder-add] Could not pre-set new folder '{folderId}' to private scope: {ex.Message}");
            }
        }
    }
}
