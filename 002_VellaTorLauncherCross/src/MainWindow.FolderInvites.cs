/*
 * Runs the folder membership flows of the main window: leaving a shared folder, accepting a
 * folder-share invitation, QA hooks for joining and recovering folders, and rename input checks.
 * Leaving shows ConfirmLeaveFolderAsync's dialog, then LeaveFolderAsync calls the relay through
 * InviteService and clears local state. Accepting goes from the contacts-view handler through
 * AcceptMembershipWithSingleFlightAsync, which dedupes by key and holds an operation lease, into
 * AcceptMembershipCoreAsync. That method picks and checks a destination, stages it, calls the
 * relay, hands off the role and activates the folder. IsMembershipAcceptanceCurrent is checked
 * again after most awaited steps, so a sign-out, account switch or cancellation ends the flow
 * early.
 */
using System;
using System.Collections.Concurrent;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using QRCoder;
using VellaTor.Core.Sync;
using VellaTor.Core.Folders;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Sync.Snapshot;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// Builds the dialog from the best name it can find: the contact-store entry first, then the
    /// view-model row, then the raw id. The local path may also come from a stopped binding. Only
    /// the user's confirmation is returned.
    /// </summary>
    private async Task<bool> ConfirmLeaveFolderAsync(string folderId)
    {
        var folder = _contactStore.Current.Folders.FirstOrDefault(folder =>
            string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        var folderVm = _folderViewModels.FirstOrDefault(folder =>
            string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        var folderName = folder?.DisplayName ?? folderVm?.DisplayName ?? folderId;
        var ownerName = folder?.OwnerDisplayName ?? folderVm?.OwnerDisplayName ?? string.Empty;
        var localPathText = FirstNonEmptyPath(folder?.LocalPath, folderVm?.LocalPath, StoppedBindingForCurrentAccount(folderId)?.Folder.LocalPath);
        var dialog = new LeaveFolderConfirmationDialog(folderName, ownerName, localPathText);
        await dialog.ShowDialog(this).ConfigureAwait(true);
        return dialog.Confirmed;
    }

    /// <summary>
    /// Returns the first candidate that is not null or whitespace, or an empty string when none
    /// qualifies; for example (null, " ", "/data/x") yields "/data/x".
    /// </summary>
    private static string FirstNonEmptyPath(params string?[] candidates) =>
        candidates.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path)) ?? string.Empty;

    private async Task LeaveFolderAsync(
        string folderId,
        TransferOperationContext context,
        bool removeFromThisDevice = false)
    {
        // The operation context is checked at entry and again after each await below, which ties
        // every later step to the context this leave started with.
        EnsureFolderOperationContext(context);
        // The lifecycle token is captured before any await so the relay call is tied to the
        // lifecycle in effect when the leave began.
        var lifecycleCancellationToken = CaptureFolderE2eLifecycleToken();
        var myUserId = context.OwnerAccountId;
        // With no owner account there is nothing to leave, and the method returns silently without
        // a toast.
        if (string.IsNullOrWhiteSpace(myUserId)) {
            return;
        }

        var raw = context.RelayBaseUrl;
        // The relay base URL must parse as an absolute URI; otherwise the user gets an
        // invalid-server toast and nothing is sent.
        if (string.IsNullOrWhiteSpace(raw) || !Uri.TryCreate(raw, UriKind.Absolute, out _)) {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_ServerUrlInvalid"));
            return;
        }

        var apiServerUrl = RelayEndpointResolver.ResolveApiBaseUrl(raw);
        // Tries the folder access token for this relay first and falls back to a fresh account
        // token. The accept path asks for the two tokens in the opposite order.
        var accessToken = await _auth.GetCurrentFolderAccessTokenForRelayAsync(apiServerUrl).ConfigureAwait(true);
        if (string.IsNullOrWhiteSpace(accessToken)) {
            accessToken = await _auth.ResolveFreshAccountAccessTokenAsync(apiServerUrl, BuildSessionCandidateFolders()).ConfigureAwait(true);
        }
        EnsureFolderOperationContext(context);
        if (string.IsNullOrWhiteSpace(accessToken)) {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_SessionNotFound"));
            return;
        }

        // A new InviteService is created for each call against the resolved API URL, with
        // AppendLog passed as its log callback.
        var invites = new InviteService(apiServerUrl, string.Empty, AppendLog);
        var result = await invites.LeaveFolderAsync(folderId, myUserId, accessToken, lifecycleCancellationToken);
        EnsureFolderOperationContext(context);
        if (result.IsSuccess) {
            // Names are looked up again after the relay call because the stores may have changed
            // while it was awaited. Here a stopped binding can also supply the display name, and
            // the owner falls back to a localized "unknown" text instead of an empty string.
            var folder = _contactStore.Current.Folders.FirstOrDefault(folder =>
                string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
            var folderVm = _folderViewModels.FirstOrDefault(folder =>
                string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
            var stoppedBinding = StoppedBindingForCurrentAccount(folderId);
            var folderName = folder?.DisplayName ?? folderVm?.DisplayName ?? stoppedBinding?.Folder.DisplayName ?? folderId;
            var ownerName = folder?.OwnerDisplayName ?? folderVm?.OwnerDisplayName ?? Loc.T("Main_LeaveFolderOwnerUnknown");
            var localPathText = FirstNonEmptyPath(
                folder?.LocalPath,
                folderVm?.LocalPath,
                stoppedBinding?.Folder.LocalPath);
            // The path is used only in the log message, so a missing path is swapped for a
            // localized placeholder instead of being left blank.
            if (string.IsNullOrWhiteSpace(localPathText)) {
                localPathText = Loc.T("Main_LeaveFolderLocalPathUnavailable");
            }
            // Removes every stopped binding for this folder and saves settings only when at least
            // one was actually removed.
            if (_stoppedFolderBindings.RemoveAll(binding =>
                string.Equals(binding.Folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase)) > 0) {
                SaveSettings();
            }
            _contactStore.RemoveConfirmedDeletedFolder(folderId);
            RefreshProjectionOnlyFolderRows();
            // Full removal happens only when the folder is still in _folders. The cleanup chain of
            // auth sessions, resting state, opt-out record and pending removals runs only when
            // RemoveFolderAndQueuePersistence returns true. If the folder is not in _folders, this
            // branch does not park it.
            if (removeFromThisDevice) {
                var confirmedFolder = _folders.FirstOrDefault(folder =>
                    string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
                if (confirmedFolder is not null) {
                    ParkFolderLeftByCurrentUser(folderId);
                    if (RemoveFolderAndQueuePersistence(folderId)) {
                        if (!string.IsNullOrWhiteSpace(confirmedFolder.LocalPath)) {
                            // Auth sessions are keyed by local path, so they are deleted only when
                            // the removed folder had a non-blank path.
                            _auth.DeleteFolderAuthSessions(confirmedFolder.LocalPath);
                        }
                        PersistFolderRestingStateIfChanged(folderId, FolderSyncState.Idle);
                        _optOutRefusalsReported.Remove(folderId);
                        // The folder is recorded as opted out on this device, and any earlier
                        // opt-out refusal report for it is cleared, so later refusals can be
                        // reported again.
                        _deviceFolderOptOuts.Record(folderId);
                        await PersistPendingFolderRemovalsAsync().ConfigureAwait(true);
                        EnsureFolderOperationContext(context);
                    }
                }
            }
            else {
                ParkFolderLeftByCurrentUser(folderId);
            }
            AppendUserLog($"Left folder '{folderName}' owned by '{ownerName}'. Local files remain at '{localPathText}'; " +
                "rejoining requires a fresh invite.");
            DiagLog.Ok("FOLDER", "left shared folder id=" + folderId + "; local copy retained");
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "User left a shared folder (folder=" + folderId + "); the local copy was retained and " +
                "rejoining requires a fresh invite.",
                "folder-membership",
                "folder-left-local-copy-retained");
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_LeftFolder"));
            // The view moves to the folder-updates route only when the folder stays on this
            // device; after a full removal the current view is left alone.
            if (!removeFromThisDevice) {
                Shell.NavigateTo(FolderUpdatesRoute);
            }
            // The contact projection refresh is started without being awaited, so its failures are
            // only logged.
            RefreshContactProjectionAsync(logFailures: true);
        }
        else {
            // The failure text prefers the server's error message and falls back to the failure
            // reason's enum name.
            var raw2 = result.ErrorMessage ?? result.FailureReason.ToString();
            AppendUserLog("Could not leave folder '" + folderId + "': " + raw2);
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Main_LeaveFolderFailed", raw2));
        }

        // Contacts for the folder are refreshed after both success and failure, so the row shows
        // the relay's current state.
        await RefreshContactsAsync(folderId).ConfigureAwait(true);
        EnsureFolderOperationContext(context);
    }

    /// <summary>
    /// An async void event handler that takes the folder from the contacts view and the verified
    /// user id. It does nothing if either is blank and always asks for success feedback.
    /// </summary>
    private async void AcceptMembershipRequestedFromContactsView(object? sender, EventArgs e)
    {
        var folderId = _contactsFolderId;
        var myUserId = _verifiedUserId;
        if (string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(myUserId)) {
            return;
        }

        await AcceptMembershipWithSingleFlightAsync(
            folderId,
            myUserId,
            showSuccessFeedback: true);
    }

    /// <summary>
    /// Allows only one acceptance at a time per account generation, folder and user. Returns false
    /// at once when the same key is already running or the folder operation lease cannot be taken.
    /// </summary>
    private async Task<bool> AcceptMembershipWithSingleFlightAsync(
        string folderId,
        string myUserId,
        bool showSuccessFeedback = true,
        bool useDefaultDestination = false,
        Action<InviteFailureReason>? onFailure = null,
        Action? onMembershipAccepted = null,
        Func<InviteFailureReason, bool>? failureShownInline = null)
    {
        // The transfer context, account generation and cancellation token are captured up front,
        // so every later currency check compares against the state at the moment of the request.
        var operationContext = CaptureTransferContext();
        var account = _accountGeneration.Capture(myUserId);
        var cancellationToken = _membershipAcceptCancellation.Token;
        if (!IsMembershipAcceptanceCurrent(account, myUserId, cancellationToken)) {
            return false;
        }

        // The key joins the account generation value, folder id and user id with newlines. The
        // same folder accepted under a different account generation therefore gets its own key.
        var key = $"{account.Value}\n{folderId}\n{myUserId}";
        lock (_acceptMembershipInFlight) {
            if (!_acceptMembershipInFlight.Add(key)) {
                AppendUserLog("Accepting folder '" + folderId + "' is already in progress.");
                return false;
            }
        }

        using var operationLease = BeginFolderOperation(
            operationContext,
            [folderId],
            "FolderOperation_Accepting");
        // A null lease means the folder is busy with another operation. The in-flight key must be
        // released here because the try/finally below has not started yet.
        if (operationLease is null) {
            lock (_acceptMembershipInFlight) {
                _acceptMembershipInFlight.Remove(key);
            }
            return false;
        }

        try {
            return await AcceptMembershipCoreAsync(
                folderId,
                myUserId,
                showSuccessFeedback,
                useDefaultDestination,
                onFailure,
                account,
                cancellationToken,
                onMembershipAccepted,
                failureShownInline).ConfigureAwait(true);
        }
        finally {
            // The key is released and the lease disposed before the states are refreshed. The
            // refresh is skipped when the transfer context changed while the acceptance ran.
            lock (_acceptMembershipInFlight) {
                _acceptMembershipInFlight.Remove(key);
            }
            operationLease.Dispose();
            if (IsCurrentTransferContext(operationContext)) {
                ApplyFolderOperationStates();
            }
        }
    }

    private async Task<bool> AcceptMembershipCoreAsync(
        string folderId,
        string myUserId,
        bool showSuccessFeedback = true,
        bool useDefaultDestination = false,
        Action<InviteFailureReason>? onFailure = null,
        AccountGenerationSnapshot account = default,
        CancellationToken cancellationToken = default,
        Action? onMembershipAccepted = null,
        Func<InviteFailureReason, bool>? failureShownInline = null)
    {
        if (!IsMembershipAcceptanceCurrent(account, myUserId, cancellationToken)) {
            return false;
        }

        // Staging holds the chosen local destination for a pending invitation. A destination is
        // only chosen when the policy says the staging needs one; otherwise the stored staging is
        // used as it is.
        var staging = PendingFolderStagingStore.Get(folderId);
        if (PendingMembershipActivationPolicy.NeedsDestination(staging)) {
            var folder = _contactStore.Current.Folders.FirstOrDefault(f =>
                string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
            var displayName = AcceptShareDestination.ResolveDisplayName(staging?.DisplayName, folder?.DisplayName);
            var defaultPath = AcceptShareDestination.Default(displayName, folder?.OwnerDisplayName);
            // useDefaultDestination skips the picker dialog and takes the computed default path,
            // built from the display name and the owner's name.
            var selectedPath = useDefaultDestination
                ? defaultPath
                : await ChooseAcceptDestinationAsync(displayName, defaultPath).ConfigureAwait(true);
            if (!IsMembershipAcceptanceCurrent(account, myUserId, cancellationToken)) {
                return false;
            }
            // A blank path means the picker was cancelled. The invitation stays pending, and the
            // relay is never called.
            if (string.IsNullOrWhiteSpace(selectedPath)) {
                AppendUserLog("Invitation to folder '" + folderId + "' remains pending because no local destination was chosen.");
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "Folder-share acceptance stopped before the network call because the destination dialog was cancelled.",
                    "launcher-membership",
                    "membership-accept-destination-cancelled");
                await RefreshContactsAsync(folderId).ConfigureAwait(true);
                return false;
            }

            // Collisions are handled in two passes. The interactive pass runs first, then
            // ResolveAcceptDestinationCollisionAsync returns the final path and whether an
            // existing directory may be reused. A blank path after the first pass yields no
            // resolution, and selectedPath becomes empty.
            selectedPath = await ResolveIncomingFolderPathCollisionInteractiveAsync(
                    selectedPath,
                    folderId,
                    displayName)
                .ConfigureAwait(true);
            if (!IsMembershipAcceptanceCurrent(account, myUserId, cancellationToken)) {
                return false;
            }

            var collisionResolution = string.IsNullOrWhiteSpace(selectedPath)
                ? null
                : await ResolveAcceptDestinationCollisionAsync(
                    selectedPath,
                    folderId,
                    displayName,
                    useDefaultDestination).ConfigureAwait(true);
            if (!IsMembershipAcceptanceCurrent(account, myUserId, cancellationToken)) {
                return false;
            }
            selectedPath = collisionResolution?.Path ?? string.Empty;

            // safePath starts false, so any probe outcome other than Accessible, or a blank path,
            // falls into the pending branch below.
            SyncRootConflict? overlap = null;
            var safePath = false;
            if (!string.IsNullOrWhiteSpace(selectedPath)) {
                var activeRoots = ActiveRootPaths(folderId);
                // The probe checks for overlap with other active sync roots and for session-path
                // safety under a two-second limit, with macOS-protected-location checks and
                // auto-recovery turned on.
                var probe = await VellaTor.Launcher.Cross.Services.FolderPathAccessProbe.Shared.RunAsync(
                        selectedPath,
                        path => (
                            VellaTor.Core.Sync.SyncRootOverlapPolicy.FindConflict(path, activeRoots),
                            VellaTor.Launcher.Cross.Services.AuthTokenService.IsSafeFolderSessionPath(path)),
                        TimeSpan.FromSeconds(2),
                        logPrefix: "accept-membership-safety",
                        checkMacProtected: true,
                        autoRecover: true,
                        cancellationToken: cancellationToken)
                    .ConfigureAwait(true);
                if (!IsMembershipAcceptanceCurrent(account, myUserId, cancellationToken)) {
                    return false;
                }
                if (probe.IsStalledOrDenied) {
                    // A stalled or denied probe blocks activation, with a macOS-specific access
                    // message on macOS and a generic unreadable-folder message elsewhere.
                    var message = OperatingSystem.IsMacOS()
                        ? Loc.T("Settings_Browse_AccessDeniedMac")
                        : Loc.T("Dash_Attention_LocalFolderUnreadable");
                    AppendUserLog("Activation of folder '" + folderId + "' blocked: " + message);
                    ShowToast(Loc.T("Main_ToastTitle_Folders"), message);
                    return false;
                }

                if (probe.State == VellaTor.Launcher.Cross.Services.FolderPathProbeState.Accessible) {
                    (overlap, safePath) = probe.Value;
                }
            }

            if (string.IsNullOrWhiteSpace(selectedPath) || !safePath || overlap is not null) {
                // Without an overlap the reason is the generic still-pending text; with one, the
                // overlap policy describes the conflicting root.
                var reason = overlap is null
                    ? Loc.T("Main_InvitationStillPending")
                    : VellaTor.Core.Sync.SyncRootOverlapPolicy.Describe(overlap);
                AppendUserLog("Activation of folder '" + folderId + "' is still pending: " + reason);
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "Folder-share acceptance stopped before the network call because the local destination was invalid.",
                    "launcher-membership",
                    "membership-accept-invalid-destination");
                ShowToast(Loc.T("Main_ToastTitle_Folders"), reason);
                await RefreshContactsAsync(folderId).ConfigureAwait(true);
                return false;
            }

            AppendUserLog($"Invitation to '{displayName}' will be set up at '{selectedPath}'.");
            // The staging record is saved before the network call, so the chosen destination and
            // the existing-directory permission survive if the relay call fails or the account
            // changes.
            staging = new PendingFolderStagingRecord(
                folderId,
                selectedPath,
                displayName,
                collisionResolution?.AllowExistingDirectory == true);
            PendingFolderStagingStore.Save(staging);
        }

        // Unlike leaving, which uses the context's relay URL, this reads the server text box,
        // trimming whitespace and every trailing slash.
        var raw = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(raw) || !Uri.TryCreate(raw, UriKind.Absolute, out _)) {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_ServerUrlInvalid"));
            return false;
        }

        var apiServerUrl = RelayEndpointResolver.ResolveApiBaseUrl(raw);
        // The fresh account token is tried first here, and the folder relay token only as a
        // fallback.
        var accessToken = await _auth.ResolveFreshAccountAccessTokenAsync(apiServerUrl, BuildSessionCandidateFolders()).ConfigureAwait(true);
        if (!IsMembershipAcceptanceCurrent(account, myUserId, cancellationToken)) {
            return false;
        }
        if (string.IsNullOrWhiteSpace(accessToken)) {
            accessToken = await _auth.GetCurrentFolderAccessTokenForRelayAsync(apiServerUrl).ConfigureAwait(true);
        }
        if (string.IsNullOrWhiteSpace(accessToken)) {
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "Folder-share acceptance stopped before the network call because no account session was available.",
                "launcher-membership",
                "membership-accept-no-session");
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_SessionNotFound"));
            return false;
        }

        var invites = new InviteService(apiServerUrl, string.Empty, AppendLog);
        // The relay call is not cancellable. Currency is judged afterwards, and a success under a
        // changed account only logs telemetry while the staging is left for that account.
        var result = await invites.AcceptMembershipAsync(folderId, myUserId, accessToken, CancellationToken.None);
        if (!IsMembershipAcceptanceCurrent(account, myUserId, cancellationToken)) {
            if (result.IsSuccess) {
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "Folder-share acceptance reached the relay after the initiating account changed; local activation was left staged for that account.",
                    "launcher-membership",
                    "membership-accept-stale-account-completion");
            }
            return false;
        }
        if (result.IsSuccess) {
            // The accepted callback fires as soon as the relay reports success, even if role
            // handoff or activation fails afterwards.
            onMembershipAccepted?.Invoke();
            var accepted = result.Value;
            var roleHandoffPath = FolderRunnerService.GetFolderRoleHandoffPath(folderId);
            // The local role handoff needs the returned membership. If the value is missing or
            // publishing fails, the server-side acceptance stands, but the method returns false
            // with a joined-but-pending toast.
            if (accepted is null ||
                !FolderRunnerService.TryPublishAuthoritativeRole(
                    roleHandoffPath,
                    folderId,
                    myUserId,
                    accepted.Role)) {
                AppendUserLog("Accepted membership of folder '" + folderId + "', but its role is not ready locally yet. Sync remains paused until activation is retried.");
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "Folder-share acceptance reached the server but local role handoff was not ready.",
                    "launcher-membership",
                    "membership-accept-role-handoff-not-ready");
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_JoinedPendingAccept"));
                await RefreshContactsAsync(folderId).ConfigureAwait(true);
                return false;
            }
            AppendUserLog("Accepted membership of folder '" + folderId + "'.");
            if (showSuccessFeedback) {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_MembershipAccepted"));
            }

            // A reused existing directory is taken as it is. Otherwise collision resolution runs
            // again, since a directory may have appeared at the staged path since staging.
            var destination = staging.AllowExistingDirectory
                ? staging.LocalPath
                : ResolveIncomingFolderPathCollision(staging.LocalPath, folderId);
            var activated = await UpsertAndActivateFolderCoreAsync(
                    destination,
                    folderId,
                    staging.DisplayName,
                    persist: true,
                    cancellationToken: cancellationToken,
                    logPrefix: null,
                    showSuccessFeedback: false)
                .ConfigureAwait(true);
            // When activation fails or the acceptance goes stale, the staging record is kept, so
            // activation can be retried later.
            if (!activated || !IsMembershipAcceptanceCurrent(account, myUserId, cancellationToken)) {
                return false;
            }
            // Only after a successful activation is the folder marked live, its staging removed
            // and settings saved before the agents start. The device refresh is not awaited.
            _knownLiveServerFolderIds.Add(folderId);
            PendingFolderStagingStore.Remove(folderId);
            SaveSettings();
            await StartAgentsAfterJoin(accessToken, snapshot: null, _auth.ReadAccountSession()).ConfigureAwait(true);
            RefreshDevicesAsync();
        }
        else {
            // FolderNotFound means the folder was deleted, so its staging is discarded. Any other
            // failure keeps the staging for a retry.
            if (result.FailureReason == InviteFailureReason.FolderNotFound) {
                PendingFolderStagingStore.Remove(folderId);
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "Folder-share acceptance discarded stale staging for deleted folder '" + folderId + "'.",
                    "launcher-membership",
                    "membership-accept-folder-not-found");
            }
            onFailure?.Invoke(result.FailureReason);
            // A known failure reason maps to a localized message key. Otherwise the server message
            // is used, then the reason's enum name.
            var raw2 = PendingMembershipActivationPolicy.AcceptFailureMessageKey(result.FailureReason) is { } messageKey
                ? Loc.T(messageKey)
                : result.ErrorMessage ?? result.FailureReason.ToString();
            AppendUserLog("Could not accept membership of folder '" + folderId + "': " + raw2);
            // The toast is skipped only when failureShownInline returns true; a null callback or a
            // false result still shows it.
            if (failureShownInline?.Invoke(result.FailureReason) != true) {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Main_AcceptMembershipFailed", raw2));
            }
        }

        await RefreshContactsAsync(folderId).ConfigureAwait(true);
        // True only when the relay accepted and the acceptance is still current. Success-path
        // failures have already returned false above.
        return result.IsSuccess && IsMembershipAcceptanceCurrent(account, myUserId, cancellationToken);
    }

    private bool IsMembershipAcceptanceCurrent(
        AccountGenerationSnapshot account,
        string expectedUserId,
        CancellationToken cancellationToken)
    {
        // All three must hold: the token is not cancelled, the captured account generation is
        // still current for the verified user, and the snapshot's principal matches the expected
        // id after trimming, compared case-sensitively.
        return !cancellationToken.IsCancellationRequested &&
               _accountGeneration.IsCurrent(account, _verifiedUserId) &&
               string.Equals(account.PrincipalId, expectedUserId.Trim(), StringComparison.Ordinal);
    }

    /// <summary>
    /// A QA entry point that validates in a fixed order: invite link, then an absolute local path,
    /// then no join already in flight. Each refusal returns a short text. On success it opens the
    /// join overlay, fills in the path, marks the run non-interactive and starts the confirm run.
    /// </summary>
    internal (bool Success, string? Failure) QaStartFolderJoin(string joinUrl, string localPath)
    {
        var url = (joinUrl ?? string.Empty).Trim();
        var path = (localPath ?? string.Empty).Trim();
        if (!InviteService.TryParseInviteLink(url, out var parsed) || parsed is null) {
            return (false, "folder invite link is invalid");
        }

        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) {
            return (false, "local path must be absolute");
        }
        if (_joinInFlight) {
            return (false, "a join is already in flight");
        }

        OpenJoinFolderOverlay(url, discardExisting: false);
        JoinFolderPathTextBox.Text = path;
        _joinQaNonInteractive = true;
        StartQaJoinConfirmRun();
        return (true, null);
    }

    internal void QaOpenRecoverDeleted(string? folderId)
    {
        // Runs only when a QA control port is configured. A blank id falls back to the first known
        // folder, which is null when there are none. The dialog task is not awaited.
        if (!LauncherRuntimeOptions.QaControlPort.HasValue) {
            return;
        }

        var targetFolderId = string.IsNullOrWhiteSpace(folderId)
            ? _folders.FirstOrDefault()?.FolderId
            : folderId.Trim();
        _ = OpenRecoverDeletedDialogAsync(targetFolderId);
    }

    /// <summary>
    /// Renaming needs no deliberate sign-out, no closing window and a view-model row whose trimmed
    /// id matches ordinally, case-sensitively unlike the leave and accept lookups, and allows
    /// renaming.
    /// </summary>
    private bool CanRenameFolder(string? folderId) =>
        !_signedOutDeliberately &&
        !_isClosing &&
        !string.IsNullOrWhiteSpace(folderId) &&
        _folderViewModels.Any(row =>
            string.Equals(row.FolderId, folderId.Trim(), StringComparison.Ordinal) && row.CanRename);

    private void OpenRenameFolderOverlay(string folderId)
    {
        // Opening is refused while the folder has a busy operation, while a rename is in flight,
        // or when renaming is not allowed.
        if (RefuseWhileFolderOperationBusy(folderId) || _renameInFlight || !CanRenameFolder(folderId)) {
            return;
        }
        if (string.IsNullOrWhiteSpace(folderId)) {
            return;
        }

        // The trimmed id is stored as the pending rename target, and the rename operation is
        // opened for it.
        _pendingRenameFolderId = folderId.Trim();
        _folderRenameOperations.Open(_pendingRenameFolderId);
        var folder = _folders.FirstOrDefault(f =>
            string.Equals(f.FolderId, _pendingRenameFolderId, StringComparison.Ordinal));
        RenameFolderTextBox.Text = folder?.DisplayName ?? string.Empty;
        // The validation text is hidden first, then validation runs so the buttons and any message
        // reflect the prefilled name.
        RenameFolderValidationText.IsVisible = false;
        ValidateRenameFolderInput();
        RenameFolderOverlay.IsVisible = true;
    }

    private void CloseRenameFolderOverlayClicked(object? sender, RoutedEventArgs e)
    {
        // Closing clears the pending target and hides the validation text, so the next open starts
        // fresh.
        _folderRenameOperations.Close();
        RenameFolderOverlay.IsVisible = false;
        _pendingRenameFolderId = null;
        RenameFolderValidationText.IsVisible = false;
    }

    private void RenameFolderTextChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
    {
        ValidateRenameFolderInput();
    }

    /// <summary>
    /// Checks run in order and the first failure wins: rename not allowed, empty name, more than
    /// 100 characters, invalid characters. A 101-character name gets the too-long message with 100.
    /// Save is enabled only for a valid name while no rename is busy, and the text box is disabled
    /// while busy. The return value ignores the busy state.
    /// </summary>
    private bool ValidateRenameFolderInput()
    {
        var canRename = CanRenameFolder(_pendingRenameFolderId);
        var name = (RenameFolderTextBox.Text ?? string.Empty).Trim();
        string? validation = null;
        if (!canRename) {
            validation = Loc.T("Main_RenameFolderFootnote");
        }
        else if (name.Length == 0) {
            validation = Loc.T("Main_EnterFolderName");
        }
        else if (name.Length > 100) {
            validation = Loc.TF(
                "Main_FolderNameTooLong",
                100);
        }
        else if (!FolderDisplayNameLimits.IsValid(name)) {
            validation = Loc.T("Main_FolderNameInvalidCharacters");
        }
        RenameFolderValidationText.Text = validation ?? string.Empty;
        RenameFolderValidationText.IsVisible = !string.IsNullOrWhiteSpace(validation);
        RenameFolderSaveButton.IsEnabled =
            canRename &&
            string.IsNullOrWhiteSpace(validation) &&
            !_folderRenameOperations.IsBusy;
        RenameFolderTextBox.IsEnabled = canRename && !_folderRenameOperations.IsBusy;
        RenameFolderSaveButton.Content = Loc.T(_folderRenameOperations.IsBusy
            ? "Main_ScopeSaving"
            : "Main_Save");
        return canRename && string.IsNullOrWhiteSpace(validation);
    }

    /// <summary>
    /// Checks only the length, against the same 100-character limit as renaming. Returns the
    /// localized too-long message, or null when the name fits.
    /// </summary>
    internal static string? ValidateAddFolderDisplayName(string displayName)
    {
        return displayName.Length > 100
            ? Loc.TF(
                "Main_FolderNameTooLong",
                100)
            : null;
    }
}
