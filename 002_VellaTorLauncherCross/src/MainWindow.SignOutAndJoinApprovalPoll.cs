using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using SkiaSharp;
using QRCoder;
using System.Net.Sockets;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Auth;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
    , IFolderUpdatesActions
    , IIncomingChangeActions
{
    private async Task HandleSignOutClickAsync()
    {
        // ParkLeavingAccountFolders must run before folders.Clear so we know which FolderId this device bound
        // for the account we are leaving. ParkAccountLocalStores runs after folders are cleared.
        if (!PinLegacyClipboardKeysToOutgoingOwner(null)) { return; }
        _startFreshFolders = null;
        _startFreshContactFoldersLeftOut = 0;
        _signOutInProgress = true;
        // Continuations run asynchronously, so anything awaiting the sign-out task does not run
        // inline inside the finally's TrySetResult.
        var signOutSettled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _signOutCompletion = signOutSettled.Task;
        // A deliberate sign-out abandons every in-flight sign-in this session. Answering a message
        // link of that abandoned attempt afterwards must not silently sign the account back in; it is adopted
        // only when the recipient deliberately requests and confirms the sign-in first.
        SolicitedAuthLinkTracker.Default.Clear();
        // Captured before the teardown below, so the finally hands back the value from before
        // sign-out on every exit, including an exception.
        var clipboardBaselineForgotten = _clipboardBaselineForgotten;
        try
        {
        // The verified id wins, and the stored session owner is the fallback. Only a non-blank id
        // is trimmed; null or blank is left as it is.
        var accountUserId = _verifiedUserId ?? _auth.ReadAccountSession()?.OwnerUserId;
        if (!string.IsNullOrWhiteSpace(accountUserId))
        {
            accountUserId = accountUserId.Trim();
        }

        // Block the whole window immediately. A spinner drawn after a multi-second server loop is worth
        // nothing; the flow is cheap locally and worst-case bounded by the explicit server budget.
        OnboardingOverlay.IsVisible = true;
        SetSignOutSettlingVisible(true);
        // The sign-out banners must not survive into a signed-out session, and deliberately clearing them
        // also silences their own rebound loop for the absence the sign-out itself causes.
        EmailReminderBanner.IsVisible = false;
        SetSessionExpiredBannerVisible(false);

        // Device retirement needs a bearer, and the server is the only place that knows whether any of the
        // sessions this device holds is still valid. Mint a fresh one for this device once, up front, so the
        // teardown below cannot pull the credential out from under the call that authorises it.
        var signOutDeviceId = _deviceId;
        // Resolved once and reused for both the token refresh and retirement. Null text becomes an
        // empty string.
        var signOutApiBaseUrl = VellaTor.Launcher.Cross.Services.RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim());
        string? signOutDeviceBearer = null;
        // A failed refresh is not fatal. Retirement is still attempted with an empty bearer.
        try
        {
            signOutDeviceBearer = await _auth.ResolveFreshAccountAccessTokenAsync(
                signOutApiBaseUrl,
                BuildSessionCandidateFolders()).ConfigureAwait(true);
        }
        catch (Exception refreshEx)
        {
            DiagLog.Warn("AUTH", $"could not resolve a fresh token before sign-out: {refreshEx.Message}");
        }

        AdvanceAccountGeneration();
        DisposeManagedRemoteDesktop();
        StopAgent();
        _syncStoppedByUser = false;

        _folderRunner.ForgetAll();
        _clipboardSync.Disable();
        ForgetClipboardSwitchForAccountChange(true);
        _deviceRefreshTimer.Stop();

        try
        {
            // A 12-second cap bounds how long the blocking overlay waits on the server.
            // Cancellation lands in the catch below like any other failure.
            using (var retireBudget = new CancellationTokenSource(TimeSpan.FromSeconds(12)))
            {
                // A false result and a thrown exception both only get logged. The local teardown
                // below runs whatever the server says.
                if (!await DeviceRehomeRetirement.TryRetireAsync(
                    signOutApiBaseUrl,
                    signOutDeviceBearer ?? string.Empty,
                    signOutDeviceId,
                    line => AppendLog(line),
                    "device_sign_out",
                    retireBudget.Token).ConfigureAwait(true))
                {
                    DiagLog.Warn("AUTH", $"could not retire device identity {signOutDeviceId} during sign-out");
                }
            }
        }
        catch (Exception retireEx)
        {
            DiagLog.Warn("AUTH", $"device retirement failed during sign-out: {retireEx.Message}");
        }

        // Remember account folders (and per-account local data) before Folders.Clear() so a later login can
        // restore index + device + folder-bound auth state.
        ParkLeavingAccountFolders(accountUserId);
        // Folder auth sessions are cleared while the folder list still holds their paths. After
        // the Clear below those paths are gone.
        foreach (var folder in _folders)
        {
            _auth.ClearFolderAuthSessions(folder.LocalPath);
        }

        _auth.ClearAccountSession();
        _folders.Clear();
        ParkAccountLocalStores();
        _remoteDesktopPreferences.Clear();
        _contactsFolderId = null;
        // The roster and folder list are bound to the account being left. Clearing the collection is
        // not enough on its own; the bound row views must also be torn down or they keep referencing
        // folders the next account does not own.
        RefreshFolderViewModels();
        ClearDeviceRoster();
        _manualSendView.ResetForSignOut();

        // The logout event is captured and flushed before the account context is cleared, so it is
        // attributed to the account being left.
        await ProductAnalytics.CaptureAndFlushAsync("user_logged_out").ConfigureAwait(true);
        ProductAnalytics.ClearAccountContext();

        _settingsView.ClearToken();
        _verifiedUserId = null;
        PreviousAccountFolderIds();
        ForgetDeliveryReceiptsForAccountChange();
        _accountEmail = null;
        _lastDeviceLinkMint = null;
        _lastAccountLinkInvite = null;
        // The user asked to leave. The prompt a browser link could re-raise while signed in is gone
        // with the session, and the setting must outlive the restart for that to stay true.
        _signedOutDeliberately = true;
        SaveSettingsWithEmailSkipped(false);

        // The personal-details panel shows the signed-in identity. Clearing the session without
        // sweeping it would leave the *previous* account's email and user id on screen for a window
        // that is genuinely signed out.
        _settingsView.ShowSignedOutIdentity();
        OnboardingSignInView.Reset(linkFirst: false, keepRequestedEmail: false);
        // State the sign-out in the modal's own voice, so the user can tell the sign-out has happened.
        OnboardingSignInView.SetStatus(Loc.T("Main_SignedOutStatus"), busy: false);
        // If the deliberate sign-out races a passive OAuth callback, the callback restored the external
        // UI. The start screen is now the active modal surface, so step the external rows back down to
        // keep a single operation regardless of invocation order.
        OnboardingEmailStep.IsVisible = true;
        // Every account the window can show changes with the session.
        SyncSignInViewProps(OnboardingSignInView);
        OnboardingOverlay.IsVisible = true;
        if (JoinFolderOverlay.IsVisible)
        {
            CloseJoinFolderOverlay();
        }
        CloseSignInDialogAfterOtherRouteSignIn();
        AppendUserLog("Signed out. This device was removed from the account; your account and files are kept.");
        UpdateEmailReminderBanner();
        }
        finally
        {
            // This runs on every exit. The in-progress flag is cleared before the task completes,
            // so waiters see it already false.
            _signOutInProgress = false;
            SetSignOutSettlingVisible(false);
            signOutSettled.TrySetResult();
            RestoreClipboardStateAfterAbortedSignOut(clipboardBaselineForgotten);
        }
    }

    private async Task PollForJoinApprovalAsync(
        InviteService service,
        string joinRequestId,
        string pollToken,
        string folderId,
        string joinFolderInput,
        string wrapSecret,
        PendingJoinPollingOwner.Lease pollingLease)
    {
        // Cancelling the lease interrupts both the delay and the in-flight poll.
        var cancellationToken = pollingLease.Token;

        // Every terminal verdict forgets the pending join and hands the confirm button back to the user.
        void DropPendingJoin(string statusKey, string? titleKey = null, string? messageKey = null)
        {
            _volatilePendingJoin = null;
            PendingJoinStore.Clear();
            var statusText = Loc.T(statusKey);
            SetWaitingForApprovalStatus(statusText, true, titleKey, messageKey);
            JoinStatusTextBlock.Text = statusText;
            JoinConfirmButton.IsEnabled = true;
        }

        try
        {
            try
            {
                var consecutiveRetries = 0;
                // The streak counter resets on every successful poll, but this flag never does, so
                // the retry notice is sent at most once per polling run.
                var retryStreakReported = false;
                // Polling waits before every request, including the first, and a retryable failure
                // also moves to the next attempt, so the backoff keeps growing through a streak of
                // failed polls.
                for (long attempt = 0; ; attempt = PendingJoinPollingPolicy.NextAttempt(attempt))
                {
                    await Task.Delay(PendingJoinPollingPolicy.DelayForAttempt(attempt), cancellationToken);
                    var poll = await service.PollJoinRequestAsync(joinRequestId, pollToken, cancellationToken);
                    // Another poll run may take over while this one awaits. A stale run then
                    // returns without touching the UI or the store, and the finally still
                    // completes its own lease.
                    if (!_pendingJoinPollingOwner.IsCurrent(pollingLease))
                    {
                        return;
                    }

                    if (!poll.IsSuccess || poll.Value is null)
                    {
                        if (PendingJoinPollingPolicy.ShouldRetry(poll.FailureReason))
                        {
                            consecutiveRetries++;
                            // The notice fires after 20 retryable failures in a row. Polling
                            // carries on afterwards, because the join is still waiting for a
                            // verdict.
                            if (!retryStreakReported && consecutiveRetries >= 20)
                            {
                                retryStreakReported = true;
                                DiagLog.Warn("JOIN", $"approval poll retrying reason={poll.FailureReason} consecutive={consecutiveRetries}");
                                Telemetry.CaptureNotice(
                                    $"Device join poll has failed {consecutiveRetries} times in a row without a "
                                    + $"server verdict (reason={poll.FailureReason}); the join is still waiting.",
                                    "invite",
                                    new[] { $"join-poll-retry-streak-{poll.FailureReason}" });
                            }
                            continue;
                        }

                        if (!_pendingJoinPollingOwner.IsCurrent(pollingLease))
                        {
                            return;
                        }

                        if (poll.FailureReason == InviteFailureReason.InviteRevoked)
                        {
                            DiagLog.Fail("JOIN", "approval", "request ended: its link was revoked", null);
                            DropPendingJoin("Main_JoinLinkRevokedElsewhere");
                            return;
                        }

                        // Not found, expired and already decided all show the same expired
                        // message.
                        if (poll.FailureReason is InviteFailureReason.NotFound
                            or InviteFailureReason.Expired
                            or InviteFailureReason.JoinAlreadyDecided)
                        {
                            DiagLog.Fail("JOIN", "approval", "request not found / expired", null);
                            DropPendingJoin("Main_RequestExpired");
                            return;
                        }

                        // Any other non-retryable reason is also terminal, and unlike the known
                        // reasons above it is reported to telemetry.
                        DiagLog.Fail("JOIN", "approval", $"terminal poll failure reason={poll.FailureReason}", null);
                        Telemetry.CaptureNotice(
                            $"Device join poll ended on a terminal server verdict (reason={poll.FailureReason}); the pending join was dropped.",
                            "invite",
                            new[] { $"join-poll-terminal-verdict-{poll.FailureReason}" });
                        DropPendingJoin("Main_RequestExpired");
                        return;
                    }

                    consecutiveRetries = 0;
                    switch (PendingJoinPollingPolicy.ClassifyStatus(poll.Value.Status))
                    {
                        case PendingJoinPollStatus.Approved:
                        {
                            var pending = _volatilePendingJoin;
                            // The user asked to cancel this same request, but approval arrived
                            // first. The approval is recorded as the winner and the session is not
                            // applied.
                            if (pending is not null && pending.CancellationRequested && pending.JoinRequestId == joinRequestId)
                            {
                                if (!_pendingJoinPollingOwner.IsCurrent(pollingLease))
                                {
                                    return;
                                }
                                _volatilePendingJoin = pending with { CancellationRequested = true, CancellationApprovalWon = true };
                                var saved = PendingJoinStore.Save(_volatilePendingJoin);
                                ShowCancelledJoinApprovalWinner();
                                // A failed save leaves the in-memory record in place. The user is
                                // warned that the outcome was not stored.
                                if (!saved)
                                {
                                    WaitingForApprovalHintText.Text = Loc.T("Main_WaitingForApprovalNotSaved");
                                    ShowLocalizedToast("Main_ToastTitle_Device", "Main_WaitingForApprovalNotSaved", null, true, true);
                                }
                                return;
                            }

                            var device = poll.Value.Device;
                            // An approval counts only when both tokens are non-blank. Otherwise
                            // the join is dropped as approved without a session.
                            if (device is null
                                || string.IsNullOrWhiteSpace(device.AccessToken)
                                || string.IsNullOrWhiteSpace(device.RefreshToken))
                            {
                                if (!_pendingJoinPollingOwner.IsCurrent(pollingLease))
                                {
                                    return;
                                }
                                DiagLog.Fail("JOIN", "approval", "approved but no session tokens", null);
                                DropPendingJoin("Main_ApprovedNoSession");
                                return;
                            }

                            // A null folder id from the server becomes empty. It must match the
                            // folder this join was requested for, or it is treated like a missing
                            // session.
                            var approvedFolderId = (poll.Value.FolderId ?? string.Empty).Trim();
                            if (!AccountLinkRehomeAuthorization.MatchesPendingFolder(folderId, approvedFolderId))
                            {
                                if (!_pendingJoinPollingOwner.IsCurrent(pollingLease))
                                {
                                    return;
                                }
                                DiagLog.Fail("JOIN", "approval", $"approved folder mismatch pending={folderId} returned={approvedFolderId}", null);
                                DropPendingJoin("Main_ApprovedNoSession");
                                return;
                            }

                            if (!_pendingJoinPollingOwner.IsCurrent(pollingLease))
                            {
                                return;
                            }

                            // A null scope means this lease may no longer apply a session, so
                            // nothing is applied. The scope is disposed only after the apply call
                            // finishes.
                            using (var applicationScope = await _pendingJoinPollingOwner.EnterApplicationAsync(pollingLease))
                            {
                                if (applicationScope is null)
                                {
                                    return;
                                }
                                await ApplyJoinedDeviceSession(
                                    service,
                                    device,
                                    approvedFolderId,
                                    joinFolderInput,
                                    joinRequestId,
                                    poll.Value,
                                    wrapSecret,
                                    pollingLease);
                            }
                            return;
                        }
                        case PendingJoinPollStatus.Denied:
                            if (!_pendingJoinPollingOwner.IsCurrent(pollingLease))
                            {
                                return;
                            }
                            DiagLog.Fail("JOIN", "approval", "denied by trusted device", null);
                            DropPendingJoin("Main_OtherDeviceDeclined", "Main_WaitingForApprovalDeclinedTitle", "Main_OtherDeviceDeclined");
                            return;
                        case PendingJoinPollStatus.Pending:
                        {
                            // The number shown is the attempt about to run. Once the policy asks
                            // for a recovery hint, that hint replaces the count.
                            var nextAttempt = PendingJoinPollingPolicy.NextAttempt(attempt);
                            var waitingText = PendingJoinPollingPolicy.NeedsRecoveryHint(nextAttempt)
                                ? Loc.T("Main_WaitingForApprovalRecoveryHint")
                                : Loc.TF("Main_WaitingForApprovalAttempt", new object[] { nextAttempt });
                            SetWaitingForApprovalStatus(waitingText, false, null, null);
                            JoinStatusTextBlock.Text = waitingText;
                            continue;
                        }
                        // An unrecognised status is terminal and is not retried. A null status is
                        // logged as "<missing>".
                        default:
                            if (!_pendingJoinPollingOwner.IsCurrent(pollingLease))
                            {
                                return;
                            }
                            DiagLog.Fail("JOIN", "approval", $"invalid poll status={poll.Value.Status ?? "<missing>"}", null);
                            DropPendingJoin("Main_ApprovedNoSession");
                            return;
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation of this lease's token is caught. Any other cancellation
                // propagates. The stored pending join is left in place here.
                DiagLog.Step("JOIN", $"approval poll cancelled joinRequest={joinRequestId}");
            }
        }
        finally
        {
            // The lease is completed on every exit, including stale returns and exceptions.
            _pendingJoinPollingOwner.Complete(pollingLease);
        }
    }
}
