/*
 * Runs a manual file send and a share-link revocation for the main window. SendManualFileAsync
 * hands the send to _fileSendCoordinator, and a start callback records whether an operation began,
 * its upload attempt and the draft revision. After the await it drops results that are stale: the
 * window is closing, the account changed, or the draft moved on. Otherwise it maps the outcome
 * onto status text, the send view, delivery-receipt fields, logs and telemetry. RevokeShareLink
 * captures the link id and transfer context, then re-checks them after every await before it
 * touches the UI.
 */
using Avalonia.Controls;
using System;
using System.IO;
using System.Threading.Tasks;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using ManualSendEnd = VellaTor.Launcher.Cross.Services.ShellActions.ManualSendEnd;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Returns NotStarted when no operation began, and Unconfirmed when a started send's result is
    /// thrown away. It returns Settled when the outcome was shown to the user, including failures
    /// shown in the send view.
    /// </summary>
    private async Task<ManualSendEnd> SendManualFileAsync(
        string filePath,
        string fileName,
        ManualSendTarget target,
        string clientTransferId,
        string noteText)
    {
        _pendingSingleCollection = null;
        string serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        // These locals keep their defaults (false, 0 and the current revision) unless the
        // coordinator calls the start callback, so an early refusal is reported as NotStarted.
        bool operationStarted = false;
        long uploadAttempt = 0L;
        long sendDraftRevision = _manualSendView.DraftRevision;
        // The generation is captured before any await, so IsCurrent can later tell whether the
        // account changed while the send ran.
        long generation = _accountGeneration.Capture();
        try
        {
            try
            {
                FileSendOutcome outcome = await _fileSendCoordinator.SendAsync(
                    serverUrl,
                    filePath,
                    fileName,
                    target,
                    clientTransferId,
                    request =>
                    {
                        // OnManualSendStarting fills this object, and the callback copies its
                        // fields into the locals that the staleness checks and the finally block
                        // read.
                        var started = new ManualSendStartState();
                        OnManualSendStarting(request, started);
                        operationStarted = started.OperationStarted;
                        // The start hook shows the send in progress, which moves the draft
                        // revision: the result is then checked against the revision it left.
                        sendDraftRevision = started.SendDraftRevision;
                        uploadAttempt = started.UploadAttempt;
                    },
                    noteText,
                    ManualUploadProgress(() => uploadAttempt, generation, fileName),
                    null);
                // The finally block repeats this call, so progress also ends on exception paths.
                EndManualUploadProgress(uploadAttempt);
                // A stale result must not overwrite the UI. If an operation had started, the
                // caller gets Unconfirmed because its real outcome will not be shown.
                if (_isClosing
                    || outcome.FailureKind == FileSendFailureKind.LifecycleEnded
                    || _manualSendView.DraftRevision != sendDraftRevision)
                {
                    return operationStarted ? ManualSendEnd.Unconfirmed : ManualSendEnd.NotStarted;
                }
                // The account changed during the await, so the result belongs to another account
                // and is only logged.
                if (!_accountGeneration.IsCurrent(generation))
                {
                    DiagLog.Warn("SEND", "discarded a manual-transfer result that landed after the account changed file=" + fileName);
                    return ManualSendEnd.Unconfirmed;
                }
                // The message depends on the target kind. The second SetSendFailed argument, which
                // the generic failure branch sets to !permanent, is false here.
                if (outcome.FailureKind == FileSendFailureKind.InvalidTarget)
                {
                    string targetMessage = target.Kind == ManualSendTargetKind.Contact
                        ? Loc.T("Send_UnknownContactTarget")
                        : "Choose one of your own devices before sending.";
                    DiagLog.Warn("SEND", $"refused unknown manual-transfer target kind={target.Kind} id={target.Id}");
                    SendStatusText.Text = targetMessage;
                    _manualSendView.SetSendFailed(targetMessage, false, true);
                    return ManualSendEnd.Settled;
                }
                // Another send is running, so this call returns without touching the status text
                // or the view.
                if (outcome.FailureKind == FileSendFailureKind.AlreadyRunning)
                {
                    return ManualSendEnd.NotStarted;
                }
                // A rejected request is reported as an invalid server URL.
                if (outcome.FailureKind == FileSendFailureKind.InvalidRequest)
                {
                    SendStatusText.Text = Loc.T("Main_ServerUrlInvalid");
                    _manualSendView.SetSendFailed(Loc.T("Main_ServerUrlInvalid"), true, true);
                    return ManualSendEnd.Settled;
                }
                // The receiver id is read only after the early returns above.
                string receiverId = outcome.Request.Target.ReceiverDeviceId;
                SendProgressBar.IsIndeterminate = false;
                if (outcome.FailureKind == FileSendFailureKind.Cancelled)
                {
                    SendStatusText.Text = Loc.T("Main_UploadCancelled");
                    _manualSendView.SetSendCancelled(Loc.T("Main_UploadCancelled"), true, false);
                    DiagLog.Warn("SEND", $"manual transfer cancelled file={fileName} targetKind={target.Kind}");
                    return ManualSendEnd.Settled;
                }
                // The operation is cleared and the target noted as recent. For a device target, a
                // receiver that is not found is shown as online (?? true) and not key-blocked.
                if (outcome.Ok)
                {
                    _manualSendOperation = ManualSendOperation.None;
                    NoteShellRecent(target);
                    DeviceViewModel? receiver = target.IsContact ? null : FindManualTransferTarget(receiverId);
                    string deliveryMessage = target.IsContact
                        ? ManualSendDeliveryMessage.OfferedToContact(
                            fileName,
                            target.DisplayName,
                            ResolveKnownContactPresence(target.RecipientUserId),
                            _contactStore.Health)
                        : ManualSendDeliveryMessage.Waiting(
                            fileName,
                            receiver?.DeviceName,
                            receiver?.IsOnline ?? true,
                            receiver?.StatusText,
                            receiver?.StatusLabel,
                            receiver?.KeyStoreBlocked ?? false);
                    DiagLog.Ok("SEND", !target.IsContact
                        ? $"sent file={fileName} receiver={receiverId} " +
                          $"receiverOnline={(receiver != null ? receiver.IsOnline.ToString() : "unknown")} " +
                          $"receiverPresence={(receiver == null ? "UNKNOWN" : receiver.StatusLabel)}"
                        : "offered file=" + fileName + " to a contact");
                    SendStatusText.Text = deliveryMessage;
                    SendProgressBar.Value = 100d;
                    _manualSendView.SetSendWaiting(deliveryMessage);
                    // The toast is shown only while _sendFanOutCancellation is null.
                    if (_sendFanOutCancellation == null)
                    {
                        ShowToast(Loc.T("Main_ToastTitle_Send"), deliveryMessage);
                    }
                    // The previous pending receipt is handed to _outstandingDeliveryReceipts
                    // before its fields are overwritten, so it is still tracked. A null scope is
                    // passed as an empty string.
                    _outstandingDeliveryReceipts.Track(_pendingDeliveryReceiptScope ?? string.Empty, _pendingDeliveryReceiptId);
                    // If no transfer id can be read from the success JSON, the scope, file name,
                    // receiver and target are reset too, so no field from the earlier receipt
                    // survives.
                    _pendingDeliveryReceiptId = ManualTransferDeliveryReceipt.TryGetTransferId(outcome.SuccessJson);
                    _pendingDeliveryReceiptScope = _pendingDeliveryReceiptId == null ? null : DeliveryReceiptScope();
                    _pendingDeliveryReceiptFileName = _pendingDeliveryReceiptId == null ? null : fileName;
                    _pendingDeliveryReceiptReceiverId = _pendingDeliveryReceiptId == null ? null : receiverId;
                    _pendingDeliveryReceiptTarget = _pendingDeliveryReceiptId == null ? ManualSendTarget.None : target;
                    // The send panel is tied to this transfer id and to the status revision at
                    // this moment.
                    _sendPanelTransferId = _pendingDeliveryReceiptId;
                    _sendPanelRevision = _manualSendView.StatusRevision;
                    if (target.Kind == ManualSendTargetKind.Contact)
                    {
                        _manualSendView.SetContactUnreachable(target.Id, false);
                    }
                    // RefreshPendingDeliveryReceiptAsync is started without being awaited, while
                    // the transfer list refresh is awaited.
                    SentFileLocalStore.Record(_pendingDeliveryReceiptId, filePath);
                    RefreshPendingDeliveryReceiptAsync();
                    await RefreshTransfersAsync();
                }
                else if (outcome.NoSession)
                {
                    // No POST was made; the user is asked to sign in and the session-expired
                    // banner is shown.
                    DiagLog.Warn("SEND", "no usable account session — prompting sign-in instead of POST");
                    SendStatusText.Text = Loc.T("Main_SessionExpiredCreateLink");
                    _manualSendView.SetSendFailed(Loc.T("Main_SessionExpiredCreateLink"), true, true);
                    SetSessionExpiredBannerVisible(true);
                }
                else
                {
                    // The failure message is the first non-null of these: the sender-refusal
                    // message, the upload-limit text, the E2E refusal description, then a generic
                    // message from the body and status.
                    string? code = ManualTransferE2eRefusal.TryExtractCode(outcome.ErrorBody);
                    bool? ownAccountScope = ManualTransferE2eRefusal.TryExtractAccountScope(outcome.ErrorBody);
                    ManualSendSenderRefusal? refusal = ManualSendSenderRefusal.TryClassify(outcome.Status, outcome.ErrorBody);
                    string failureMessage = refusal?.Message
                        ?? DescribeUploadLimitRefusal(outcome.ErrorBody, fileName)
                        ?? ManualTransferE2eRefusal.Describe(code, ownAccountScope)
                        ?? ExtractFriendlyErrorMessage(outcome.ErrorBody, outcome.Status);
                    // Admission failures and local refusals are only warned about, and only a
                    // server-side failure is logged as a failed POST.
                    if (outcome.AdmissionFailure is { } admissionFailure)
                    {
                        DiagLog.Warn("SEND", "admission-failed cause=" + admissionFailure.ToString());
                    }
                    else if (outcome.RefusedLocally)
                    {
                        DiagLog.Warn("SEND", "refused before upload: daily allowance, nothing uploaded");
                    }
                    else
                    {
                        // Example: ownAccountScope true gives "own-device", false gives
                        // "recipient-device", and null gives "unspecified".
                        string origin = ownAccountScope is null
                            ? "unspecified"
                            : ownAccountScope.Value ? "own-device" : "recipient-device";
                        DiagLog.Fail(
                            "SEND",
                            "POST manual-transfer",
                            $"http={(int)outcome.Status} {outcome.Status} code={ManualTransferE2eRefusal.LogCode(code)} origin={origin}"
                                + (refusal == null ? "" : " refusal=" + refusal.Reason),
                            null);
                    }
                    // This refusal code also flags that the user's own device key needs approval.
                    if (code == "manual_e2e_account_key_approval_required")
                    {
                        NoteOwnDeviceKeyApprovalRequired(true);
                    }
                    SendStatusText.Text = Loc.TF("Main_FailedDetail", failureMessage);
                    // && binds tighter than ||. A failure is permanent only without an admission
                    // failure, and either with a refusal whose CanRetry is false, or with no
                    // refusal and a code that IsPermanentSendRefusal accepts. Example: a refusal
                    // with CanRetry false gives permanent true, so the view gets false as its
                    // retry argument.
                    bool permanent = outcome.AdmissionFailure is null
                        && (refusal != null && !refusal.CanRetry
                            || refusal == null && ManualTransferE2eRefusal.IsPermanentSendRefusal(outcome.Status, code));
                    _manualSendView.SetSendFailed(Loc.TF("Main_FailedDetail", failureMessage), !permanent, true);
                    _manualSendView.OfferKeyRecovery(code, ownAccountScope);
                    // Besides key recovery, a changed contact key offers a security review of that
                    // contact.
                    if (target.Kind == ManualSendTargetKind.Contact && ManualTransferE2eRefusal.IsContactKeyChanged(code))
                    {
                        _manualSendView.OfferSecurityReview(target.Id);
                    }
                    // An unreachable contact is marked only for server-side refusals, not for
                    // admission failures.
                    if (outcome.AdmissionFailure is null
                        && target.Kind == ManualSendTargetKind.Contact
                        && ManualSendSenderRefusal.MarksContactUnreachable(outcome.Status, code, refusal))
                    {
                        _manualSendView.SetContactUnreachable(target.Id, true);
                    }
                    string fingerprintCode = ManualTransferE2eRefusal.FingerprintCode(code);
                    // Telemetry covers only failures that reached the server: no local refusal and
                    // no admission failure. Example fingerprint for HTTP 403 with a code:
                    // "manual-transfer-send-failed-403-" plus the fingerprint code; without a code
                    // the suffix is dropped.
                    if (!outcome.RefusedLocally && outcome.AdmissionFailure is null)
                    {
                        if (refusal != null)
                        {
                            Telemetry.CaptureNotice(
                                $"Manual transfer send refused for the sender's own state: HTTP {(int)outcome.Status} refusal={refusal.Reason}",
                                SendRoute,
                                new[] { refusal.Fingerprint });
                        }
                        else
                        {
                            Telemetry.CaptureNotice(
                                $"Manual transfer send failed: HTTP {(int)outcome.Status} code={ManualTransferE2eRefusal.LogCode(code)}",
                                SendRoute,
                                new[]
                                {
                                    code != null
                                        ? $"manual-transfer-send-failed-{(int)outcome.Status}-{fingerprintCode}"
                                        : $"manual-transfer-send-failed-{(int)outcome.Status}",
                                });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The same staleness rules as the normal path apply, so a failure from a stale
                // send is never shown.
                if (_isClosing
                    || !_accountGeneration.IsCurrent(generation)
                    || _manualSendView.DraftRevision != sendDraftRevision)
                {
                    return operationStarted ? ManualSendEnd.Unconfirmed : ManualSendEnd.NotStarted;
                }
                SendProgressBar.IsIndeterminate = false;
                bool sourceMissing = ex is FileNotFoundException or DirectoryNotFoundException;
                // For a missing file or folder, RecheckSelectedSources may handle it for this
                // draft revision. When it returns true, the call settles without showing a
                // failure.
                if (sourceMissing && _manualSendView.RecheckSelectedSources(sendDraftRevision))
                {
                    return ManualSendEnd.Settled;
                }
                if (TransferSendAdmission.FailureOf(ex) is { } admissionFailure)
                {
                    DiagLog.Warn("SEND", "admission-failed cause=" + admissionFailure.ToString());
                }
                else
                {
                    DiagLog.Fail("SEND", "POST manual-transfer", "exception", ex);
                }
                // Both the text and whether retry is offered come from the exception.
                SendStatusText.Text = SendFailureText.For(ex, fileName);
                _manualSendView.SetSendFailed(SendStatusText.Text, SendFailureText.IsRetryable(ex), true);
            }
        }
        finally
        {
            // The send button is re-enabled only by a call that started an operation, and only
            // while the window stays open and the account is unchanged.
            EndManualUploadProgress(uploadAttempt);
            if (operationStarted && !_isClosing && _accountGeneration.IsCurrent(generation))
            {
                SendFileButton.IsEnabled = true;
            }
        }
        return ManualSendEnd.Settled;
    }

    /// <summary>
    /// Nothing is returned to the caller; exceptions after the confirmation dialog are caught and
    /// reported in the panel or a toast.
    /// </summary>
    private async void RevokeShareLink()
    {
        // There is nothing to revoke without a link id, and a disabled button means a revoke is
        // already running or not allowed.
        if (string.IsNullOrWhiteSpace(_shareLinkId) || !ShareLinkRevokeButton.IsEnabled)
        {
            return;
        }
        // The id, context and URL are captured before the first await, because _shareLinkId and
        // the text box may change while the dialog is open.
        string shareLinkId = _shareLinkId;
        TransferOperationContext context = CaptureTransferContext();
        string serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        // The dialog can stay open for a long time, so closing and context are checked again after
        // it.
        if (!await ConfirmShareLinkRevokeAsync(null) || _isClosing || !IsCurrentTransferContext(context))
        {
            return;
        }
        // The button stays disabled after a success, and is re-enabled only on failure while the
        // same link is still shown.
        ShareLinkRevokeButton.IsEnabled = false;
        try
        {
            string apiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
            string bearer = await ResolveAccountBearerAsync(apiBaseUrl);
            if (_isClosing || !IsCurrentTransferContext(context))
            {
                return;
            }
            ShareLinkRevokeOutcome outcome = await _shareLinkCoordinator.RevokeAsync(serverUrl, shareLinkId, bearer);
            // Results are also dropped when the coordinator reports that its lifecycle ended.
            if (_isClosing || !IsCurrentTransferContext(context) || outcome.LifecycleEnded)
            {
                return;
            }
            if (!outcome.Ok)
            {
                string message = outcome.NoSession
                    ? Loc.T("Main_SignInToRevoke")
                    : Loc.TF("Main_RevokeFailedHttp", (int)outcome.Status);
                // The ids are compared without case. If the panel now shows another link, the
                // error goes to a toast instead of the panel.
                if (string.Equals(_shareLinkId, shareLinkId, StringComparison.OrdinalIgnoreCase))
                {
                    ShareLinkRevokeButton.IsEnabled = true;
                    if (outcome.NoSession)
                    {
                        PromptSignInForShareLink(message);
                    }
                    else
                    {
                        ShareLinkStatusText.Text = message;
                        ShareLinkStatusText.IsVisible = true;
                    }
                }
                else
                {
                    ShowToast(Loc.T("Main_ToastTitle_Link"), message);
                }
                return;
            }
            // The revocation is applied locally first, then the list is refreshed from the server.
            ApplyConfirmedShareLinkRevocation(shareLinkId);
            AppendUserLog("[sharelink] revoked id=" + shareLinkId);
            await RefreshShareLinksAsync(null, true, null);
        }
        catch (Exception ex)
        {
            // Exceptions are logged before the staleness check, so a failure from a stale revoke
            // still appears in diagnostics.
            DiagLog.Fail("SHARELINK", "revoke", "exception", ex);
            if (_isClosing || !IsCurrentTransferContext(context))
            {
                return;
            }
            string message = Loc.TF("Main_RevokeError", SendFailureText.PlainCause(ex));
            if (string.Equals(_shareLinkId, shareLinkId, StringComparison.OrdinalIgnoreCase))
            {
                ShareLinkRevokeButton.IsEnabled = true;
                ShareLinkStatusText.Text = message;
                ShareLinkStatusText.IsVisible = true;
            }
            else
            {
                ShowToast(Loc.T("Main_ToastTitle_Link"), message);
            }
        }
    }
}
