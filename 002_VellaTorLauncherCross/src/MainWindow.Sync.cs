/*
 * Handles the Join button for a pasted link. Device sign-in links or codes are sent to the sign-in
 * dialog. A folder invite is taken through preview, resolve, an optional preview confirmation,
 * destination checks, consume, and local registration and activation. Any stage that fails writes
 * a localized status and returns. Only some of those paths re-enable the confirm button. Fields on
 * MainWindow carry state between calls: _joinTimedOutInviteId lets a retry replay a consume that
 * timed out, _joinPreviewConfirmedInviteId lets a confirmed preview proceed, and
 * _joinRehomeAttempted limits the re-home offer. A consume that needs owner approval is handed to
 * a saved pending-join record and background polling instead of finishing here.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VellaTor.Core.Auth;
using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// Can be called several times for the same link, because it returns at the preview and at
    /// retryable failures. The next call resumes from the fields it set rather than from any local
    /// state.
    /// </summary>
    private async Task ConfirmJoinAsync()
    {
        // Clears the verdict flag and tone left by an earlier attempt, so stale error styling does
        // not carry over to the status text written below.
        _joinStatusIsDestinationVerdict = false;
        ApplyJoinStatusTone(false);
        // A null Text is treated as empty. Trimming removes whitespace or a trailing newline
        // picked up when pasting, which would otherwise break link parsing.
        string input = (JoinLinkTextBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(input))
        {
            JoinStatusTextBlock.Text = Loc.T("Main_PasteInviteLink");
            return;
        }

        // A join must not run while a sign-out is still settling. _joinAwaitingSignOut makes a
        // second click during the wait only refresh the status and return, so a single wait is
        // outstanding. The finally block restores the button even if the wait throws.
        if (!_signOutCompletion.IsCompleted)
        {
            JoinStatusTextBlock.Text = Loc.T("Main_FinishingSignOut");
            if (_joinAwaitingSignOut)
                return;
            _joinAwaitingSignOut = true;
            JoinConfirmButton.IsEnabled = false;
            try
            {
                // Once the sign-out settles, this same call carries on with the pasted input, so
                // no second click is needed.
                await AwaitSignOutSettledAsync("join");
            }
            finally
            {
                _joinAwaitingSignOut = false;
                JoinConfirmButton.IsEnabled = true;
            }
        }

        // The input is not a folder invite, so it is tested as a device sign-in link and then as a
        // bare code before being rejected.
        if (!InviteService.TryParseInviteLink(input, out var parsed) || parsed == null)
        {
            if (TryParseAuthLink(input, out string authId, out string pollToken))
            {
                Diagnostics.DiagLog.Step("JOIN", "device link pasted into Join box — routing to device sign-in authId=" + authId);
                CloseJoinFolderOverlay();
                OpenSignInDialog(true);
                // The link is completed by the sign-in dialog; this method returns without
                // awaiting that call.
                SignInDialogView.CompleteWithLinkAsync(authId, pollToken, "paste_join");
                return;
            }
            // A bare code is only prefilled, unlike the link branch above, which completes sign-in
            // directly.
            if (AuthLinkParser.Classify(input, out _, out _, out _) == PastedAuthInputKind.Code)
            {
                Diagnostics.DiagLog.Step("JOIN", "device code pasted into Join box — routing to device sign-in");
                CloseJoinFolderOverlay();
                OpenSignInDialog(false);
                SignInDialogView.PrefillLinkOrCode(input);
                return;
            }
            // Passing true marks the error as retryable, so the user can correct the paste and try
            // again.
            SetJoinStatusError(Loc.T("Main_JoinUnrecognizedInput"), true);
            return;
        }

        // When the policy says the deliberately signed-out account must be restored first, the
        // invite is parked in the _pendingInvite fields together with the owner anchor. Onboarding
        // sign-in is then shown instead of joining with the wrong account.
        if (ShouldRecoverAccountBeforeFolderJoin(_signedOutDeliberately, _auth.HasLiveAccountSession(), _joinIsAccountLinkAttempt))
        {
            _pendingInviteUrl = input;
            _pendingInviteAutoSubmit = true;
            _pendingInviteOwnerUserId = _auth.ReadAccountOwnerAnchor();
            CloseJoinFolderOverlay();
            SyncSignInViewProps(OnboardingSignInView);
            OnboardingSignInView.Reset(false, false);
            OnboardingSignInView.SetStatus(Loc.T("Main_JoinDeviceOwnedElsewhere"), true);
            // Hiding the skip button keeps the user on the email sign-in step, so the parked
            // invite cannot be bypassed from here.
            OnboardingSkipEmailButton.IsVisible = false;
            OnboardingEmailStep.IsVisible = true;
            OnboardingOverlay.IsVisible = true;
            Diagnostics.DiagLog.Step("JOIN", "folder invite parked until the deliberately signed-out account is restored");
            return;
        }

        // Trailing slashes are stripped, and the value must parse as an absolute URI. A bare host
        // name such as "relay" fails, because it has no scheme.
        string serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            JoinStatusTextBlock.Text = Loc.T("Main_ServerUrlInvalidConfigure");
            return;
        }

        // The button stays disabled from here on. Each early return below decides for itself
        // whether to re-enable it.
        JoinConfirmButton.IsEnabled = false;
        // The relay token is looked up for the resolved API base URL, not for the raw server URL
        // typed by the user.
        string apiToken = _auth.GetApiTokenForRelay(RelayEndpointResolver.ResolveApiBaseUrl(serverUrl));
        var service = new InviteService(serverUrl, apiToken, new Action<string>(AppendLog), null);
        Diagnostics.DiagLog.Step("JOIN", "resolve+consume invite=" + parsed.InviteId + " server=" + serverUrl);
        JoinStatusTextBlock.Text = _joinIsAccountLinkAttempt ? Loc.T("Main_ResolvingInvite") : Loc.T("Main_LoadingInvitePreview");

        // The preview is best effort: a failure does not stop the join. preview stays null, and
        // later labels must cope with that.
        InviteResult<InvitePreviewResponse> previewResult = await service.GetInvitePreviewAsync(parsed.InviteId, default);
        InvitePreviewResponse preview = previewResult.IsSuccess ? previewResult.Value : null;
        if (previewResult.IsSuccess && previewResult.Value != null)
        {
            ApplyJoinLinkScope(previewResult.Value.Scope);
            _folderDisplayName = previewResult.Value.FolderDisplayName;
            // The default path is filled in only when the box is empty, so a path the user chose
            // is never overwritten. The second fallback, with no device name, covers a failed
            // preview.
            if (string.IsNullOrWhiteSpace(JoinFolderPathTextBox.Text))
                JoinFolderPathTextBox.Text = LauncherHelpers.GetDefaultIncomingFolder(_folderDisplayName, previewResult.Value.CreatedByDeviceName);
        }
        if (string.IsNullOrWhiteSpace(JoinFolderPathTextBox.Text))
            JoinFolderPathTextBox.Text = LauncherHelpers.GetDefaultIncomingFolder(_folderDisplayName, null);

        // Checked before resolve and consume because the invite is single-use. Consuming it with
        // no destination would spend the link with nowhere local to sync.
        if (string.IsNullOrWhiteSpace((JoinFolderPathTextBox.Text ?? string.Empty).Trim()))
        {
            Diagnostics.DiagLog.Fail("JOIN", "destination", "empty destination — refusing to consume a single-use invite", null);
            ShowJoinDestinationError(Loc.T("Main_JoinChooseDestinationFirst"));
            JoinConfirmButton.IsEnabled = true;
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("Join blocked before consuming the invite: the destination folder was empty, so the single-use link would have been burned with no local folder to sync into.", "launcher-join", new[] { "launcher-join-empty-destination" });
            return;
        }

        // Account-link attempts already show the resolving message, which was set above.
        if (!_joinIsAccountLinkAttempt)
            JoinStatusTextBlock.Text = Loc.T("Main_ResolvingInvite");
        // Resolve checks the invite id and secret for this device without consuming the invite.
        InviteResult<ResolveInviteResponse> resolved = await service.ResolveInviteAsync(parsed.InviteId, parsed.InviteSecret, default, _deviceId);
        // Request-level failures are mapped to a message and a retryable flag. Expired, consumed,
        // revoked and not-found are final. A bad secret, busy server, unreachable server or rate
        // limit can be retried. Anything else shows the raw detail and is retryable.
        if (!resolved.IsSuccess || resolved.Value == null)
        {
            (string message, bool retryable) = resolved.FailureReason switch
            {
                InviteFailureReason.InviteExpired => (Loc.T("Main_InviteExpired"), false),
                InviteFailureReason.InviteConsumed => (Loc.T("Main_InviteConsumed"), false),
                InviteFailureReason.InviteRevoked => (Loc.T("Main_InviteRevoked"), false),
                InviteFailureReason.InviteNotFound => (Loc.T("Main_InviteNotFound"), false),
                InviteFailureReason.InviteSecretInvalid => (Loc.T("Main_InviteSecretInvalid"), true),
                InviteFailureReason.ServerBusy => (Loc.T("Main_ServerBusyTryAgain"), true),
                InviteFailureReason.ServerUnreachable => (Loc.T("Main_CannotReachServer"), true),
                InviteFailureReason.RateLimited => (Loc.T("Main_TooManyAttempts"), true),
                _ => (Loc.TF("Main_JoinFailedDetail", new object[] { resolved.ErrorMessage ?? resolved.FailureReason.ToString() }), true),
            };
            Diagnostics.DiagLog.Fail("JOIN", "resolve", resolved.FailureReason.ToString(), null);
            SetJoinStatusError(message, retryable);
            return;
        }

        // Replay case: a consume for this exact invite timed out earlier (see the assignment after
        // the consume), so it may have landed server-side. Example: call 1 consumes, gets
        // ServerTimeout, and stores the id. Call 2 resolves as "already_used", and the ids match
        // ordinally, so the consume runs again instead of showing "already consumed".
        bool replayingTimedOutConsume = string.Equals(resolved.Value.Status, "already_used", StringComparison.OrdinalIgnoreCase)
            && string.Equals(_joinTimedOutInviteId, parsed.InviteId, StringComparison.Ordinal);
        if (replayingTimedOutConsume)
            Diagnostics.DiagLog.Step("JOIN", "resolve says already_used but our own consume timed out — replaying it");

        // The request succeeded, but the server refused at the status level. "already_used" is
        // split between a request declined elsewhere and a genuinely spent link.
        if (!replayingTimedOutConsume && !string.Equals(resolved.Value.Status, "ok", StringComparison.OrdinalIgnoreCase))
        {
            string status = resolved.Value.Status;
            (string message, bool retryable) = status switch
            {
                "already_used" => InviteService.IsDeclinedResolve(resolved.Value)
                    ? (Loc.T("Main_RequestDeclinedElsewhere"), false)
                    : (Loc.T("Main_InviteConsumed"), false),
                "expired" => (Loc.T("Main_InviteExpired"), false),
                "invite_revoked" => (Loc.T("Main_InviteRevoked"), false),
                "not_found" => (Loc.T("Main_InviteNotFound"), false),
                "invalid_secret" => (Loc.T("Main_InviteSecretInvalid"), true),
                _ => (Loc.TF("Main_JoinFailedDetail", new object[] { status }), true),
            };
            // Telemetry is recorded only for genuine reuse of a spent link, not for declined
            // requests.
            if (string.Equals(status, "already_used", StringComparison.OrdinalIgnoreCase) && !InviteService.IsDeclinedResolve(resolved.Value))
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("Join attempted with an already-used invite link.", "invite-already-used", new[] { "invite-already-used" });
            string reasonCode = resolved.Value.ReasonCode;
            Diagnostics.DiagLog.Fail("JOIN", "resolve", !string.IsNullOrEmpty(reasonCode) ? "status=" + status + " reasonCode=" + reasonCode : "status=" + status, null);
            SetJoinStatusError(message, retryable);
            return;
        }

        // Contact-scope invites are never consumed from this dialog. The button is left disabled,
        // unlike the unknown-scope case just below.
        if (InviteScopePolicy.IsContactScope(resolved.Value.Scope))
        {
            Diagnostics.DiagLog.Step("JOIN", "resolve says scope=contact — not consuming from the join dialog");
            JoinStatusTextBlock.Text = Loc.T("Main_InviteIsContactInvite");
            JoinConfirmButton.IsEnabled = false;
            return;
        }
        // A scope the server did not clearly state stops the join before consume. The button is
        // re-enabled so the user can try again.
        if (!InviteScopePolicy.ServerStatedScope(resolved.Value.Scope))
        {
            Diagnostics.DiagLog.Fail("JOIN", "resolve", "unknown-scope", null);
            JoinStatusTextBlock.Text = Loc.T("Main_InviteScopeUnknown");
            JoinConfirmButton.IsEnabled = true;
            return;
        }
        // The scope the server stated at resolve replaces any scope applied earlier from the
        // preview.
        ApplyJoinLinkScope(resolved.Value.Scope);

        // A folder invite stops here to show the preview unless its id equals
        // _joinPreviewConfirmedInviteId, so the consume runs on a later call for that id.
        // Account-link attempts, timed-out replays and _joinQaNonInteractive runs skip the
        // preview.
        if (!_joinIsAccountLinkAttempt && !replayingTimedOutConsume && !_joinQaNonInteractive
            && !string.Equals(_joinPreviewConfirmedInviteId, parsed.InviteId, StringComparison.Ordinal))
        {
            ShowJoinPreview(parsed.InviteId, preview, resolved.Value);
            return;
        }

        // The message key depends on the attempt kind. Its argument is the creating device's name
        // for an account link, or the folder label from the preview otherwise.
        JoinStatusTextBlock.Text = Loc.TF(DeviceListHomePresenter.SelectInviteValidJoiningKey(_joinIsAccountLinkAttempt),
            new object[] { _joinIsAccountLinkAttempt ? resolved.Value.CreatedByDeviceName : JoinPreviewFolderLabel(preview) });

        // The destination is recomputed from the box, the folder id and the known folders, then
        // written back so the user sees the final path.
        string destination = ResolveJoinDestination(JoinFolderPathTextBox.Text, resolved.Value.FolderId, _folders);
        JoinFolderPathTextBox.Text = destination;

        // Folder-name hint example: "C:\Sync\Photos\" has its trailing separator trimmed first,
        // giving "Photos". A null resolution means the user chose not to join, and the invite
        // stays unconsumed.
        if (JoinDestinationNeedsCollisionCheck(_joinIsAccountLinkAttempt, destination, resolved.Value.FolderId, _folders))
        {
            AcceptShareDestinationResolution resolution = await ResolveAcceptDestinationCollisionAsync(destination, resolved.Value.FolderId, Path.GetFileName(Path.TrimEndingDirectorySeparator(destination)), _joinQaNonInteractive);
            if (resolution == null)
            {
                Diagnostics.DiagLog.Step("JOIN", "destination occupied; the user chose not to join yet");
                ShowJoinDestinationError(Loc.T("Main_JoinChooseDestinationFirst"));
                JoinConfirmButton.IsEnabled = true;
                return;
            }
            destination = resolution.Path;
            JoinFolderPathTextBox.Text = destination;
        }

        // The overlap check against other active sync roots also runs before consume, so a nested
        // or enclosing destination does not spend the invite.
        SyncRootConflict conflict = SyncRootOverlapPolicy.FindConflict(destination, ActiveRootPaths(resolved.Value.FolderId), null);
        if (conflict != null)
        {
            Diagnostics.DiagLog.Fail("JOIN", "destination", "root-overlap relation=" + conflict.Relation, null);
            ShowJoinDestinationError(SyncRootOverlapPolicy.Describe(conflict) + "\nChoose a different folder below, then try again.");
            JoinConfirmButton.IsEnabled = true;
            return;
        }

        // An account token is fetched only when a verified user exists; otherwise consume gets
        // null and relies on the retry helper.
        string deviceName = EnsureLocalDeviceName();
        string accountAccessToken = null;
        if (!string.IsNullOrWhiteSpace(_verifiedUserId))
        {
            string invitesApiBase = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
            accountAccessToken = await _auth.ResolveFreshAccountAccessTokenAsync(invitesApiBase, _folders.Select((FolderEntry f) => f.LocalPath));
        }

        var joiningE2ePublicKey = TryGetOwnE2ePublicKey();
        bool joinRetriedWithoutSession = false;
        // The retry helper wraps the consume call. Its last callback sets
        // joinRetriedWithoutSession, which later feeds the waiting hint and the saved pending-join
        // record.
        InviteResult<ConsumeInviteResponse> consumed = await AccountLinkConsumeRetry.ConsumeAsync(
            (accessToken, bodyJson) => service.ConsumeInviteAsync(parsed.InviteId, parsed.InviteSecret, deviceName, _deviceId, joiningE2ePublicKey, accessToken, bodyJson),
            _joinIsAccountLinkAttempt,
            string.IsNullOrWhiteSpace(_verifiedUserId) ? null : _verifiedUserId,
            accountAccessToken,
            () => joinRetriedWithoutSession = true);

        if (!consumed.IsSuccess || consumed.Value == null)
        {
            // A re-home is offered at most once: _joinRehomeAttempted blocks a repeat, and the
            // policy limits which attempts and failure reasons qualify.
            bool canRehome = DeviceRehomePolicy.CanOfferRehome(_joinIsAccountLinkAttempt, consumed.FailureReason) && !_joinRehomeAttempted;
            if (consumed.FailureReason == InviteFailureReason.DeviceOwnedByOtherAccount && !canRehome)
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("Join refused with device_owned_by_other_account and no re-home could be offered (folder invite, or the refusal repeated after a re-home).", "launcher-join", new[] { "launcher-join-refused-device-owned-by-other-account" });

            if (canRehome)
            {
                Diagnostics.DiagLog.Step("JOIN", "device bound to another account — offering re-home");
                JoinStatusTextBlock.Text = DeviceRehomePolicy.OfferPendingStatus();
                // If the offer did not proceed, the button is re-enabled. Otherwise it stays
                // disabled while the re-home flow takes over.
                if (!await OfferDeviceRehomeAsync(input))
                    JoinConfirmButton.IsEnabled = true;
                return;
            }

            (string message, bool retryable) = consumed.FailureReason switch
            {
                InviteFailureReason.InviteExpired => (Loc.T("Main_InviteExpired"), false),
                InviteFailureReason.InviteConsumed => (Loc.T("Main_InviteConsumed"), false),
                InviteFailureReason.InviteAlreadyConsumed => (Loc.T("Main_InviteConsumed"), false),
                InviteFailureReason.InviteRevoked => (Loc.T("Main_InviteRevoked"), false),
                InviteFailureReason.RequestDenied => (Loc.T("Main_RequestDeclinedElsewhere"), false),
                InviteFailureReason.InviteNotFound => (Loc.T("Main_InviteNotFound"), false),
                InviteFailureReason.InviteSecretInvalid => (Loc.T("Main_InviteSecretInvalid"), true),
                InviteFailureReason.ServerBusy => (Loc.T("Main_ServerBusyTryAgain"), true),
                InviteFailureReason.ServerUnreachable => (Loc.T("Main_CannotReachServer"), true),
                InviteFailureReason.ServerTimeout => (Loc.T("Main_JoinTimedOutRetry"), true),
                InviteFailureReason.RateLimited => (Loc.T("Main_TooManyAttempts"), true),
                InviteFailureReason.DeviceOwnedByOtherAccount => (Loc.T("Main_JoinDeviceOwnedElsewhere"), false),
                InviteFailureReason.InviteRecipientIsOwner => (Loc.T("Main_InviteRecipientIsSelf"), false),
                _ => (Loc.TF("Main_JoinFailedDetail", new object[] { consumed.ErrorMessage ?? consumed.FailureReason.ToString() }), true),
            };
            // Both consumed-reason codes map to the same message and the same telemetry event.
            if (consumed.FailureReason == InviteFailureReason.InviteConsumed || consumed.FailureReason == InviteFailureReason.InviteAlreadyConsumed)
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("Join attempted with an already-used invite link.", "invite-already-used", new[] { "invite-already-used" });
            // The invite id is remembered only for ServerTimeout, and every other failure clears
            // it. Replay is therefore possible only on the call right after a timeout for the same
            // invite.
            _joinTimedOutInviteId = consumed.FailureReason == InviteFailureReason.ServerTimeout ? parsed.InviteId : null;
            Diagnostics.DiagLog.Fail("JOIN", "consume", consumed.FailureReason.ToString(), null);
            SetJoinStatusError(message, retryable);
            return;
        }

        ConsumeInviteResponse joined = consumed.Value;
        bool membershipAcceptedAtRelay = false;
        InviteFailureReason? acceptFailureReason = null;
        // A successful consume ends any pending replay for this invite.
        _joinTimedOutInviteId = null;

        // Approval is awaited only when the status, request id and poll token are all present.
        // Otherwise the response is treated as a direct join below.
        if (string.Equals(joined.Status, "pending_approval", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(joined.JoinRequestId)
            && !string.IsNullOrWhiteSpace(joined.PollToken))
        {
            Diagnostics.DiagLog.Ok("JOIN", "pending_approval");
            JoinStatusTextBlock.Text = Loc.T("Main_WaitingForApproval");
            JoinConfirmButton.IsEnabled = false;
            string pendingDestination = destination;
            // The polling lease is obtained before the overlay opens and is passed to the poller
            // along with the request details.
            PendingJoinPollingOwner.Lease lease = await _pendingJoinPollingOwner.BeginAsync();
            ShowWaitingForApprovalOverlayWithHint(deviceName, joinRetriedWithoutSession);
            CloseJoinFolderOverlay();
            _firstRunMintRefusedAsTooOld = false;
            // The record is kept in memory even when saving to disk fails. In that case the hint
            // and a toast tell the user the wait will not survive a restart.
            _volatilePendingJoin = new PendingJoinRecord(serverUrl, joined.JoinRequestId, joined.PollToken, joined.FolderId, pendingDestination, parsed.WrapSecret, deviceName, DateTimeOffset.UtcNow, false, false, joinRetriedWithoutSession);
            if (!PendingJoinStore.Save(_volatilePendingJoin))
            {
                MarkWaitingForApprovalHintNotSaved();
                ShowLocalizedToast("Main_ToastTitle_Device", "Main_WaitingForApprovalNotSaved", null, true, true);
            }
            PollForJoinApprovalAsync(service, joined.JoinRequestId, joined.PollToken, joined.FolderId, pendingDestination, parsed.WrapSecret, lease);
            return;
        }

        // A direct join cannot continue without both access and refresh tokens. The invite is
        // already spent at this point.
        if (joined.Device == null || string.IsNullOrWhiteSpace(joined.Device.AccessToken) || string.IsNullOrWhiteSpace(joined.Device.RefreshToken))
        {
            Diagnostics.DiagLog.Fail("JOIN", "consume", "server returned no device tokens", null);
            JoinStatusTextBlock.Text = Loc.T("Main_JoinNoDeviceTokens");
            JoinConfirmButton.IsEnabled = true;
            return;
        }

        // When membership still needs an immediate accept, the server-side check is skipped and
        // the accept runs later in the store scope. Otherwise the new device token is used to
        // confirm that this device is listed on the folder before anything is registered locally.
        bool activationPending = InviteService.NeedsImmediateMembershipAccept(joined.MembershipStatus);
        if (!activationPending)
        {
            JoinStatusTextBlock.Text = Loc.T("Main_ConfirmingFolderAccess");
            InviteResult<FolderDevicesResponse> folderDevices = await service.GetFolderDevicesAsync(joined.FolderId, joined.Device.AccessToken, default, false, true);
            if (!InviteService.JoinLandedServerSide(folderDevices, _deviceId))
            {
                Diagnostics.DiagLog.Fail("JOIN", "verify", string.Format("folder={0} membership not confirmed (reason={1})", joined.FolderId, folderDevices.FailureReason), null);
                JoinStatusTextBlock.Text = Loc.T("Main_JoinNotFinished");
                JoinConfirmButton.IsEnabled = true;
                return;
            }
        }

        // Destination checks are repeated after consume. A late overlap no longer aborts, because
        // the link is spent; the folder stays joined with no local path, and the user log says
        // why.
        string localPath = destination;
        string folderName = string.IsNullOrWhiteSpace(_folderDisplayName) ? Loc.T("Main_SharedFolderDefault") : _folderDisplayName;
        if (!string.IsNullOrWhiteSpace(localPath))
        {
            localPath = await ResolveIncomingFolderPathCollisionInteractiveAsync(localPath, joined.FolderId, folderName);
            JoinFolderPathTextBox.Text = localPath;
            SyncRootConflict lateConflict = string.IsNullOrWhiteSpace(localPath) ? null : SyncRootOverlapPolicy.FindConflict(localPath, ActiveRootPaths(joined.FolderId), null);
            if (lateConflict != null)
            {
                Diagnostics.DiagLog.Fail("JOIN", "destination-late", "root-overlap relation=" + lateConflict.Relation, null);
                AppendUserLog("Joined '" + folderName + "', but no local folder was set up: " + SyncRootOverlapPolicy.Describe(lateConflict));
                localPath = string.Empty;
            }
        }

        // There are three outcomes. No path: telemetry, plus a staging record with an empty path
        // if activation is pending. Pending with a path: the staging record is saved. Otherwise
        // the folder is activated now, and a false result ends the join here.
        if (string.IsNullOrWhiteSpace(localPath))
        {
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("Invite consumed but no local folder was registered (folder=" + joined.FolderId + "). The single-use link is spent and no agent will start for this folder until a destination is set.", "launcher-join", new[] { "launcher-join-consumed-without-local-folder" });
            if (activationPending)
                PendingFolderStagingStore.Save(new PendingFolderStagingRecord(joined.FolderId, string.Empty, folderName, false));
        }
        else if (activationPending)
        {
            PendingFolderStagingStore.Save(new PendingFolderStagingRecord(joined.FolderId, localPath, folderName, false));
        }
        else if (!await UpsertAndActivateFolderAsync(localPath, joined.FolderId, folderName, true))
        {
            return;
        }

        // Local stores switch from the current user to the user who owns the joined device. A null
        // scope or a failed Complete ends the method before identity checks.
        using (AccountStoreSwitchScope storeScope = await SwitchAccountLocalStoresAsync(_verifiedUserId, joined.Device.UserId, null))
        {
            if (storeScope == null)
                return;

            _settingsView.SetToken(joined.Device.AccessToken);
            // With a local path, the session is written as that folder's agent session. Without
            // one, only the account session is persisted.
            if (!string.IsNullOrWhiteSpace(localPath))
            {
                try
                {
                    // Failure to create the directory is ignored, and the agent session is still
                    // written.
                    Directory.CreateDirectory(localPath);
                }
                catch
                {
                }
                _auth.WriteAgentAuthSession(joined.Device.AccessToken, joined.Device.AccessTokenExpiresAtUtc, joined.Device.RefreshToken, joined.Device.RefreshTokenExpiresAtUtc, localPath, _deviceId, joined.Device.UserId, true, true, service.ServerUrl);
            }
            else
            {
                _auth.PersistAccountSession(new AgentAuthSessionFile(joined.Device.AccessToken, joined.Device.AccessTokenExpiresAtUtc, joined.Device.RefreshToken, joined.Device.RefreshTokenExpiresAtUtc, _deviceId, joined.Device.UserId, service.ServerUrl));
            }
            _verifiedUserId = joined.Device.UserId;
            NoteSignInCommitted(_verifiedUserId, _deviceId);
            VellaTor.Core.Auth.SolicitedAuthLinkTracker.Default.Clear();
            PreviousAccountFolderIds();
            // The folder key is unwrapped with the secret from the link. The outcome is recorded
            // so a key the store refused can be requested again, and it also selects the toast
            // below.
            FolderKeyImportOutcome folderKeyImportOutcome = TryStoreJoinedFolderKey(joined, parsed.WrapSecret, localPath);
            NotePendingFolderKeyImport(joined.FolderId, folderKeyImportOutcome);
            SaveSettings();
            if (!storeScope.Complete())
                return;

            // The identity check is recorded after the stores switch. On failure, the account
            // generation and current access token are saved in _joinIdentityValidatedOn; on
            // success, it stays null.
            _deviceIdentityReadyTask = EnsureUniqueLocalDeviceIdentityAsync();
            _joinIdentityValidatedOn = null;
            if (!await _deviceIdentityReadyTask)
            {
                ReportDeviceIdentityBlocked();
                _joinIdentityValidatedOn = (_accountGeneration.Capture(), _auth.ReadAccountSession()?.AccessToken);
            }

            // The transfer context is captured before the awaited accept. If it changes while
            // waiting, the method returns silently without touching the user interface.
            TransferOperationContext transferContext = CaptureTransferContext();
            membershipAcceptedAtRelay = false;
            acceptFailureReason = null;
            if (activationPending)
            {
                // The first callback treats None or RequestDenied as accepted at the relay, and
                // the second marks it accepted outright. Activation counts as done only when the
                // call returns true.
                bool accepted = await AcceptMembershipWithSingleFlightAsync(joined.FolderId, joined.Device.UserId, false, false, delegate (InviteFailureReason reason)
                {
                    membershipAcceptedAtRelay = reason == InviteFailureReason.None || reason == InviteFailureReason.RequestDenied;
                    acceptFailureReason = reason;
                }, delegate
                {
                    membershipAcceptedAtRelay = true;
                    acceptFailureReason = null;
                }, null);
                activationPending = !accepted;
            }

            if (!IsCurrentTransferContext(transferContext))
                return;

            Diagnostics.DiagLog.Ok("JOIN", string.Format("joined folder={0} invite={1} status={2}", joined.FolderId, parsed.InviteId, activationPending ? "pending" : "active"));
            Diagnostics.Funnel.Event("first_value_done", "kind=c");
            CloseJoinFolderOverlay();
            if (activationPending)
            {
                // The policy may suppress the toast for some failure reasons. The message key
                // depends on whether the relay had already accepted.
                if (!PendingMembershipActivationPolicy.SuppressesIncompleteActivationToast(acceptFailureReason))
                    ShowToast(Loc.T("Main_ToastTitle_Invite"), Loc.T(PendingMembershipActivationPolicy.IncompleteActivationMessageKey(membershipAcceptedAtRelay)));
                AppendUserLog(membershipAcceptedAtRelay
                    ? "Folder " + joined.FolderId + " was accepted, but local activation did not finish — open Manage access and retry activation."
                    : "Folder " + joined.FolderId + " activation did not finish — open Manage access to check its status and retry when ready.");
            }
            else if (folderKeyImportOutcome == FolderKeyImportOutcome.StoreUnavailable)
            {
                ShowToast(Loc.T("Main_ToastTitle_Invite"), Loc.T("Main_JoinedKeyPending"));
                AppendUserLog("Joined folder " + joined.FolderId + ", but this device could not save its encryption key — the protected key store refused. Nothing in the folder can be read here yet; the key is requested again automatically once the store answers, and the invite link does not need to be used again.");
            }
            else
            {
                ShowToast(Loc.T("Main_ToastTitle_Invite"), Loc.T("Main_JoinedSuccessfully"));
                AppendUserLog(string.Format("Joined folder {0} via invite {1}.", joined.FolderId, parsed.InviteId));
            }
            UpdateEmailReminderBanner();
            // A pending folder refreshes contacts for that folder; an active join refreshes the
            // device list.
            if (activationPending)
                RefreshContactsAsync(joined.FolderId);
            else
                RefreshDevicesAsync();
        }
    }
}
