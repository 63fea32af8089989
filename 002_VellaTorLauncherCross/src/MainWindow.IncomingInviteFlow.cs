/*
 * Handles the invite overlay's create button. It checks the server address, the chosen folder and
 * the optional recipient email, then gets a fresh access token and asks the invite service for an
 * invite with the chosen role. On success it tries to upload an invite envelope, appends any
 * returned wrap secret to the join link, refreshes the outgoing-invitation view and shows the link
 * dialog. It then picks toasts and a user-log line from the dialog result and the email delivery
 * flags. A folder-operation lease, an in-flight flag, and a snapshot of the transfer context and
 * scenario generation tie the flow to the state it began in.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// Creates a contact/folder invite for the folder chosen in the invite overlay, shows the
    /// link + QR dialog and reports the outcome (copy state, email delivery, refusal reason).
    /// Every await re-checks that the transfer context and invite scenario are still current.
    /// </summary>
    private async void CreateInviteButton_Click(object? sender, RoutedEventArgs e)
    {
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            InviteEmailStatusText.Text = Loc.T("Main_NoServerAddress");
            InviteEmailStatusText.IsVisible = true;
            return;
        }
        // Only an absolute URI passes here, so an address typed without a scheme is refused before
        // any network call.
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            InviteEmailStatusText.Text = Loc.T("Main_ServerUrlInvalid");
            InviteEmailStatusText.IsVisible = true;
            return;
        }
        // The folder comes only from the overlay's override field; without it there is nothing to
        // invite into.
        if (string.IsNullOrWhiteSpace(_inviteFolderIdOverride))
        {
            InviteEmailStatusText.Text = Loc.T("Main_InvitePickFolderFirst");
            InviteEmailStatusText.IsVisible = true;
            return;
        }
        // The email is optional: later steps treat a null result as a link-only invite with no
        // delivery status.
        if (!TryNormalizeOptionalEmail((InviteEmailTextBox.Text ?? string.Empty).Trim(), out string? email))
        {
            InviteEmailStatusText.Text = Loc.T("SignIn_Status_InvalidEmail");
            InviteEmailStatusText.IsVisible = true;
            return;
        }
        if (IsOwnAccountEmail(email, _accountEmail))
        {
            InviteEmailStatusText.Text = Loc.T("Main_InviteRecipientIsSelf");
            InviteEmailStatusText.IsVisible = true;
            return;
        }

        // Context and generation are captured once. IsCurrent compares them after every await, so
        // if either has moved on, the rest of the flow quietly stops touching the UI.
        var context = CaptureTransferContext();
        var folderId = _inviteFolderIdOverride;
        // With no role override, the invite grants Editor.
        var role = _inviteRoleOverride ?? FolderRole.Editor;
        var addContactFraming = _inviteAddContactFraming;
        var generation = _inviteScenarioGeneration;
        bool IsCurrent() => IsCurrentTransferContext(context) && generation == _inviteScenarioGeneration;

        // A null lease ends the click with no message. The lease is disposed again below and in
        // the finally block, so repeated disposal is expected.
        using var lease = BeginFolderOperation(context, [folderId], "FolderOperation_Saving");
        if (lease == null) return;

        // The flag is set outside the try so the outer finally always clears it, even on early
        // returns.
        _inviteCreateInFlight = true;
        try
        {
            try
            {
                InviteCreateButton.IsEnabled = false;
                InviteEmailStatusText.Text = Loc.T("Main_CreatingInvite");
                InviteEmailStatusText.IsVisible = true;

                var apiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
                // An empty or whitespace token means no usable session, so the button is
                // re-enabled and the flow stops.
                var accessToken = await _auth.ResolveFreshAccountAccessTokenAsync(apiBaseUrl, BuildSessionCandidateFolders());
                if (!IsCurrent()) return;
                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    InviteEmailStatusText.Text = Loc.T("Main_SessionNotFound");
                    InviteEmailStatusText.IsVisible = true;
                    InviteCreateButton.IsEnabled = true;
                    return;
                }

                var inviteService = new InviteService(apiBaseUrl, string.Empty, AppendLog);
                var deviceName = EnsureLocalDeviceName();
                DiagLog.Step("INVITE", $"create invite server={serverUrl} folder={folderId}");
                // Arguments are the folder, this device's id and name, a fixed numeric value, the
                // optional email, a null, the token, and the role converted to its wire form.
                var result = await inviteService.CreateInviteAsync(
                    folderId,
                    _deviceId,
                    deviceName,
                    10080,
                    email,
                    null,
                    accessToken,
                    ContactFolderVocabulary.ToShareableWireRole(role));
                if (!IsCurrent()) return;

                if (!result.IsSuccess || result.Value is null)
                {
                    // The server's message is preferred; otherwise the failure enum's name becomes
                    // the user-visible reason.
                    var failure = result.ErrorMessage ?? result.FailureReason.ToString();
                    InviteCreateButton.IsEnabled = true;
                    InviteEmailStatusText.Text = Loc.TF("Main_InviteCreateFailed", failure);
                    InviteEmailStatusText.IsVisible = true;

                    // The reason code is bounded before it reaches telemetry, and the fingerprint
                    // tag pairs it with the failure reason.
                    var code = InviteService.BoundedTelemetryCode(result.ReasonCode ?? result.FailureReason.ToString());
                    DiagLog.Notice(
                        "INVITE",
                        $"create refused reason={result.FailureReason} code={code}",
                        new[] { "invite-create-refused", InviteCreateRefusal.FingerprintCode(result.FailureReason, code) });

                    // Auth rejection and folder access or not-found failures get their own
                    // localized toast. Owner-recipient refusal mirrors the local self-check into
                    // the status text, and anything else logs and toasts the raw failure text.
                    if (result.FailureReason == InviteFailureReason.AuthRejected)
                    {
                        var message = Loc.T("Main_InviteDeviceRevoked");
                        AppendUserLog(message);
                        ShowToast(Loc.T("Main_ToastTitle_Invite"), message);
                    }
                    else if (result.FailureReason == InviteFailureReason.FolderAccessDenied
                        || result.FailureReason == InviteFailureReason.FolderNotFound)
                    {
                        var message = Loc.T("Main_InviteFolderAccessDenied");
                        AppendUserLog(message);
                        ShowToast(Loc.T("Main_ToastTitle_Invite"), message);
                    }
                    else if (result.FailureReason == InviteFailureReason.InviteRecipientIsOwner)
                    {
                        var message = Loc.T("Main_InviteRecipientIsSelf");
                        InviteEmailStatusText.Text = message;
                        InviteEmailStatusText.IsVisible = true;
                        ShowToast(Loc.T("Main_ToastTitle_Invite"), message);
                    }
                    else
                    {
                        AppendUserLog($"Failed to create invite: {failure}");
                        ShowToast(Loc.T("Main_ToastTitle_Invite"), Loc.TF("Main_InviteCreateFailed", failure));
                    }
                    return;
                }

                var invite = result.Value;
                // The overlay is hidden only on success, so after a refusal it stays open with its
                // status text.
                InviteEmailOverlay.IsVisible = false;
                DiagLog.Ok("INVITE", $"created invite={invite.InviteId}");
                Funnel.Event("first_value_done", "kind=c");

                // The wrap secret, if any, is only folded into the join URL; the invite already
                // exists either way.
                var wrapSecret = await TryUploadInviteEnvelopeAsync(inviteService, folderId, invite, accessToken);
                if (!IsCurrent()) return;
                var joinUrl = AppendWrapSecretToJoinUrl(invite.JoinUrl, wrapSecret);
                // The lease is released before the refresh and the modal dialog, so the folder
                // stops showing as busy while the user looks at the link.
                lease.Dispose();
                ApplyFolderOperationStates();

                // The outgoing view is refreshed both before and after the dialog, because the
                // dialog can revoke the invite.
                await RefreshOutgoingInvitationFolderAsync(folderId).ConfigureAwait(true);
                if (!IsCurrent()) return;

                // WindowClosed stays the result if the dialog throws, so the toast logic below
                // still runs.
                var dialogResult = InviteDialogResult.WindowClosed;
                var copiedExplicitly = false;
                try
                {
                    var qrImage = QrCodeGenerator.GenerateQrCode(joinUrl, 8);
                    var dialog = new InviteDialog();
                    // The handler writes the captured local, letting the copied-toast decision
                    // tell an explicit copy apart from a plain close.
                    dialog.LinkCopySucceeded += () => copiedExplicitly = true;
                    if (addContactFraming)
                        dialog.Title = Loc.T("Main_InviteAddContactTitle");
                    dialog.SetGrantedRole(role);
                    dialog.SetEmailStatus(email, invite.EmailSent, invite.EmailPending);
                    dialog.SetInviteData(qrImage, joinUrl, invite.ExpiresAtUtc, invite.InviteId, apiBaseUrl, string.Empty, invite.ShortCode, accessToken);
                    await dialog.ShowDialog(this);
                    if (!IsCurrent()) return;
                    dialogResult = dialog.Result;
                }
                catch (Exception ex)
                {
                    AppendLog($"QR dialog error: {ex.Message}");
                }
                if (!IsCurrent()) return;

                await RefreshOutgoingInvitationFolderAsync(folderId).ConfigureAwait(true);
                if (!IsCurrent()) return;

                var showCopiedToast = InviteDialogResultPolicy.ShouldShowCopiedToast(dialogResult, copiedExplicitly);
                // For example, no email and a closed window gives linkReady true. An email that
                // was neither sent nor pending gives false, and Revoked or Cancelled always gives
                // false.
                var dismissed = dialogResult is InviteDialogResult.Revoked or InviteDialogResult.Cancelled;
                var linkReady = !dismissed
                    && (string.IsNullOrWhiteSpace(email) || invite.EmailSent || invite.EmailPending);
                // The toast text depends on plan state, link readiness, the copy, delivery, and
                // whether the caller bills the folder; a null result shows no toast.
                var toast = PendingMembershipActivationPolicy.LinkInviteToast(
                    _planState,
                    linkReady,
                    showCopiedToast,
                    !string.IsNullOrWhiteSpace(email) && invite.EmailSent,
                    PendingMembershipActivationPolicy.CallerBillsFolder(_contactStore.Current.Folders, folderId, _verifiedUserId));
                if (toast != null)
                    ShowToast(Loc.T("Main_ToastTitle_Invite"), toast);

                // A new-link request reopens the overlay with the same folder, framing and role,
                // and refills the email so the user can create again at once.
                if (dialogResult == InviteDialogResult.NewLinkRequested)
                {
                    OpenInviteOverlayForFolderWithRole(folderId, addContactFraming, role);
                    InviteEmailTextBox.Text = email ?? string.Empty;
                }

                // There are three delivery cases: sent, still pending, or failed. Only the failed
                // case also raises the undelivered toast below.
                var emailNote = email == null
                    ? string.Empty
                    : invite.EmailSent
                        ? $" Invite sent to {email}."
                        : invite.EmailPending
                            ? $" Still sending to {email} — copy the link from the invite window if you'd rather share it yourself."
                            : $" Couldn't email {email} — copy the link from the invite window to share it manually.";
                if (email != null && !invite.EmailSent && !invite.EmailPending)
                    ShowToast(Loc.T("Main_ToastTitle_Invite"), Loc.TF("Main_InviteEmailUndelivered", email));

                var copyNote = showCopiedToast ? " Link copied to clipboard." : " Link ready to share.";
                AppendUserLog($"Invite created. Expires at {invite.ExpiresAtUtc:u}.{copyNote}{emailNote}");
            }
            catch (Exception ex)
            {
                // Only the exception's type name is logged, not its message.
                DiagLog.Warn("INVITE", $"Invite creation interrupted ({ex.GetType().Name}).");
                if (IsCurrent())
                {
                    InviteEmailStatusText.Text = Loc.T("FolderOperation_Failed");
                    InviteEmailStatusText.IsVisible = true;
                }
            }
        }
        finally
        {
            _inviteCreateInFlight = false;
            lease.Dispose();
            // The button is re-enabled only when both context and generation still match, while
            // folder states are reapplied whenever the context matches.
            if (IsCurrentTransferContext(context))
            {
                if (generation == _inviteScenarioGeneration)
                    InviteCreateButton.IsEnabled = true;
                ApplyFolderOperationStates();
            }
        }
    }
}
