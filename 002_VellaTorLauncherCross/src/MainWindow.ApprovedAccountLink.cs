/*
 * Applies an approved device join or account link to this launcher. It first confirms that the
 * approval matches the pending folder and user, that the destination path passes a safe-path
 * probe, and that the server still lists the folder for the device's bearer token. Only then does
 * it switch account-local stores inside a scope and write the agent session to the destination and
 * the other tracked folders. After that it activates the folder, imports its key, and refreshes
 * UI, settings and background services. Most awaits are followed by a check against one linked
 * cancellation token, so a cancelled polling lease or folder E2E lifecycle stops the flow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Auth;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    #region Invite and join flow (join/approval)

    /// <summary>
    /// A null approval marks a join without a server approval record: the folder-match check and
    /// the contact custody import are skipped, and custody counts as ready.
    /// </summary>
    private async Task ApplyApprovedAccountLinkAsync(
        string? folderId,
        string? inviteOrRequestId,
        JoinApprovalPollResponse? approval,
        ConsumeInviteDeviceResponse device,
        InviteService service,
        string? wrapSecret,
        string? joinFolderInput,
        PendingJoinPollingOwner.Lease? pollingLease)
    {
        // Cancels when either the polling lease or the folder E2E lifecycle token fires; with no
        // lease, only the lifecycle token can cancel it.
        using var metadataCts = CancellationTokenSource.CreateLinkedTokenSource(
            pollingLease?.Token ?? CancellationToken.None,
            CaptureFolderE2eLifecycleToken());
        var metadataCancellation = metadataCts.Token;

        bool IsStillCurrent() => !metadataCancellation.IsCancellationRequested;

        // Fallback for every refusal below: it shows the approved-but-no-session message in the
        // waiting status and the join status, and re-enables the confirm button.
        void ShowApprovedWithoutSession()
        {
            SetWaitingForApprovalStatus(Loc.T("Main_ApprovedNoSession"), true, null, null);
            JoinStatusTextBlock.Text = Loc.T("Main_ApprovedNoSession");
            JoinConfirmButton.IsEnabled = true;
        }

        bool contactCustodyReady = approval is null;
        if (!IsStillCurrent())
            return;

        string pendingFolderId = (folderId ?? string.Empty).Trim();
        string returnedFolderId = (approval?.FolderId ?? string.Empty).Trim();
        // Rejects an empty pending folder id, and any approval whose returned folder id does not
        // match it according to MatchesPendingFolder.
        if (pendingFolderId.Length == 0
            || approval is not null && !AccountLinkRehomeAuthorization.MatchesPendingFolder(pendingFolderId, returnedFolderId))
        {
            DiagLog.Fail("JOIN", "approval", $"refusing to apply unbound folder session pending={pendingFolderId} returned={returnedFolderId}", null);
            ShowApprovedWithoutSession();
            return;
        }

        string userId = (device.UserId ?? string.Empty).Trim();
        if (userId.Length == 0)
        {
            DiagLog.Fail("JOIN", "approval", $"refusing to apply account session without userId folder={pendingFolderId}", null);
            ShowApprovedWithoutSession();
            return;
        }

        string destination = (joinFolderInput ?? string.Empty).Trim();
        // The destination may be empty here. A false result ends the method quietly, without the
        // no-session fallback.
        if (!await _auth.WaitForFolderMetadataAsync(destination, IsStillCurrent, metadataCancellation))
            return;

        if (!string.IsNullOrWhiteSpace(destination))
        {
            // The probe runs IsSafeFolderSessionPath with a two-second limit. The path is refused
            // if the probe stalls or is denied, ends in a non-default state, or returns false.
            FolderPathProbeOutcome<bool> probe = await FolderPathAccessProbe.Shared.RunAsync<bool>(
                destination,
                AuthTokenService.IsSafeFolderSessionPath,
                TimeSpan.FromSeconds(2),
                true,
                "safe-path",
                true,
                true,
                metadataCancellation);
            if (!IsStillCurrent())
                return;
            if (probe.IsStalledOrDenied || probe.State != default || !probe.Value)
            {
                DiagLog.Fail("JOIN", "destination", $"refusing auth-session write through a symlink/reparse-point path={destination}", null);
                ShowApprovedWithoutSession();
                return;
            }
        }

        string serverUrl = service.ServerUrl;
        // The folder set comes from the server for this device's access token. The same set later
        // drives custody import, folder session writes and agent start.
        IReadOnlySet<string> accountLinkRehomeFolderIds = await LoadAuthoritativeBearerFolderIdsAsync(serverUrl, device.AccessToken);
        if (!IsStillCurrent())
            return;
        if (!AccountLinkRehomeAuthorization.HasFreshMembership(pendingFolderId, accountLinkRehomeFolderIds))
        {
            DiagLog.Fail("JOIN", "approval", $"refusing account-link session without fresh bearer folder proof folder={pendingFolderId}", null);
            ShowApprovedWithoutSession();
            return;
        }

        if (approval is not null)
        {
            // Custody import happens only when there is an approval. A false result does not stop
            // the join; it only keeps the pending join stored at the end.
            contactCustodyReady = await ImportJoinedContactCustodyAsync(
                serverUrl,
                device.AccessToken,
                userId,
                inviteOrRequestId,
                accountLinkRehomeFolderIds.ToArray(),
                IsStillCurrent,
                metadataCancellation);
        }
        if (!contactCustodyReady)
            DiagLog.Warn("JOIN", "account join continues without Contact Clipboard custody; clipboard stays fail-closed");

        if (!string.IsNullOrWhiteSpace(destination))
        {
            // The destination may change when it is resolved, so the metadata wait and the
            // safe-path probe are repeated on the resolved path before anything is written there.
            destination = await ResolveAccountLinkJoinDestinationOffUiAsync(destination, pendingFolderId, userId);
            if (!IsStillCurrent())
                return;
            if (!await _auth.WaitForFolderMetadataAsync(destination, IsStillCurrent, metadataCancellation))
                return;

            FolderPathProbeOutcome<bool> resolvedProbe = await FolderPathAccessProbe.Shared.RunAsync<bool>(
                destination,
                AuthTokenService.IsSafeFolderSessionPath,
                TimeSpan.FromSeconds(2),
                true,
                "safe-path",
                true,
                true,
                metadataCancellation);
            if (!IsStillCurrent())
                return;
            if (resolvedProbe.IsStalledOrDenied || resolvedProbe.State != default || !resolvedProbe.Value)
            {
                DiagLog.Fail("JOIN", "destination", $"refusing auth-session write through a substituted path={destination}", null);
                ShowApprovedWithoutSession();
                return;
            }
            // Shows the resolved path, not the one the user typed.
            JoinFolderPathTextBox.Text = destination;
        }

        if (!IsStillCurrent())
            return;

        using AccountStoreSwitchScope? accountSwitchScope = await SwitchAccountLocalStoresAsync(_verifiedUserId, userId, null);
        if (accountSwitchScope is null || !IsStillCurrent())
            return;

        _settingsView.SetToken(device.AccessToken);
        try
        {
            // Failures here are ignored on purpose. An empty destination makes this call throw,
            // and the catch absorbs it; the session write below decides whether the link goes
            // ahead.
            Directory.CreateDirectory(destination);
        }
        catch
        {
        }

        // The session file binds the tokens and their expiries to this device id, the approved
        // user id and the server URL.
        bool sessionWritten = await _auth.WriteAgentAuthSessionWhenAvailableAsync(
            destination,
            new AgentAuthSessionFile(
                device.AccessToken,
                device.AccessTokenExpiresAtUtc,
                device.RefreshToken,
                device.RefreshTokenExpiresAtUtc,
                _deviceId,
                userId,
                service.ServerUrl),
            IsStillCurrent,
            metadataCancellation);
        if (!sessionWritten)
        {
            DiagLog.Fail("JOIN", "session-write", $"refusing to complete account link because the session could not be written folder={destination}", null);
            ShowApprovedWithoutSession();
            return;
        }

        // Logs only when the approved user differs from the current verified user, which is the
        // re-homed account case.
        if (!string.Equals(_verifiedUserId, userId, StringComparison.Ordinal))
            DiagLog.Step("JOIN", $"adopting re-homed account userId '{userId}' (was '{_verifiedUserId ?? "<none>"}')");
        _verifiedUserId = userId;
        NoteSignInCommitted(userId, _deviceId);
        SolicitedAuthLinkTracker.Default.Clear();
        PreviousAccountFolderIds();
        if (!IsStillCurrent())
            return;

        // Targets folders that have a local path, are not internal paths, and have no
        // access-removal reason.
        string[] folderPaths = _folders
            .Where(folder => !string.IsNullOrWhiteSpace(folder.LocalPath)
                && !IsInternalVellatorPath(folder.LocalPath)
                && folder.AccessRemovalReason == FolderAccessRemovalReason.None)
            .Select(folder => folder.LocalPath)
            .ToArray();
        // The callback writes the session for the rehome folder ids into these folders once their
        // metadata is available. A false result means at least one write failed.
        bool folderSessionsWritten = await _auth.RunWhenFolderMetadataAvailableAsync(
            folderPaths,
            () => WriteAccountLinkSessionToFolders(device, service, accountLinkRehomeFolderIds),
            IsStillCurrent,
            metadataCancellation);
        if (!folderSessionsWritten)
        {
            DiagLog.Fail("JOIN", "session-write", "account link applied only partially because one or more folder sessions could not be written", null);
            ShowApprovedWithoutSession();
            return;
        }

        if (!IsStillCurrent())
            return;
        // If Complete returns false, the method returns without the no-session fallback.
        if (!accountSwitchScope.Complete())
            return;

        if (!string.IsNullOrWhiteSpace(destination))
        {
            // Falls back to the localized default name when no folder display name has been set.
            string displayName = string.IsNullOrWhiteSpace(_folderDisplayName)
                ? Loc.T("Main_SharedFolderDefault")
                : _folderDisplayName;
            // Falls back to a default token when there is no polling lease. An activation failure
            // ends the flow after the session has already been committed.
            bool activated = await UpsertAndActivateFolderForPendingJoinAsync(
                destination,
                pendingFolderId,
                displayName,
                pollingLease?.Token ?? default);
            if (!IsStillCurrent())
                return;
            if (!activated)
                return;
        }

        // Key import runs even when there is no approval; the ciphertext and nonce are then null.
        // The outcome is recorded for the folder, and StoreUnavailable switches the toast to the
        // key-pending message.
        FolderKeyImportOutcome keyImport = TryStoreJoinedFolderKeyCore(
            pendingFolderId,
            approval?.E2eFolderKeyCiphertext,
            approval?.E2eFolderKeyNonce,
            wrapSecret,
            destination);
        NotePendingFolderKeyImport(pendingFolderId, keyImport);

        string? inheritedEmail = approval?.AccountEmail;
        // The approving device's email is adopted only when this device has none yet.
        if (!string.IsNullOrWhiteSpace(inheritedEmail) && string.IsNullOrWhiteSpace(_accountEmail))
        {
            _accountEmail = inheritedEmail.Trim();
            AppendUserLog($"Inherited account email {_accountEmail} from the approving device.");
        }

        if (!IsStillCurrent())
            return;

        _signedOutDeliberately = false;
        SignedOutBanner.IsVisible = false;
        SaveSettings();
        DiagLog.Ok("JOIN", $"joined folder={pendingFolderId} request={inviteOrRequestId}");
        Funnel.Event("first_value_done", "kind=c");
        HideWaitingForApprovalOverlay();
        CloseJoinFolderOverlay();
        ShowToast(
            Loc.T("Main_ToastTitle_DeviceAdded"),
            keyImport == FolderKeyImportOutcome.StoreUnavailable
                ? Loc.T("Main_JoinedKeyPending")
                : Loc.T("Main_ApprovedYoureIn"));

        // Without custody, the pending join stays in memory and in PendingJoinStore.
        if (contactCustodyReady)
        {
            _volatilePendingJoin = null;
            PendingJoinStore.Clear();
        }

        AppendUserLog($"Joined account/folder {pendingFolderId} after approval ({inviteOrRequestId}).");
        SetSessionExpiredBannerVisible(false);
        MarkAccountSessionRecovered();
        _clipboardSync.NotifySessionRepaired();
        // Clipboard sync is re-enabled only if the user has it checked and no self-disable is
        // pending.
        if (ClipboardSyncCheckBox.IsChecked == true && !_clipboardSelfDisablePending)
            _clipboardSync.Enable();
        NoticeClipboardOffForNewAccount();
        RefreshAccountStatus();
        UpdateEmailReminderBanner();
        ResumeAccountBackgroundServicesAfterJoin();

        // Materializing folders is best-effort; any exception is logged and the join still counts
        // as complete.
        try
        {
            await MaterializeEnabledFoldersForPendingJoinAsync(device.AccessToken, service.ServerUrl, pollingLease);
        }
        catch (Exception ex)
        {
            DiagLog.Fail("JOIN", "materialize-after-join", "best-effort", ex);
        }

        if (!IsStillCurrent())
            return;

        // With a lease, contacts refresh under that lease; otherwise the plain refresh runs.
        if (pollingLease is not null)
            await RefreshContactsForPendingJoinAsync(pendingFolderId, pollingLease);
        else
            await RefreshContactsAsync(pendingFolderId);

        if (!IsStillCurrent())
            return;

        // Agents receive a new session object with the same values as the one written to the
        // destination, plus the rehome folder set.
        await StartAgentsAfterJoin(
            device.AccessToken,
            service.ServerUrl,
            new AgentAuthSessionFile(
                device.AccessToken,
                device.AccessTokenExpiresAtUtc,
                device.RefreshToken,
                device.RefreshTokenExpiresAtUtc,
                _deviceId,
                userId,
                service.ServerUrl),
            true,
            accountLinkRehomeFolderIds);
    }

    #endregion
}
