using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Styling;
using VellaTor.Launcher.Cross.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using QRCoder;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using System.Runtime.CompilerServices;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Services.RemoteDesktop;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Core.Localization;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.ViewModels;
using System.Runtime.InteropServices;
using VellaTor.Core.Folders;
using VellaTor.Core.Crypto;
namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    private async void StartOverConfirmButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Every trailing '/' is removed, so a value ending in two slashes loses both, and the
        // later endpoint paths are joined without a doubled slash.
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            SetStartOverStatus("Main_ServerUrlInvalidCheckSettings".T());
            return;
        }
        var apiBase = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
        StartOverConfirmButton.IsEnabled = false;
        // The scope is taken before the generation is advanced and the agent stopped. Teardown
        // later receives this scope, not whatever is current by then.
        var accountScope = CaptureOutgoingAccountScope();

        string? serverToken = null;
        // A failed token lookup is logged and ends the flow before anything is stopped, so the
        // user can try again.
        try { serverToken = await ResolveAccountBearerAsync(apiBase); }
        catch (Exception ex)
        {
            DiagLog.Warn("ACCOUNT", $"could not resolve account session before reset: {ex.Message}");
            SetStartOverStatus("Main_ResetFailed".T());
            StartOverConfirmButton.IsEnabled = true;
            return;
        }

        SetStartOverStatus("Main_ResettingAccount".T());

        try
        {
            // Stop syncing BEFORE the server delete: otherwise an idle agent's next
            // sync cycle could immediately recreate the just-deleted folder.
            // The stop stays reversible while nothing is decided: a declined
            // reset resumes syncing with device and folders unchanged.
            AdvanceAccountGeneration();
            _accountTeardownInProgress = true;
            // Both values are read before StopAgent so they describe the state before stopping. A
            // declined reset restores them, and sync resumes only if it was running or about to
            // start.
            var resumeSyncAfterResetDecline = _folderRunner.IsRunning || _folderRunner.HasPendingStart;
            var resumeSyncUserStopped = _syncStoppedByUser;
            StopAgent();
            if (!string.IsNullOrWhiteSpace(serverToken))
            {
                AccountResetOutcome outcome;
                outcome = await new AccountResetClient(apiBase).ResetAsync(
                    serverToken,
                    AccountActionTimeoutPolicy.DestructiveCompletion);
                // These four outcomes mean the server did not reset the account. Any other outcome
                // falls through to analytics and local teardown.
                if (outcome is AccountResetOutcome.ServerUnreachable
                    or AccountResetOutcome.Failed
                    or AccountResetOutcome.OwnershipTransferRequired
                    or AccountResetOutcome.TimedOut)
                {
                    if (resumeSyncAfterResetDecline)
                    {
                        // The folders are intact: resume syncing so a declined
                        // reset is a true cancel instead of leaving the device
                        // silently unsynced.
                        _syncStoppedByUser = resumeSyncUserStopped;
                        StartAgentsForDiscoveredFolders(serverToken);
                    }
                    _accountTeardownInProgress = false;
                    // Only the four declined outcomes reach this switch, so the default arm covers
                    // Failed.
                    SetStartOverStatus(outcome switch
                    {
                        AccountResetOutcome.ServerUnreachable => "Main_CannotReachServer".T(),
                        AccountResetOutcome.TimedOut => "Main_AccountActionTimedOut".T(),
                        AccountResetOutcome.OwnershipTransferRequired => "Main_OwnershipTransferRequired".T(),
                        _ => "Main_ResetFailed".T(),
                    });
                    StartOverConfirmButton.IsEnabled = true;
                    return;
                }
            }

            // Capture and flush run before the account context is cleared, so the reset event is
            // still tied to the outgoing account.
            await ProductAnalytics.CaptureAndFlushAsync("account_reset");
            ProductAnalytics.ClearAccountContext();

            try
            {
                // The onboarding view is shown even when some local items could not be forgotten;
                // only the status text switches to the incomplete-cleanup message.
                var forgetFailures = await CompleteLocalAccountTeardownAndForgetIdAsync(accountScope);
                OnboardingSignInView.Reset(linkFirst: false, keepRequestedEmail: false);
                OnboardingSignInView.SetStatus(
                    (forgetFailures.Count > 0 ? "Main_AccountResetLocalCleanupIncomplete" : "Main_AccountResetStartFresh").T(),
                    isError: true);
                OnboardingEmailStep.IsVisible = true;
                SyncSignInViewProps(OnboardingSignInView);
                OnboardingOverlay.IsVisible = true;
            }
            catch (Exception ex)
            {
                // Name the local teardown failure and keep the device stopped.
                _accountTeardownInProgress = false;
                // Returning here skips the user-log line and the done dialog, since the local side
                // is not finished.
                ShowLocalCleanupFailureAfterServerAction("reset", ex);
                return;
            }
            AppendUserLog("Account reset (start over). Local sync state cleared; files on disk untouched.");
            ShowAccountActionDone("Main_AccountResetDoneTitle".T(), "Main_StartingOverBody".T());
        }
        catch
        {
            // Any exception from the server call, analytics or status updates ends here. The agent
            // stopped above is not restarted on this path, and the button is re-enabled so the
            // user can try again.
            _accountTeardownInProgress = false;
            SetStartOverStatus("Main_UnexpectedError".T());
            StartOverConfirmButton.IsEnabled = true;
        }
    }
    // ----- Share-link creation UI -------------------------------------
    private async Task CreateShareLinkAsync(string serverUrl, string filePath, string? recipientEmail, int expiresInHours)
    {
        // A zero id means no upload was started, and the UI is left untouched.
        var uploadId = BeginShareUpload(new ShareUploadRequest(serverUrl, filePath, recipientEmail, expiresInHours, null, false), false);
        if (uploadId == 0)
        {
            return;
        }
        var uploadProgress = ShareUploadProgress(uploadId);
        try
        {
            DiagLog.Step("SHARELINK", $"POST /share-links file={_uploadFileName} (background, resumable)");
            var outcome = await _shareLinkCoordinator.UploadAsync(
                serverUrl, filePath, recipientEmail, expiresInHours, uploadProgress);
            // Every await can outlive this upload; a result for an upload that is no longer
            // current must not touch the shared status text or pill.
            if (!IsCurrentShareUpload(uploadId)) return; // user moved on; stale result
            if (outcome.LifecycleEnded)
            {
                CancelShareUploadUi(uploadId);
                return;
            }
            if (outcome.Cancelled)
            {
                // Cancel is local-only: finalize the UI as cancelled, NOT as a
                // discard that removes the selection and the retry path.
                _uploadInProgress = false;
                HideUploadPill();
                ShareLinkStatusText.Text = "Main_UploadCancelled".T();
                ShareLinkStatusText.IsVisible = true;
                ShareLinkCreateButton.IsEnabled = true;
                DiagLog.Warn("SHARELINK", "background upload cancelled");
                return;
            }
            // A missing session and a 401 are handled the same way, by prompting sign-in; the
            // selection is kept rather than discarded.
            if (outcome.NoSession || outcome.Status == HttpStatusCode.Unauthorized)
            {
                // There is no usable account session at all (NoSession), or the
                // POST returned 401 — the session is dead. Hide the upload pill
                // and prompt for sign-in instead of discarding.
                _uploadInProgress = false;
                HideUploadPill();
                PromptSignInForShareLink("Main_SessionExpiredCreateLink".T());
                DiagLog.Warn("SHARELINK", outcome.NoSession
                    ? "no usable account session — prompting sign-in instead of POST"
                    : "POST still 401 after refresh — prompting sign-in");
                return;
            }
            // These blocked cases are checked before the Link null test because they carry no link
            // yet need their own wording and telemetry.
            if (outcome.PriorAttemptUnconfirmed)
            {
                // An earlier attempt for this file was never confirmed; its
                // preserved state blocks a fresh link, so the user retries it.
                _uploadInProgress = false;
                ShareLinkStatusText.Text = "Main_ShareLinkPriorAttemptUnconfirmed".T();
                ShareLinkStatusText.IsVisible = true;
                ShareLinkCreateButton.IsEnabled = true;
                ShowUploadPill(UploadPillState.Failed, 0, true);
                Telemetry.CaptureNotice("Share-link upload blocked: an earlier attempt for this file was never confirmed",
                    "sharelink", "sharelink-prior-attempt-unconfirmed");
                return;
            }
            if (outcome.RetryStateUnavailable)
            {
                _uploadInProgress = false;
                ShareLinkStatusText.Text = "Main_ShareLinkLocalStateUnavailable".T();
                ShareLinkStatusText.IsVisible = true;
                ShareLinkCreateButton.IsEnabled = true;
                ShowUploadPill(UploadPillState.Failed, 0, true);
                DiagLog.Fail("SHARELINK", "POST", "local retry identity unavailable; no request was sent");
                Telemetry.CaptureNotice("Share-link upload blocked: the local retry-intent store is unavailable",
                    "sharelink", "sharelink-retry-intent-unavailable");
                return;
            }
            var created = outcome.Link;
            if (created is null)
            {
                _uploadInProgress = false;
                // Retry permission, status text and pill text are all derived from the same
                // status, body and no-response triple, so they stay consistent.
                var retry = ShareLinkUploadPresentation.AllowsRetry(outcome.Status, outcome.Body, outcome.NoResponse);
                // Calm, neutral wording geared to the user — never the raw
                // server/transport error (recorded separately below).
                ShareLinkStatusText.Text = ShareLinkUploadPresentation.Failure(outcome.Status, outcome.Body, outcome.NoResponse);
                ShareLinkStatusText.IsVisible = true;
                ShareLinkCreateButton.IsEnabled = true;
                ShowUploadPill(
                    UploadPillState.Failed,
                    0,
                    retry,
                    ShareLinkUploadPresentation.PillFailure(outcome.Status, outcome.Body, outcome.NoResponse));
                ShareLinkUploadPresentation.RecordFailure(outcome.Status, outcome.Body, outcome.NoResponse);
                return;
            }
            DiagLog.Ok("SHARELINK", $"created id={created.Id}");
            Funnel.Event("first_value_done", "kind=b");
            // Product analytics: a share link was created from the composer;
            // booleans avoid sending the user-chosen expiry hours or recipient
            // value.
            ProductAnalytics.Capture("share_link_created", new Dictionary<string, object?>
            {
                ["origin_surface"] = "composer",
                ["expiry_set"] = true,
                ["recipient_bound"] = recipientEmail is not null
            });
            // Build the recipient URL from the user-entered host, with the key
            // fragment appended.
            var recipientUrl = PublicShareLinkUrl.Format(serverUrl, created.Token, created.E2eFragment);

            // When the user gave a recipient email, also open it in their
            // default mail client prefilled with the link. A failure to open
            // the draft soft-fails to the copied link.
            bool emailDraftOpened = false;
            if (recipientEmail is not null)
            {
                try
                {
                    var draft = ShareLinkEmailDraft.CreateMailToUri(recipientEmail, recipientUrl);
                    // UseShellExecute must be true so the OS hands the mailto URI to the default
                    // mail handler. On .NET the default is false, which would try to run the URI
                    // as a file.
                    Process.Start(new ProcessStartInfo(draft.AbsoluteUri) { UseShellExecute = true });
                    emailDraftOpened = true;
                }
                catch (Exception)
                {
                    DiagLog.Fail("SHARELINK", "email-draft", "could not open the recipient email draft");
                    // Fall through — the copied link is still the fallback path.
                }
            }
            // The leading space lets the note be appended straight after another sentence. Without
            // a recipient it is empty, so nothing is appended.
            var emailDraftNote = recipientEmail is not null
                ? " " + (emailDraftOpened
                    ? "Main_ShareLinkEmailDraftOpened".T()
                    : "Main_ShareLinkEmailDraftOpenFailed".T())
                : string.Empty;
            ApplyShareLinkCreatedUi(created, serverUrl, emailDraftNote);
            var localRecoverySaved = outcome.LocalRecoverySaved;
            CompleteShareUploadUi(uploadId, created.Id);
            // The refresh awaits, so another upload may start or the pill may switch links in the
            // meantime. The check below drops the copy and toast for a link that is no longer
            // shown.
            await RefreshShareLinksAsync(null, true);
            if (!IsCurrentShareUpload(uploadId) || _uploadPillLinkId != created.Id) return;

            // Compose the copy toast only after the copy — its text has to
            // match the actual copy outcome, so a copy failure still produces
            // an honest "couldn't copy" notification.
            var topLevel = TopLevel.GetTopLevel(this);
            var copied = await ClipboardCopy.TrySetTextAsync(topLevel?.Clipboard, ShareLinkUrlTextBox.Text);
            if (!IsCurrentShareUpload(uploadId) || _uploadPillLinkId != created.Id) return;
            // When recovery was not saved, the warning toast replaces the copy-result toast, and
            // neither the copy outcome nor the email note is shown.
            if (!localRecoverySaved)
            {
                ShowLocalizedToast(
                    "Main_ToastTitle_Link",
                    "Main_ShareLinkRecoveryNotSaved",
                    null,
                    true,
                    false);
                ShowShareLinkRecoveryWarning(uploadId);
            }
            else
            {
                ShowToast("Main_ToastTitle_Link".T(),
                    (copied ? "Main_LinkCopiedToClipboard".T() : "Main_CopyFailed".T()) + emailDraftNote);
            }
            // The ':u' format writes the expiry as a universal sortable timestamp ending in 'Z'.
            AppendUserLog($"[sharelink] created id={created.Id} expires={created.ExpiresAtUtc:u}{emailDraftNote}");
            await LoadShareLinkEventsAsync(serverUrl, created.Id);
        }
        catch (OperationCanceledException)
        {
            // An abort mid-upload is a local cancel — finalize as cancelled
            // (keep the selection), never a discard.
            if (!IsCurrentShareUpload(uploadId) || !_uploadInProgress) return;
            // Reached only while this upload is current and still in progress. A cancel arriving
            // after completion or replacement leaves the UI as it is.
            _uploadInProgress = false;
            HideUploadPill();
            ShareLinkStatusText.Text = "Main_UploadCancelled".T();
            ShareLinkStatusText.IsVisible = true;
            ShareLinkCreateButton.IsEnabled = true;
            DiagLog.Warn("SHARELINK", "upload cancelled by user");
        }
        catch (Exception ex)
        {
            if (!IsCurrentShareUpload(uploadId)) return;
            // A cleared flag here means the failure came after the link was created, from the
            // refresh, clipboard or events load. It is only logged, and the created link's UI is
            // left standing.
            if (!_uploadInProgress)
            {
                DiagLog.Fail("SHARELINK", "refresh", "post-upload refresh failed", ex);
                return;
            }
            _uploadInProgress = false;
            // Nothing was created — the upload itself failed. Say the plain
            // truth and offer retry, never a templated server string.
            ShareLinkStatusText.Text = SendFailureText.For(ex, System.IO.Path.GetFileName(filePath));
            ShareLinkStatusText.IsVisible = true;
            ShareLinkCreateButton.IsEnabled = true;
            ShowUploadPill(UploadPillState.Failed, 0, true);
            DiagLog.Fail("SHARELINK", "POST", "exception", ex);
        }
    }
}
