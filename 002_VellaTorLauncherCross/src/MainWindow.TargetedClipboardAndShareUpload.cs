/*
 * Runs the send screen's clipboard and share-link actions: it captures a clipboard snapshot, sends
 * a snapshot to one chosen device, turns relay failure reasons into localized text, and uploads or
 * revokes share links. Before each await, a flow records a marker: a draft revision, a clipboard
 * generation, an upload attempt or a transfer context. After the await it checks that marker and
 * _isClosing again, and drops the result if either has moved on. Targeted sends share
 * _targetedClipboardSendCts. A new operation cancels the previous source, and each send clears the
 * field only while it still holds that send's own source. Share-link exceptions go through
 * ShareUploadFailureReport into breadcrumbs or tagged notices.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Core.Transfers;
using VellaTor.Core.Clipboard;
using VellaTor.Core.Localization;
using Avalonia.Media;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Core.Diagnostics;
using VellaTor.Core;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
    {
        /// <summary>
        /// Steps run in a fixed order: reserve a draft revision, start a clipboard generation
        /// (which also cancels any running targeted send), read the clipboard, then commit to the
        /// view only while the revision, the generation and the open window all still hold.
        /// </summary>
        private async Task CaptureSendClipboardSnapshotAsync()
        {
            // A negative revision means the view declined to start a capture, so the method
            // returns before a generation is taken or a send is cancelled.
            long draftRevision = _manualSendView.BeginClipboardCapture();
            if (draftRevision < 0)
                return;
            // Because this cancels the targeted send's token source, taking a new snapshot also
            // interrupts a send of the previous one.
            long generation = BeginTargetedClipboardOperation();
            var diagnostics = new ManualCaptureDiagnostics();
            // GetTopLevel returns null when the window is not attached to a top level, and the
            // clipboard itself can also be null; either case takes the unavailable path.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null)
            {
                diagnostics.CompleteUnavailable();
                // This early return is outside the try, so the diagnostics line is written here
                // rather than by the finally block below.
                DiagLog.Write("[SEND] " + diagnostics.Format());
                if (IsCurrentTargetedClipboardOperation(generation) && !_isClosing
                    && _manualSendView.IsCurrentClipboardCapture(draftRevision))
                    _manualSendView.SetClipboardSnapshotFailed(Loc.T("Send_ClipboardUnavailable"), true, "Send_ClipboardUnavailable");
                return;
            }
            try
            {
                // The predicate repeats the same three checks used after the await, so the service
                // can ask during the capture whether the result is still wanted.
                var captureOutcome = await ClipboardSyncService.CaptureLocalBundleAsync(
                    clipboard,
                    () => IsCurrentTargetedClipboardOperation(generation) && !_isClosing
                        && _manualSendView.IsCurrentClipboardCapture(draftRevision),
                    diagnostics);
                var capturedBundle = captureOutcome?.Bundle;
                // The capture may have been superseded by a newer capture, cancelled, or overtaken
                // by the window closing; the bundle is disposed here because nothing else will
                // take it.
                if (!IsCurrentTargetedClipboardOperation(generation) || _isClosing
                    || !_manualSendView.IsCurrentClipboardCapture(draftRevision))
                {
                    capturedBundle?.Dispose();
                    diagnostics.Advance(ManualCaptureStage.UiCommit);
                    diagnostics.CompleteCanceled();
                    return;
                }
                // A null bundle and a snapshot that holds only blank text both count as empty.
                // They are shown as a notice with isError false, not as a failure.
                if (capturedBundle is null || ClipboardSharingPolicy.IsBlankTextSnapshot(capturedBundle))
                {
                    capturedBundle?.Dispose();
                    diagnostics.CompleteEmpty();
                    _manualSendView.SetClipboardSnapshotFailed(
                        Loc.T("Send_ClipboardEmpty"),
                        isError: false,
                        resourceKey: "Send_ClipboardEmpty");
                    return;
                }

                // A new successful snapshot may never inherit, retry or replace the previous
                // snapshot's in-flight or interrupted operation.
                _pendingTargetedClipboardSend = null;
                _targetedClipboardClientEventId = null;
                diagnostics.Advance(ManualCaptureStage.UiCommit);
                // Once the bundle reaches the view it is not disposed here; the Dispose calls
                // above cover only bundles that never reach it. captureOutcome cannot be null here
                // because capturedBundle came from it.
                _manualSendView.SetClipboardSnapshot(capturedBundle, captureOutcome!.RichWasDiscarded);
                diagnostics.CompleteSuccess();
            }
            catch (Exception ex)
            {
                // Unlike the unavailable and empty paths, this failure is painted without a
                // resource key, using the text chosen by ClipboardCaptureFailureText.
                diagnostics.CompleteException(ex);
                DiagLog.Warn("SEND", "clipboard snapshot rejected: " + ClipboardSyncService.FormatExceptionForLog(ex));
                if (IsCurrentTargetedClipboardOperation(generation) && !_isClosing
                    && _manualSendView.IsCurrentClipboardCapture(draftRevision))
                    _manualSendView.SetClipboardSnapshotFailed(ClipboardCaptureFailureText(ex), isError: true);
            }
            finally
            {
                // Runs on every path through the try, including the canceled and empty returns, so
                // each capture logs exactly one diagnostics line here.
                DiagLog.Write("[SEND] " + diagnostics.Format());
            }
        }

        /// <summary>Distinguishes "too big even as plain text" from genuine capture failures.</summary>
        internal static string ClipboardCaptureFailureText(Exception ex)
        {
            // A ClipboardBundleTooLargeException fills the too-large text with its LimitBytes as
            // formatted by RelayTransferLimits.Describe; every other exception type gets the
            // generic capture-failed text.
            if (ex is ClipboardBundleTooLargeException tooLarge)
                return Loc.TF("Send_ClipboardTooLarge", RelayTransferLimits.Describe(tooLarge.LimitBytes));
            return Loc.T("Send_ClipboardCaptureFailed");
        }

        /// <summary>
        /// The generation moves before the token is cancelled. When the running send reaches its
        /// handlers, its generation is already stale, so it leaves the view for the new operation.
        /// </summary>
        private long BeginTargetedClipboardOperation()
        {
            long generation = _targetedClipboardGeneration.Begin();
            _targetedClipboardSendCts?.Cancel();
            return generation;
        }

        /// <summary>
        /// The view shows a cancelled state only when a send source exists, the manual operation is
        /// Clipboard and the view reports a send in flight. The contact send's lease is retired and
        /// the generation is moved in every case.
        /// </summary>
        private void CancelTargetedClipboardOperation()
        {
            bool activeClipboardSend = _targetedClipboardSendCts is not null
                && _manualSendOperation == ManualSendOperation.Clipboard
                && _manualSendView.IsSendInFlight;
            _targetedClipboardGeneration.Begin();
            _targetedClipboardSendCts?.Cancel();
            _pendingContactClipboardSend?.SendLease.Retire();
            _pendingContactClipboardSend = null;
            if (!activeClipboardSend || _isClosing) return;
            _manualSendOperation = ManualSendOperation.None;
            // Retry is not offered after an explicit cancel. The state is kept for the next return
            // to the Send screen only when the user is currently on another route.
            _manualSendView.SetSendCancelled(
                Loc.T("Send_ClipboardCancelled"),
                canRetry: false,
                preserveOnNextReturn: !string.Equals(Shell.CurrentRoute, SendRoute, StringComparison.Ordinal));
            ShowToast(
                Loc.T("Main_ToastTitle_Send"),
                Loc.T("Send_ClipboardCancelled"));
        }

        /// <summary>
        /// Every await in the clipboard flows is followed by this check, and a result whose
        /// generation is no longer current is never painted.
        /// </summary>
        private bool IsCurrentTargetedClipboardOperation(long generation)
        {
            return _targetedClipboardGeneration.IsCurrent(generation);
        }

        /// <summary>
        /// A request that is already stale when it arrives returns before it creates a token
        /// source, so it can cancel nothing.
        /// </summary>
        private async Task SendTargetedClipboardAsync(TargetedClipboardSendRequest request, string clientEventId, long generation)
        {
            if (!IsCurrentTargetedClipboardOperation(generation) || _isClosing) return;
            var operationCts = new CancellationTokenSource();
            // The swap is atomic, so only one source is published at a time; the source it
            // replaces is cancelled, which stops an earlier send still running under the same
            // generation.
            var previousCts = Interlocked.Exchange(ref _targetedClipboardSendCts, operationCts);
            previousCts?.Cancel();
            var cancellationToken = operationCts.Token;
            // CancellationTokenSource.Cancel runs registered callbacks synchronously, so the
            // generation and closing state are checked again before anything is painted.
            if (!IsCurrentTargetedClipboardOperation(generation) || _isClosing)
            {
                operationCts.Dispose();
                // CompareExchange clears the field only if it still holds this operation's source
                // and leaves a newer operation's source alone.
                Interlocked.CompareExchange(ref _targetedClipboardSendCts, null, operationCts);
                return;
            }
            _sendPanelTransferId = null;
            // From this point the outcome reflects clipboard delivery; a failure paints the
            // clipboard failure with Retry, never a generic Send one.
            _manualSendView.SetSendInProgress(Loc.TF("Send_SendingClipboardTo", request.TargetDisplayName), false);
            try
            {
                var result = await _clipboardSync.PublishSnapshotToDeviceAsync(
                    request.Bundle,
                    request.TargetDeviceId,
                    clientEventId,
                    cancellationToken,
                    request.Comment);
                // A stale result returns without painting and without clearing the pending send or
                // the client event id.
                if (!IsCurrentTargetedClipboardOperation(generation) || _isClosing) return;
                if (result.Succeeded)
                {
                    _manualSendOperation = ManualSendOperation.None;
                    _pendingTargetedClipboardSend = null;
                    _targetedClipboardClientEventId = null;
                    // Flags are applied in priority order. For example, queuedWhileOffline true
                    // wins over wasPlainTextFallback true, and the offline text is shown.
                    var message = TargetedClipboardSuccessMessage(
                        result.WasPlainTextFallback,
                        result.WasFormatUnconfirmed,
                        request.TargetDisplayName,
                        result.QueuedWhileOffline,
                        result.DeliveredForManualCopy);
                    // A relay that dropped the comment also turns off own-comment support for
                    // later sends, by clearing the cached capability and hiding the option.
                    if (result.CommentDroppedByRelay)
                    {
                        _ownClipboardCommentCapability = null;
                        _manualSendView.SetOwnClipboardCommentsAvailable(false);
                    }
                    // The relay-dropped note takes priority over the not-shown note; without
                    // either flag the bare success message is shown.
                    _manualSendView.SetSendCompleted(result.CommentDroppedByRelay
                        ? message + " " + Loc.T("Send_ClipboardCommentDroppedByRelay")
                        : result.CommentNotShown
                            ? message + " " + Loc.TF("Send_ClipboardCommentNotShown", request.TargetDisplayName)
                            : message);
                }
                else
                {
                    // The failure text and the choice of a Retry button both come from the reason
                    // string reported by the publish call.
                    var (message, showRetry) = DescribeTargetedClipboardFailure(result.FailureReason);
                    _manualSendView.SetSendFailed(message, showRetry, danger: true);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // This branch paints only when the token was cancelled while the generation stayed
                // current. The explicit cancel and a new capture move the generation first, so
                // those cases skip it; here Retry is offered.
                if (IsCurrentTargetedClipboardOperation(generation) && !_isClosing)
                {
                    _manualSendView.SetSendCancelled(
                        Loc.T("Send_ClipboardCancelled"),
                        canRetry: true,
                        preserveOnNextReturn: false);
                }
            }
            catch (Exception ex)
            {
                DiagLog.Warn("SEND", "targeted clipboard send failed: " + ClipboardSyncService.FormatExceptionForLog(ex));
                // Other exceptions, including a cancellation that did not come from this token,
                // are logged and shown as a retryable clipboard failure.
                if (IsCurrentTargetedClipboardOperation(generation) && !_isClosing)
                    _manualSendView.SetSendFailed(
                        Loc.T("Send_ClipboardSendFailed"),
                        canRetry: true,
                        danger: true);
            }
            finally
            {
                // The field is released before the source is disposed, so a new operation never
                // finds a disposed source there.
                Interlocked.CompareExchange(ref _targetedClipboardSendCts, null, operationCts);
                operationCts.Dispose();
            }
        }

        /// <summary>Captures the devices that block account clipboard encryption now and renders
        /// the failure text for the given reason later.</summary>
        private Func<string> TargetedClipboardFailureRenderer(string? reason)
        {
            // The list of blocking devices is built now from the current targets, but the
            // localized text is looked up only when the returned function is called. For example,
            // reason "account_e2e_unavailable" with two blocking devices gives the devices-blocked
            // text listing both names, joined by ", ".
            var blocking = TargetedClipboardFailurePolicy.DevicesBlockingAccountE2e(_manualTransferTargets.Select(device =>
                new ClipboardCapability(device.DeviceName, device.ClipboardEnabled,
                    device.ClipboardE2eReady, device.ClipboardE2eSupported)));
            var blockedByNamedDevice = blocking.Count > 0
                && string.Equals(reason, "account_e2e_unavailable", StringComparison.Ordinal);
            return () => blockedByNamedDevice
                ? Loc.TF("Send_ClipboardE2EBlockedByDevices", string.Join(", ", blocking))
                : TargetedClipboardFailureMessage(reason);
        }

        private (string message, bool showRetry) DescribeTargetedClipboardFailure(string? reason)
        {
            // Same device check as TargetedClipboardFailureRenderer, but evaluated at once. The
            // retry decision also takes into account whether named devices are blocking.
            var blocking = TargetedClipboardFailurePolicy.DevicesBlockingAccountE2e(_manualTransferTargets.Select(device =>
                new ClipboardCapability(device.DeviceName, device.ClipboardEnabled, device.ClipboardE2eReady, device.ClipboardE2eSupported)));
            var blockedByNamedDevice = blocking.Count > 0
                && string.Equals(reason, "account_e2e_unavailable", StringComparison.Ordinal);
            return (blockedByNamedDevice
                ? Loc.TF("Send_ClipboardE2EBlockedByDevices", string.Join(", ", blocking))
                : TargetedClipboardFailureMessage(reason),
                TargetedClipboardFailurePolicy.AllowsRetry(reason, blockedByNamedDevice));
        }

        /// <summary>
        /// Success line, explicitly distinguishing a recipient that took the image through the
        /// plain-text safety downgrade from a full rich clipboard send.
        /// </summary>
        internal static string TargetedClipboardSuccessMessage(bool wasPlainTextFallback, string targetDisplayName)
            => TargetedClipboardSuccessMessage(wasPlainTextFallback, false, targetDisplayName);

        /// <summary>
        /// Key priority: queued offline, then delivered for manual copy, then plain-text fallback,
        /// then format unconfirmed, then plain success. The target's display name fills every
        /// variant.
        /// </summary>
        internal static string TargetedClipboardSuccessMessage(bool wasPlainTextFallback,
            bool wasFormatUnconfirmed, string targetDisplayName, bool queuedWhileOffline = false,
            bool deliveredForManualCopy = false)
            => Loc.TF(queuedWhileOffline ? "Send_ClipboardSentOfflineTo"
                : deliveredForManualCopy ? "Send_ClipboardSentMobileTo"
                : wasPlainTextFallback ? "Send_ClipboardSentToPlainText"
                : wasFormatUnconfirmed ? "Send_ClipboardFormatUnconfirmed"
                : "Send_ClipboardSentTo", targetDisplayName);

        internal static string TargetedClipboardFailureMessage(string? reason)
        {
            // Arms are tested top to bottom. The named reasons and null match first; reason!
            // cannot be null in the policy arms because the null arm precedes them. The last three
            // literal reasons are reached only if neither policy check claims them, and any other
            // string gets the generic send-failed text.
            return reason switch
            {
                "authentication_required" => Loc.T("Send_ClipboardSignInRequired"),
                "account_identity_unavailable" => Loc.T("Send_ClipboardAccountUnavailable"),
                "account_e2e_unavailable" => Loc.T("Send_ClipboardE2EUnavailable"),
                "sender_key_store_unavailable" => Loc.T("Send_ClipboardKeyStoreUnavailable"),
                "account_key_envelope_pending" => Loc.T("Send_ClipboardKeyEnvelopePending"),
                "account_e2e_policy_unavailable" => Loc.T("Send_ClipboardPolicyUnavailable"),
                "account_e2e_policy_auth_required" => Loc.T("Send_ClipboardSignInRequired"),
                "account_e2e_policy_invalid" => Loc.T("Send_ClipboardPolicyInvalid"),
                "account_e2e_policy_timeout" => Loc.T("Send_ClipboardPolicyTimeout"),
                "account_e2e_policy_unreachable" => Loc.T("Send_ClipboardPolicyUnreachable"),
                "target_e2e_incompatible" => Loc.T("Send_ClipboardTargetIncompatible"),
                "apply_unconfirmed" => Loc.T("Send_ClipboardApplyUnconfirmed"),
                "target_never_confirmed" => Loc.T("Send_ClipboardTargetNeverConfirmed"),
                "clipboard_disabled" or "http_409_clipboard_disabled"
                    => Loc.T("Send_ClipboardSenderDisabled"),
                "target_skipped_clipboard" => Loc.T("Send_ClipboardTargetSkipped"),
                "target_unsupported_format" => Loc.T("Send_ClipboardTargetUnsupportedFormat"),
                "delivery_status_unavailable" or "operation_id_conflict"
                    => Loc.T("Send_ClipboardSendFailed"),
                null => Loc.T("Send_ClipboardSendFailed"),
                _ when TargetedClipboardFailurePolicy.PermanentTargetReasons.Contains(reason!) => Loc.T("Send_ClipboardTargetUnavailable"),
                _ when TargetedClipboardFailurePolicy.IsPermanentHttpRefusal(reason) => Loc.T("Send_ClipboardSendRefused"),
                "clipboard_snapshot_cleared" => Loc.T("Send_ClipboardTakeAgain"),
                "note_too_long" => Loc.T("Send_ShortenComment"),
                "server_url_invalid" => Loc.T("Main_ServerUrlInvalid"),
                _ => Loc.T("Send_ClipboardSendFailed"),
            };
        }

        private async Task StartInlineShareLinkUploadAsync(ShareUploadRequest? retry = null)
        {
            // Links cover a single file, so a multi-file selection fails at once, with retry off
            // and danger on.
            if (_manualSendView.SelectedFiles.Count > 1)
            {
                _manualSendView.SetSendFailed(Loc.T("Send_BatchLinkUnavailable"), false, true);
                return;
            }
            // A retry reuses its stored request. A new request reads the UI, trimming the server
            // URL and removing every trailing '/', so "x//" becomes "x".
            var request = retry ?? new ShareUploadRequest(
                (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'),
                _manualSendView.SelectedFilePath ?? string.Empty,
                _manualSendView.SelectedLinkEmail,
                _manualSendView.SelectedLinkExpiryHours,
                _manualSendView.Draft.Note.Text,
                true);
            // Retries repaint the composer only when the draft still matches the request.
            var paintComposer = retry is null || MatchesShareUploadDraft(request);
            // Two uploads never run at once. The composer's in-flight state blocks a new upload
            // only when this attempt would paint the composer.
            if (_uploadInProgress || (paintComposer && _manualSendView.IsSendInFlight))
            {
                ShowToast(Loc.T("Main_ToastTitle_Link"), Loc.T("Send_UploadAlreadyRunning"));
                return;
            }
            var filePath = request.FilePath;
            // These preflight checks run before an attempt number is taken, so a missing file or a
            // server value that is not an absolute URI fails without starting an upload.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                ReportShareLinkPreflightFailure(request, paintComposer, Loc.T("Main_FileNoLongerAvailable"));
                return;
            }
            var serverUrl = request.ServerUrl;
            if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
            {
                ReportShareLinkPreflightFailure(request, paintComposer, Loc.T("Main_ServerUrlInvalid"));
                return;
            }
            var recipientEmail = request.RecipientEmail;
            var expiryHours = request.ExpiryHours;
            // A zero attempt means no upload was started. Otherwise the number ties every later UI
            // update to this attempt.
            var attempt = BeginShareUpload(request, paintComposer);
            if (attempt == 0)
                return;
            var progress = ShareUploadProgress(attempt);
            try
            {
                var outcome = await _shareLinkCoordinator!.UploadAsync(
                    serverUrl,
                    filePath,
                    recipientEmail,
                    expiryHours,
                    progress,
                    request.NoteText);
                // A result for an attempt that is no longer current is dropped without any UI
                // change.
                if (!IsCurrentShareUpload(attempt)) return;
                // An ended lifecycle and a cancellation both just reset the upload UI, with no
                // failure shown.
                if (outcome.LifecycleEnded)
                {
                    CancelShareUploadUi(attempt);
                    return;
                }
                if (outcome.Cancelled)
                {
                    CancelShareUploadUi(attempt);
                    return;
                }
                // A missing session and an HTTP 401 are handled alike: a retryable failure plus
                // the session-expired banner.
                if (outcome.NoSession || outcome.Status == HttpStatusCode.Unauthorized)
                {
                    FailShareUploadUi(attempt, Loc.T("Main_SessionExpiredCreateLink"), showRetry: true);
                    SetSessionExpiredBannerVisible(true);
                    return;
                }
                // The coordinator refused to upload because an earlier attempt for this file was
                // never confirmed. The user gets a retryable failure and telemetry gets a notice.
                if (outcome.PriorAttemptUnconfirmed)
                {
                    FailShareUploadUi(attempt, Loc.T("Main_ShareLinkPriorAttemptUnconfirmed"), showRetry: true);
                    Telemetry.CaptureNotice(
                        "Share-link upload blocked: an earlier attempt for this file was never confirmed",
                        "sharelink", "sharelink-prior-attempt-unconfirmed");
                    return;
                }
                // No request went out because the local retry identity could not be read, as the
                // log line records.
                if (outcome.RetryStateUnavailable)
                {
                    FailShareUploadUi(attempt, Loc.T("Main_ShareLinkLocalStateUnavailable"), showRetry: true);
                    DiagLog.Fail("SHARELINK", "POST", "local retry identity unavailable; no request was sent");
                    Telemetry.CaptureNotice("Share-link upload blocked: the local retry-intent store is unavailable", "sharelink", "sharelink-retry-intent-unavailable");
                    return;
                }
                var link = outcome.Link;
                // With no link, the text, the Retry choice and the pill text all come from the
                // same status, body and no-response triple, and the failure is recorded.
                if (link is null)
                {
                    FailShareUploadUi(attempt,
                        ShareLinkUploadPresentation.Failure(outcome.Status, outcome.Body, outcome.NoResponse),
                        ShareLinkUploadPresentation.AllowsRetry(outcome.Status, outcome.Body, outcome.NoResponse),
                        ShareLinkUploadPresentation.PillFailure(outcome.Status, outcome.Body, outcome.NoResponse));
                    ShareLinkUploadPresentation.RecordFailure(outcome.Status, outcome.Body, outcome.NoResponse);
                    return;
                }

                // The manual operation is reset only for attempts that paint the composer, so a
                // background retry leaves a newer draft's state alone.
                if (paintComposer)
                    _manualSendOperation = ManualSendOperation.None;
                // The public URL is built from the server URL, the link token and the link's E2E
                // fragment.
                var shareUrl = PublicShareLinkUrl.Format(serverUrl, link.Token, link.E2eFragment);
                var localRecoverySaved = outcome.LocalRecoverySaved;
                var summary = new ShareLinkSummaryViewModel
                {
                    Id = link.Id,
                    FileName = link.OriginalFileName,
                    SizeBytes = link.SizeBytes,
                    RecipientLabel = string.IsNullOrWhiteSpace(link.RecipientEmail)
                        ? Loc.T("Main_ShareLinkPublic")
                        : Loc.TF("Main_ShareLinkTo", link.RecipientEmail),
                    IsActive = true,
                    // The refresh below fills in the real download and open counts.
                    StatsText = Loc.TF("Main_ShareLinkStats", 0, 0),
                    MetaText = Loc.TF("Main_ShareLinkMeta",
                        LauncherHelpers.FormatTimeAgo(link.CreatedAtUtc),
                        Loc.TF("Main_ShareLinkExpires",
                            LauncherHelpers.FormatDuration(link.ExpiresAtUtc - DateTimeOffset.UtcNow))),
                    Url = shareUrl,
                    SourcePath = filePath,
                };
                if (paintComposer)
                    _manualSendView.SetShareLinkResult(summary, shareUrl);

                // With a recipient, the link is handed to the mail client as a draft; nothing is
                // sent without the user.
                var emailDraftOpened = false;
                // Opening the mail draft goes through the shell. A failure to open it is logged
                // and leaves emailDraftOpened false, which changes the toast wording but not the
                // upload result.
                if (!string.IsNullOrWhiteSpace(recipientEmail))
                {
                    try { Process.Start(new ProcessStartInfo(ShareLinkEmailDraft.CreateMailToUri(recipientEmail, shareUrl).AbsoluteUri) { UseShellExecute = true }); emailDraftOpened = true; }
                    catch (Exception) { DiagLog.Fail("SHARELINK", "email-draft", "could not open the recipient email draft"); }
                }
                // With no recipient there is no email line in the toast; otherwise the toast says
                // whether the draft opened.
                var emailDraftMessage = string.IsNullOrWhiteSpace(recipientEmail)
                    ? null
                    : Loc.T(emailDraftOpened ? "Main_ShareLinkEmailDraftOpened" : "Main_ShareLinkEmailDraftOpenFailed");
                // UI order: show the created link, complete the attempt, refresh the list, and
                // only then toast, if the attempt is still current and the pill still shows this
                // link.
                ApplyShareLinkCreatedUi(link, serverUrl, string.Empty);
                CompleteShareUploadUi(attempt, link.Id);
                await RefreshShareLinksAsync();
                // Pill feedback stays tied to the attempt's own link.
                if (IsCurrentShareUpload(attempt) && _uploadPillLinkId == link.Id)
                    ShowToast(Loc.T("Main_ToastTitle_Link"), ShareLinkReadyToast(emailDraftMessage, link, localRecoverySaved, AdvertiseFinishedLinkOnPill()));
            }
            catch (OperationCanceledException)
            {
                // Any cancellation thrown inside the try, including from the list refresh, ends in
                // CancelShareUploadUi for this attempt.
                CancelShareUploadUi(attempt);
            }
            catch (Exception ex)
            {
                if (!IsCurrentShareUpload(attempt)) return;
                // When no upload is in progress any more, the exception came after the attempt
                // completed, from the refresh, so it is only logged and the successful result
                // stays on screen.
                if (!_uploadInProgress)
                {
                    DiagLog.Fail("SHARELINK", "refresh", "post-upload refresh failed", ex);
                    return;
                }
                // Otherwise the upload itself failed. The text names the file's name only, not its
                // full path, and Retry is offered.
                FailShareUploadUi(attempt, SendFailureText.For(ex, Path.GetFileName(filePath)), showRetry: true);
                ReportShareUploadFailure(ex);
            }
        }

        /// <summary>Logs a share-link POST exception and routes it to telemetry: a local refusal
        /// becomes a breadcrumb, everything else a notice.</summary>
        internal static void ReportShareUploadFailure(Exception ex)
        {
            // The cause and type chain are always logged first; only the telemetry route depends
            // on the report's Tags.
            DiagLog.Write("[SHARELINK] POST result=notice exception cause=" + SendFailureText.CauseClass(ex) + " types=" + SendFailureText.TypeChain(ex));
            var plan = ShareUploadFailureReport(ex);
            if (plan.Tags is null)
                Telemetry.AddBreadcrumb(plan.Message, "sharelink");
            else
                Telemetry.CaptureNotice(plan.Message, "sharelink", plan.Tags);
        }

        /// <summary>The share-link POST's telemetry routing: an unreadable or oversized local file
        /// is only logged, a full local disk, network and other errors become tagged notices.</summary>
        internal static (string Message, string[]? Tags) ShareUploadFailureReport(Exception ex)
        {
            // For example, cause "too_large" returns the refused-locally message with null tags,
            // which becomes a breadcrumb. Cause "network" returns the could-not-reach message with
            // three tags, which becomes a notice.
            var cause = SendFailureText.CauseClass(ex);
            var types = SendFailureText.TypeChain(ex);
            if (cause == "local_unreadable" || cause == "too_large")
                return ($"Share-link upload refused locally ({cause}, {types})", null);
            if (cause == "local_disk_full")
                return ("Share-link upload failed: local scratch disk is full (" + types + ")",
                    new[] { "sharelink-upload-exception", cause, types });
            return (cause == "network"
                    ? "Share-link upload could not reach the server (" + types + ")"
                    : "Share-link upload failed unexpectedly (" + types + ")",
                new[] { "sharelink-upload-exception", cause, types });
        }

        private void OnSendViewRevealShareFile(object? sender, ShareLinkSummaryViewModel vm)
        {
            // An empty source path and a failed reveal give the same file-no-longer-here toast.
            if (string.IsNullOrWhiteSpace(vm.SourcePath) || !FolderOpener.TryRevealInFolder(vm.SourcePath))
                ShowToast(Loc.T("Main_ToastTitle_Link"), Loc.T("Main_FileNoLongerHere"));
        }

        /// <summary>
        /// Revocation needs a link id and a server URL. The transfer context is captured before the
        /// confirmation prompt, and it is checked again with _isClosing after every await.
        /// </summary>
        private async void OnSendViewRevokeShareLink(object? sender, ShareLinkSummaryViewModel vm)
        {
            if (string.IsNullOrWhiteSpace(vm.Id)) return;
            var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
            if (string.IsNullOrWhiteSpace(serverUrl)) return;
            var linkId = vm.Id;
            var context = CaptureTransferContext();
            if (!await ConfirmShareLinkRevokeAsync(vm.FileName) || _isClosing || !IsCurrentTransferContext(context))
                return;
            try
            {
                var apiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
                // The bearer is resolved against the API base URL derived from the server URL,
                // while the revoke call itself is given the trimmed server URL.
                var bearer = await ResolveAccountBearerAsync(apiBaseUrl);
                if (_isClosing || !IsCurrentTransferContext(context)) return;
                var outcome = await _shareLinkCoordinator!.RevokeAsync(serverUrl, linkId, bearer);
                if (_isClosing || !IsCurrentTransferContext(context) || outcome.LifecycleEnded) return;
                if (outcome.NoSession)
                {
                    ShowToast(Loc.T("Main_ToastTitle_Relay"), Loc.T("Main_SignInToRevoke"));
                    return;
                }
                if (!outcome.Ok)
                {
                    // The HTTP status is shown as its number, for example 403.
                    ShowToast(Loc.T("Main_ToastTitle_Relay"), Loc.TF("Main_RevokeFailedHttp", (int)outcome.Status));
                    return;
                }
                // Only after a confirmed revoke: the relay card takes back the link's size, the
                // link is marked revoked locally, and usage is refreshed before the link list.
                ApplyShareLinkRevokedToRelayCard(vm.SizeBytes);
                ApplyConfirmedShareLinkRevocation(linkId);
                AppendUserLog($"[sharelink] revoked id={linkId} (send screen)");
                await RefreshRelayUsageAsync();
                if (_isClosing || !IsCurrentTransferContext(context)) return;
                await RefreshShareLinksAsync();
            }
            catch (Exception ex)
            {
                DiagLog.Fail("SHARELINK", "revoke", "exception", ex);
                if (_isClosing || !IsCurrentTransferContext(context)) return;
                // Exceptions are always logged, but the toast appears only while the window is
                // open and the context is unchanged.
                ShowToast(Loc.T("Main_ToastTitle_Relay"), Loc.TF("Main_RevokeError", SendFailureText.PlainCause(ex)));
            }
        }

        private event System.Action<PlanState>? PlanStateChanged;
    }
}
