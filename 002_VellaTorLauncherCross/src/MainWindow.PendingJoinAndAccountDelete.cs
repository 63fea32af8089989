/*
 * Handles the user's Allow or Deny decision on a pending device-join or key request, and the
 * two-step account deletion flow. ApprovePendingJoinAsync captures the request id, token, server
 * URL, clipboard lifecycle, owner and device when it starts. After every await it checks them
 * again and returns quietly if any has changed. When approving, a device-grant step runs first and
 * decides whether the server approval call is made at all; denying goes straight to the server.
 * DeleteAccountStep1Async asks for a one-time code for the typed email and then shows step two.
 * There DeleteAccountConfirmAsync sends the code and, on success, tears down the local account and
 * reopens onboarding.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using QRCoder;
using VellaTor.Core.Auth;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.Services.RemoteDesktop;
using VellaTor.Launcher.Cross.ViewModels;
using Control = Avalonia.Controls.Control;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// approve picks Allow or Deny; retryProtectedStorage is only passed to the custody grant step
    /// and has no effect on a denial.
    /// </summary>
    private async Task ApprovePendingJoinAsync(bool approve, bool retryProtectedStorage = false)
    {
        // The IsEnabled guard here only blocks taps while a decision is actually
        // in flight.
        if (!ApproveJoinAllowButton.IsEnabled && !ApproveJoinDenyButton.IsEnabled) return;
        // When recovery blocks approval, only Allow is disabled and Deny stays usable, so the user
        // can still reject the request.
        if (approve && !JoinGrantRecoveryAllowsApproval())
        {
            ApproveJoinAllowButton.IsEnabled = false;
            ApproveJoinStatusText.Text = Loc.T("Main_ApproveAccountKeysNeedRecovery");
            return;
        }
        // These fields are snapshotted before any await, so a newer request arriving mid-call
        // cannot change which request this call decides.
        var requestId = _pendingJoinRequestId;
        var token = _pendingJoinApprovalAccessToken;
        var apiServerUrl = _pendingJoinApprovalApiServerUrl;
        // Without an id, token and server URL nothing can be sent, so the dialog is closed without
        // any status text.
        if (string.IsNullOrWhiteSpace(requestId) ||
            string.IsNullOrWhiteSpace(token) ||
            string.IsNullOrWhiteSpace(apiServerUrl))
        {
            ApproveJoinOverlay.IsVisible = false;
            return;
        }
        // The generation comes back through the out parameter.
        // IsApprovalContactClipboardContextCurrent compares the live values against these captured
        // ones after each await.
        var contactClipboardLifecycle = CaptureContactClipboardLifecycle(
            out var contactClipboardGeneration);
        var contactClipboardOwner = _auth.ReadAccountSession()?.OwnerUserId;
        var contactClipboardDevice = _deviceId;
        var contactClipboardRequest = _pendingJoinApprovalRequest;
        // Same clipboard lifecycle, account generation, owner and device as at entry.
        bool IsApprovalContactClipboardContextCurrent() =>
            IsCurrentContactClipboardLifecycle(contactClipboardLifecycle, contactClipboardGeneration) &&
            string.Equals(_auth.ReadAccountSession()?.OwnerUserId, contactClipboardOwner, StringComparison.Ordinal) &&
            string.Equals(_deviceId, contactClipboardDevice, StringComparison.Ordinal);
        // The dialog is open and still holds the very request captured at entry.
        bool IsStillShowingDecidedRequest() =>
            ApproveJoinOverlay.IsVisible && ReferenceEquals(_pendingJoinApprovalRequest, contactClipboardRequest);
        // This check runs before any button is disabled, so a stale context leaves the dialog
        // exactly as it was.
        if (!IsApprovalContactClipboardContextCurrent()) return;
        Guid? approvedGrantParticipant = null;
        InviteResult<bool> approveResult;
        if (!approve)
        {
            // Only approval attaches retry behavior to the status code. Switching
            // to another request's Deny must not click a now-orphaned Retry.
            RetractJoinGrantStorageRetry();
        }
        // With Allow and Deny both disabled, the guard at the top turns away any further tap until
        // a failure path enables them again.
        ApproveJoinAllowButton.IsEnabled = false;
        ApproveJoinDenyButton.IsEnabled = false;
        ApproveJoinRetryStorageButton.IsEnabled = false;
        ApproveJoinStatusText.Text = approve
            ? Loc.T("Main_Approving")
            : Loc.T("Main_Denying");

        // This service is used only for the plain approve and deny calls; the Granted path never
        // calls it.
        var inviteService = new InviteService(apiServerUrl, "", AppendLog);
        string recoveredContactDeviceGrantSecurityCode = null;
        // The key-request flag is captured now because it picks the toast text and the link-card
        // handling after the awaits, when the field may already describe another request.
        var wasKeyRequest = _pendingJoinApprovalIsKeyRequest;
        if (approve)
        {
            // Approval goes ahead only if the stored request still has the captured id and the
            // fingerprint on screen matches the stored one. On a mismatch, Retry, Allow and Deny
            // are enabled again.
            var approvalRequest = _pendingJoinApprovalRequest;
            if (approvalRequest == null || !string.Equals(approvalRequest.JoinRequestId, requestId, StringComparison.Ordinal) ||
                !string.Equals(ApproveJoinFingerprintText.Text, _pendingJoinApprovalFingerprint, StringComparison.Ordinal))
            {
                ApproveJoinStatusText.Text = Loc.T("Main_ApproveFailed");
                ApproveJoinRetryStorageButton.IsEnabled = true;
                ApproveJoinAllowButton.IsEnabled = true;
                ApproveJoinDenyButton.IsEnabled = true;
                return;
            }
            // When JoinGrantStepOverride is set, it replaces the custody call and produces the
            // outcome from the request alone.
            var stepOverride = JoinGrantStepOverride;
            ContactClipboardDeviceGrantOutcome contactClipboardOutcome;
            if (stepOverride != null)
            {
                contactClipboardOutcome = await stepOverride(approvalRequest);
            }
            else
            {
                // A missing fingerprint is passed as an empty string rather than null.
                var fingerprint = _pendingJoinApprovalFingerprint ?? string.Empty;
                contactClipboardOutcome = await ApproveJoinWithContactCustodyAsync(
                    approvalRequest, fingerprint, apiServerUrl, token, CancellationToken.None,
                    retryProtectedStorage,
                    bearerBound: approvalRequest.BearerBound is true);
            }
            // The grant step may have taken a long time, so the context is checked again before
            // any outcome is acted on.
            if (!IsApprovalContactClipboardContextCurrent()) return;
            // NoGrantNeeded leads to the normal server approval. Granted counts as approved
            // without another server call and keeps the security code. Any other status means no
            // approval was sent.
            if (contactClipboardOutcome.Status
                == ContactClipboardDeviceGrantStatus.NoGrantNeeded)
            {
                approveResult = await inviteService.ApproveJoinRequestAsync(
                    requestId, token);
            }
            else if (contactClipboardOutcome.Status
                == ContactClipboardDeviceGrantStatus.Granted)
            {
                approveResult = InviteResult<bool>.Ok(true);
                recoveredContactDeviceGrantSecurityCode = contactClipboardOutcome.SecurityCode;
                // Without the caller's own participant, the grant acknowledgement further down
                // is skipped and stays pending.
                if (TryGetOwnParticipant(
                        contactClipboardOwner, out var grantParticipant))
                    approvedGrantParticipant = grantParticipant;
            }
            else
            {
                // The request approval was NOT sent.
                DiagLog.Warn("JOIN",
                    $"approve failed at the device grant: {contactClipboardOutcome.ErrorCode}"
                    + $" cause={contactClipboardOutcome.Cause ?? "-"}");
                if (contactClipboardOutcome.ErrorCode == "requester_revoked")
                {
                    // The requester withdrew before our grant could land, so the
                    // request leaves one place, once.
                    DismissRevokedRequesterRequest(
                        requestId, contactClipboardRequest?.JoiningDeviceName);
                    return;
                }
                if (contactClipboardOutcome.ErrorCode
                    is "already_used" or "invite_revoked" or "invite_expired")
                {
                    // Permanent for THIS link: nothing will auto-clear this request,
                    // so it must stop being actionable.
                    DismissLinkGoneRequest(
                        requestId, contactClipboardRequest?.JoiningDeviceName,
                        wasKeyRequest,
                        expired: contactClipboardOutcome.ErrorCode == "invite_expired");
                    return;
                }
                // Any other grant error is reported by ApplyJoinGrantFailureStatus, which is also
                // trusted with the state of the dialog controls.
                ApplyJoinGrantFailureStatus(
                    wasKeyRequest, contactClipboardOutcome.ErrorCode,
                    contactClipboardOutcome.Cause, requestId);
                return;
            }
        }
        else
        {
            // Deny skips the grant step entirely and goes straight to the server.
            approveResult = await inviteService.DenyJoinRequestAsync(requestId, token);
        }
        // This check after the server call keeps a result from landing on an account or device
        // that changed meanwhile.
        if (!IsApprovalContactClipboardContextCurrent()) return;

        // Key on WHICH request this approval captured at entry, not on whether
        // some request is on screen: the dialog may already show a newer one.
        var stillShowingDecidedRequest = IsStillShowingDecidedRequest();
        if (approveResult.IsSuccess)
        {
            // The dialog closes if it still holds the captured request object, or if the pending
            // id still equals this request's id, even when the object was replaced.
            if (stillShowingDecidedRequest || _pendingJoinRequestId == requestId)
            {
                ApproveJoinOverlay.IsVisible = false;
                ClearPendingJoinDecision();
            }
            // Drop it from everywhere else the hub shows a pending request — the
            // dropdown list and the banner — so the actionable hub cannot outlive
            // its own resolution.
            _pendingJoinRequests = _pendingJoinRequests
                .Where(r => r.JoinRequestId != requestId)
                .ToList();
            // Dropping the id from the auto-shown set keeps the set from holding an entry for a
            // request that is already resolved.
            _autoShownJoinRequestIds.Remove(requestId);
            UpdateJoinRequestBanner();
            DiagLog.Ok("JOIN", $"{(approve ? "approved" : "denied")} joinRequest={requestId}");
            ShowToast(Loc.T("Main_ToastTitle_Device"), approve
                ? Loc.T(wasKeyRequest ? "Main_KeyRequestApproved" : "Main_DeviceApproved")
                : Loc.T("Main_JoinRequestDenied"));
            // The refresh is fire-and-forget; the discard keeps this method from waiting for the
            // device list.
            _ = RefreshDevicesAsync();
            // A key request joins an existing device — there's no new-device
            // invite to consume, so leave the home-screen link card alone.
            if (!wasKeyRequest && DecidedRequestWasMadeWithShownLink(contactClipboardRequest))
                MarkAddDeviceLinkConsumed(declined: !approve);
            // Only the Granted branch sets a security code, so this display step never runs after
            // a denial or a plain approval.
            if (!string.IsNullOrWhiteSpace(recoveredContactDeviceGrantSecurityCode))
            {
                _showingRecoveredContactDeviceGrantCode = true;
                try
                {
                    // If the request id does not parse as a Guid, the recovered request id is
                    // passed as null instead of failing.
                    await ShowContactDeviceGrantCodeAsync(
                        recoveredContactDeviceGrantSecurityCode,
                        assumeRequesterVisible: false,
                        isKeyRequest: wasKeyRequest,
                        recoveredContactDeviceGrantRequestId:
                            Guid.TryParse(requestId, out var recoveredContactDeviceGrantRequestId)
                                ? recoveredContactDeviceGrantRequestId
                                : null,
                        recoveredContactDeviceGrantOrigin: apiServerUrl,
                        recoveredContactDeviceJoiningDeviceName:
                            contactClipboardRequest?.JoiningDeviceName);
                    // If the context changed while the code was shown, the method returns without
                    // acknowledging, and the acknowledgement stays pending.
                    if (!IsApprovalContactClipboardContextCurrent()) return;
                    // The acknowledgement is skipped when no own participant was found earlier,
                    // and it is logged as pending when AcknowledgeContactDeviceGrant returns
                    // false.
                    if (approvedGrantParticipant is not { } approvedParticipant
                        || !AcknowledgeContactDeviceGrant(
                                apiServerUrl, contactClipboardOwner,
                                contactClipboardDevice, contactClipboardGeneration,
                                approvedParticipant, contactClipboardLifecycle,
                                Guid.Parse(requestId)))
                    {
                        DiagLog.Warn("CONTACT-CLIPBOARD",
                            "device grant code acknowledgement remains pending");
                    }
                }
                finally { _showingRecoveredContactDeviceGrantCode = false; }
            }
        }
        else
        {
            // A request decided on another device gets the same cleanup as a success, plus a
            // toast. The link card is marked with declined set to false whichever button was
            // tapped here.
            if (approveResult.FailureReason == InviteFailureReason.JoinAlreadyDecided)
            {
                // Clear the dialog only when it is still showing THIS captured
                // request, then take the request out of the dropdown/banner too.
                if (stillShowingDecidedRequest || _pendingJoinRequestId == requestId)
                {
                    ApproveJoinOverlay.IsVisible = false;
                    ClearPendingJoinDecision();
                }
                _pendingJoinRequests = _pendingJoinRequests
                    .Where(r => r.JoinRequestId != requestId)
                    .ToList();
                _autoShownJoinRequestIds.Remove(requestId);
                UpdateJoinRequestBanner();
                DiagLog.Ok("JOIN",
                    $"join already decided on another device joinRequest={requestId} — dismissed");
                // A visible confirmation: this overlay owns the screen, so the
                // dialog's closing is a real answer, not a silent self-correction.
                ShowToast(Loc.T("Main_ToastTitle_Device"), Loc.T("Main_JoinAlreadyHandled"));
                // The other device decided — still a decided request, so its link may
                // have been the one the card shows.
                if (DecidedRequestWasMadeWithShownLink(contactClipboardRequest))
                    MarkAddDeviceLinkConsumed(declined: false);
                // This refresh is fire-and-forget, as in the success branch.
                _ = RefreshDevicesAsync();
            }
            else if (approve && InviteService.IsLinkGoneApproveRefusal(approveResult.FailureReason))
            {
                // Permanent for this link: nothing will clear the request again,
                // so it must stop being actionable.
                DismissLinkGoneRequest(
                    requestId, contactClipboardRequest?.JoiningDeviceName, wasKeyRequest,
                    expired: approveResult.FailureReason == InviteFailureReason.InviteExpired);
            }
            else if (stillShowingDecidedRequest)
            {
                // Re-enable the controls so a second tap can retry, approve or deny.
                ApproveJoinStatusText.Text = InviteService.JoinDecisionFailureMessage(
                    approveResult.FailureReason, approve, contactClipboardRequest?.JoiningDeviceName);
                // Retry and Deny are always enabled again. Allow is enabled only while
                // JoinGrantRecoveryAllowsApproval still permits it, matching the check at the top.
                ApproveJoinRetryStorageButton.IsEnabled = true;
                ApproveJoinAllowButton.IsEnabled = JoinGrantRecoveryAllowsApproval();
                ApproveJoinDenyButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Step one of account deletion. The email and server URL are checked locally before any
    /// network call. This is async void, so the catch below is the only place failures after the
    /// await are handled.
    /// </summary>
    private async void DeleteAccountStep1Async()
    {
        // Null text becomes an empty string and is trimmed, so an empty or whitespace-only box
        // fails the email check.
        var emailTrim = (DeleteAccountEmailTextBox.Text ?? "").Trim();
        if (!EmailAuthValidation.IsValidEmail(emailTrim))
        {
            DeleteAccountStep1Status.Text = Loc.T("Main_EnterValidEmail");
            DeleteAccountStep1Status.IsVisible = true;
            return;
        }

        var serverUrlTrim = (ServerUrlTextBox.Text ?? "").Trim();
        // Only an absolute URI is accepted, so a host typed without a scheme is rejected here.
        if (string.IsNullOrWhiteSpace(serverUrlTrim) || !Uri.TryCreate(serverUrlTrim, UriKind.Absolute, out _))
        {
            DeleteAccountStep1Status.Text = Loc.T("Main_ServerUrlInvalidCheckSettings");
            DeleteAccountStep1Status.IsVisible = true;
            return;
        }

        // The button stays disabled after success because step one is hidden. Every failure path
        // enables it again.
        DeleteAccountSendCodeButton.IsEnabled = false;
        DeleteAccountStep1Status.Text = Loc.T("Main_SendingCode");
        DeleteAccountStep1Status.IsVisible = true;

        try
        {
            var client = new AccountDeleteClient(serverUrlTrim);
            // The request uses the OTP timeout policy; a timeout comes back as TimedOut and gets
            // its own message.
            var ok = await client.RequestOtpAsync(emailTrim, AccountActionTimeoutPolicy.OtpRequest);
            if (ok == AccountDeleteOutcome.Success)
            {
                DeleteAccountStep2Hint.Text = Loc.TF("Main_DeleteAccountCodeSent", emailTrim);
                DeleteAccountStep1.IsVisible = false;
                DeleteAccountStep2.IsVisible = true;
                // Focus moves into the code box of the same overlay so the user can type the code
                // at once.
                FocusModalInitialControl(DeleteAccountOverlay, DeleteAccountCodeTextBox);
            }
            else
            {
                // The generic message would read "an internet problem" for a plausible
                // server problem; only an actual transport failure is that.
                DeleteAccountStep1Status.Text = ok switch
                {
                    AccountDeleteOutcome.TimedOut => Loc.T("Main_AccountActionTimedOut"),
                    AccountDeleteOutcome.ServerUnreachable => Loc.T("Main_CannotReachServer"),
                    _ => Loc.T("Main_CouldNotSendCode"),
                };
                // Re-enabling the button lets the user ask for another code without reopening the
                // dialog.
                DeleteAccountSendCodeButton.IsEnabled = true;
            }
        }
        catch
        {
            // Any exception from the client ends here and gets the generic message, with the
            // button enabled again.
            DeleteAccountStep1Status.Text = Loc.T("Main_UnexpectedError");
            DeleteAccountSendCodeButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Step two sends the email from step one together with the typed code. Only an empty code is
    /// rejected locally.
    /// </summary>
    private async void DeleteAccountConfirmAsync()
    {
        var emailTrim = (DeleteAccountEmailTextBox.Text ?? "").Trim();
        var code = (DeleteAccountCodeTextBox.Text ?? "").Trim();

        if (string.IsNullOrWhiteSpace(code))
        {
            DeleteAccountStep2Status.Text = Loc.T("Main_EnterConfirmationCode");
            DeleteAccountStep2Status.IsVisible = true;
            return;
        }

        var serverUrlTrim = (ServerUrlTextBox.Text ?? "").Trim();
        // The account scope is captured before the server call, so the teardown targets the
        // account that was active when the deletion was confirmed.
        var accountScope = CaptureOutgoingAccountScope();

        DeleteAccountConfirmButton.IsEnabled = false;
        DeleteAccountStep2Status.Text = Loc.T("Main_DeletingAccount");
        DeleteAccountStep2Status.IsVisible = true;

        try
        {
            var client = new AccountDeleteClient(serverUrlTrim);
            // A deletion uses the destructive-completion timeout policy rather than the OTP one.
            var ok = await client.ConfirmAsync(emailTrim, code, AccountActionTimeoutPolicy.DestructiveCompletion);
            if (ok == AccountDeleteOutcome.Success)
            {
                // The event is flushed while the account context is still set, and only then is
                // that context cleared.
                await ProductAnalytics.CaptureAndFlushAsync("account_deleted");
                ProductAnalytics.ClearAccountContext();
                try
                {
                    // The teardown returns a list of findings. Any findings switch the onboarding
                    // message to the cleanup-incomplete text, and both messages are shown with
                    // isError set to true.
                    var accountCleanupFindings = await CompleteLocalAccountTeardownAndForgetIdAsync(accountScope);
                    OnboardingSignInView.Reset(linkFirst: false, keepRequestedEmail: false);
                    OnboardingSignInView.SetStatus(
                        Loc.T(accountCleanupFindings.Count > 0
                            ? "Main_AccountDeletedLocalCleanupIncomplete"
                            : "Main_AccountDeletedCreateNew"),
                        isError: true);
                    // The email step and overlay are shown after the view is reset and synced, so
                    // onboarding opens on a clean sign-in form.
                    OnboardingEmailStep.IsVisible = true;
                    SyncSignInViewProps(OnboardingSignInView);
                    OnboardingOverlay.IsVisible = true;
                }
                catch (Exception cleanupEx)
                {
                    // The server has already deleted the account at this point. A teardown
                    // exception clears the in-progress flag, reports the local failure and returns
                    // before the done dialog.
                    _accountTeardownInProgress = false;
                    ShowLocalCleanupFailureAfterServerAction("delete", cleanupEx);
                    return;
                }
                // This log line and the done dialog are reached only when the teardown finished
                // without an exception.
                AppendUserLog("Account deleted. All local sessions cleared.");
                ShowAccountActionDone(
                    Loc.T("Main_AccountDeletedTitle"),
                    Loc.T("Main_AccountDeletedBody"));
            }
            else
            {
                // Each known refusal gets its own message, for example an expired code or a
                // required ownership transfer. Any unmapped outcome falls back to the generic
                // deletion-failed text.
                DeleteAccountStep2Status.Text = ok switch
                {
                    AccountDeleteOutcome.InvalidCode => Loc.T("Main_CodeIncorrect"),
                    AccountDeleteOutcome.CodeExpired => Loc.T("Main_CodeExpiredRequestNew"),
                    AccountDeleteOutcome.TooManyAttempts => Loc.T("Main_TooManyAttemptsRequestCode"),
                    AccountDeleteOutcome.OwnershipTransferRequired => Loc.T("Main_OwnershipTransferRequired"),
                    AccountDeleteOutcome.BillingCheckoutInProgress => Loc.T("Main_DeleteCheckoutInProgress"),
                    AccountDeleteOutcome.TimedOut => Loc.T("Main_AccountActionTimedOut"),
                    AccountDeleteOutcome.ServerUnreachable => Loc.T("Main_CannotReachServer"),
                    _ => Loc.T("Main_DeletionFailed"),
                };
                // Enabling the button again allows another try with a corrected or new code.
                DeleteAccountConfirmButton.IsEnabled = true;
            }
        }
        catch
        {
            // Any exception, whether from the client, analytics or the done dialog, shows the
            // generic error and enables the confirm button again.
            DeleteAccountStep2Status.Text = Loc.T("Main_UnexpectedError");
            DeleteAccountConfirmButton.IsEnabled = true;
        }
    }
}
