/*
 * Decides whether a link/code sign-in, or a join refused with device_owned_by_other_account, may
 * move this device to another account, and does that move. It also drives the waiting-for-approval
 * overlay and starts sync agents once a join is done. The confirmation paths
 * (ConfirmSignInAccountMoveAsync, OfferDeviceRehomeAsync) lead into ReleaseDeviceForRehomeAsync,
 * which tears down the outgoing account in a fixed order before minting a new device id. Shared
 * markers such as _accountGeneration, _agentStartRequestEpoch and _deviceIdentityReadyTask let
 * async work check, after each await, that the account it began on is still current. Agent starts
 * are serialized: discovered-folder requests drain one at a time, and seeded starts go through a
 * coalescing dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.RemoteDesktop;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    // This asks only once the dialog knows WHICH account would be consumed: a
    // link/code for the device's own account still cannot move the device away
    // by accident.
    //
    // Presumed-empty guard: when guest emptiness is proven positively, the
    // sign-in proceeds without the re-home question.
    private async Task<bool> ConfirmSignInAccountMoveAsync(AccountMoveQuestion question)
    {
        // With no usable account session there is no current account to leave, so the sign-in
        // proceeds without any question.
        if (!_auth.HasUsableAccountSession()) return true;
        var snapshot = _contactStore.Current;
        // The roster counts as fresh only when it was captured on the current account generation
        // and holds at least one device; an empty roster is treated like a stale one.
        var rosterCurrent = _accountGeneration.IsCurrent(_accountRosterSnapshotGeneration)
            && _accountRosterSnapshot.Count > 0;
        var transferContext = CaptureTransferContext();
        // Every piece of evidence goes into one record judged by DeviceRehomePolicy: live folder
        // count, the frozen contact snapshot, the roster's other non-revoked devices, and transfer
        // rows and success times for the current transfer context.
        var guestEmpty = DeviceRehomePolicy.GuestAccountIsEmpty(new GuestEmptinessEvidence(
            AccountEmailProvenFresh: _accountGeneration.IsCurrent(_accountEmailConfirmedGeneration),
            AccountEmail: _accountEmail,
            FoldersRegistered: _folders.Count,
            ContactsHealthFresh: _contactStore.Health == ContactSnapshotHealth.Fresh,
            ContactsFreshAt: _contactStore.FreshAtUtc,
            FrozenContacts: snapshot.Contacts.Count,
            FrozenServerFolders: snapshot.Folders.Count,
            RosterFreshForAccount: rosterCurrent,
            RosterFreshAtUtc: _accountRosterSnapshotAtUtc,
            RosterNonCurrentUsableDevices: _accountRosterSnapshot.Count(d => !d.IsThisDevice && !d.IsRevoked),
            ShareLinkSuccessAnchorUtc: _shareLinkSource.SucceededAtUtcFor(transferContext),
            TransfersRetained: _shareLinkSource.RowsFor(transferContext).Count,
            ManualSuccessAnchorUtc: _manualTransferSource.SucceededAtUtcFor(transferContext),
            ManualRetained: _manualTransferSource.RowsFor(transferContext).Count),
            DateTimeOffset.UtcNow);
        // Only a positive emptiness verdict skips the question; anything the policy cannot prove
        // empty falls through to the target-email check.
        if (guestEmpty)
        {
            DiagLog.Step("AUTH", "link/code sign-in from an empty guest account — nothing to move, not asking");
            return true;
        }

        // The target email is awaited only after the emptiness check, so an empty guest account
        // never waits on that lookup.
        var targetEmail = await question.TargetEmail();
        // No question is needed when the link adds the email already being added, or when the
        // policy finds the sign-in stays on the current account.
        if (DeviceRehomePolicy.IsEmailBeingAdded(question.EmailBeingAdded, targetEmail)
            || !DeviceRehomePolicy.SignInLeavesCurrentAccount(_accountEmail, targetEmail))
        {
            return true;
        }
        DiagLog.Step("AUTH", "link/code sign-in would move this signed-in device to another account — asking first");
        var dialog = RehomeDeviceDialog.ForSignIn(_accountEmail, targetEmail, _folders.Count);
        await dialog.ShowDialog(this);
        // Only an explicit Rehome choice lets the sign-in continue; any other dialog result counts
        // as a decline.
        if (dialog.Choice == DeviceRehomeChoice.Rehome)
        {
            DiagLog.Step("AUTH", "re-home accepted — signing in to the link's account");
            return true;
        }
        DiagLog.Step("AUTH", "re-home declined — device stays on its current account");
        Telemetry.CaptureNotice(
            "Sign-in with another account's link or code was declined at the re-home question: the device stays on its current account.",
            "auth",
            new[] { "signin-device-rehome-declined" });
        // False tells the caller to stop the sign-in; nothing has been changed on the current
        // account by this method.
        return false;
    }

    private async Task<bool> OfferDeviceRehomeAsync(string rawLink)
    {
        var dialog = new RehomeDeviceDialog(_accountEmail, _folders.Count);
        await dialog.ShowDialog(this);
        // Any result other than Rehome, including closing the dialog, keeps the device where it is
        // and blocks this join.
        if (dialog.Choice != DeviceRehomeChoice.Rehome)
        {
            DiagLog.Step("JOIN", "re-home declined — device stays on its current account");
            Telemetry.CaptureNotice(
                "Join blocked by device_owned_by_other_account and the user declined to re-home: the device stays on its current account and the account link cannot be used here.",
                "launcher-join",
                new[] { "launcher-join-device-rehome-declined" });
            JoinStatusTextBlock.Text = Loc.T("Main_JoinDeviceOwnedStayed");
            return false;
        }

        // Set before the release starts; ShowDeviceRehomeReleaseFailure resets it on both the
        // false-return and the thrown path.
        _joinRehomeAttempted = true;
        try
        {
            // A false return and a thrown exception both end in ShowDeviceRehomeReleaseFailure;
            // only the telemetry notice tells them apart.
            if (!await ReleaseDeviceForRehomeAsync())
            {
                ShowDeviceRehomeReleaseFailure();
                return false;
            }
        }
        catch (Exception rehomeError)
        {
            DiagLog.Write($"[JOIN] rehome release threw{Environment.NewLine}{rehomeError}");
            ShowDeviceRehomeReleaseFailure(rehomeError);
            return false;
        }

        // After a successful release the join overlay is reopened with the same link, and the join
        // is confirmed again under the new device identity.
        OpenJoinFolderOverlay(rawLink, true);
        JoinStatusTextBlock.Text = Loc.T("Main_JoinRetryingAfterRehome");
        await RunNestedJoinConfirmAsync();
        return true;
    }

    // Every release failure reports through one seam. The notice text
    // distinguishes a thrown exception from a confirmed-failure return.
    private void ShowDeviceRehomeReleaseFailure(Exception? thrown = null)
    {
        // Clearing the mark and re-enabling the confirm button leaves the overlay ready for the
        // user to try again.
        _joinRehomeAttempted = false;
        JoinStatusTextBlock.Text = Loc.T("Main_JoinDeviceRehomeFailed");
        JoinConfirmButton.IsEnabled = true;
        var notice = DeviceRehomeReleaseFailureNotice(thrown);
        Telemetry.CaptureNotice(
            notice.Notice,
            "launcher-join",
            notice.Scopes);
    }

    /// <summary>
    /// For example, a thrown IOException gives the notice ending "threw IOException." and scopes of
    /// the threw tag plus "IOException"; a null argument gives the plain failure notice and its
    /// single scope.
    /// </summary>
    internal static (string Notice, string[] Scopes) DeviceRehomeReleaseFailureNotice(
        Exception? thrown) => thrown is not null
        ? ("Releasing the device for re-home threw " + thrown.GetType().Name + ".",
           new[] { "launcher-join-device-rehome-release-threw", thrown.GetType().Name })
        : ("Could not finish releasing the device for re-home.",
           new[] { "launcher-join-device-rehome-release-failed" });

    internal bool QaShowDeviceRehomeReleaseFailure()
    {
        // Both isolated QA storage and a QA control port are required; otherwise this returns
        // false without touching the UI.
        if (!LauncherRuntimeOptions.HasIsolatedQaStorage || !LauncherRuntimeOptions.QaControlPort.HasValue)
            return false;
        // A null link is passed so the overlay exists to show the failure text.
        OpenJoinFolderOverlay(null, true);
        ShowDeviceRehomeReleaseFailure();
        return true;
    }

    // Returns false when the legacy clipboard keys could not be pinned to the
    // outgoing owner; callers must stop then.
    private async Task<bool> ReleaseDeviceForRehomeAsync()
    {
        // Blocking seam; see PinLegacyClipboardKeysToOutgoingOwner.
        if (!PinLegacyClipboardKeysToOutgoingOwner(null)) return false;

        // Remote desktop for the outgoing account is cleared and disabled, then
        // the manager is disposed.
        var outgoingRdpScope = CaptureOutgoingAccountScope();
        // The generation advances right after the outgoing scope is captured, so async work
        // started on the old account fails its IsCurrent checks from here on.
        AdvanceAccountGeneration();
        ClearAndDisableManagedRemoteDesktopForRetiredDevice(outgoingRdpScope, "disabled");
        DisposeManagedRemoteDesktop();
        // User id and device id are read before the fields are reset below, so retirement and
        // transfer recovery still see the leaving identity.
        var leavingUserId = _verifiedUserId;
        var leavingDeviceId = _deviceId;
        RehomeTransferRecoveryStore.Remember(leavingUserId, leavingDeviceId);
        // An empty or null text box becomes an empty string before the API base URL is resolved.
        var leavingServerUrl = RelayEndpointResolver.ResolveApiBaseUrl(
            (ServerUrlTextBox.Text ?? string.Empty).Trim());
        string? leavingAccessToken = null;
        // The token is resolved while the account session still exists, because retirement needs
        // it; a failure is only logged and retirement runs with an empty token.
        try
        {
            leavingAccessToken = await _auth.ResolveFreshAccountAccessTokenAsync(
                leavingServerUrl, BuildSessionCandidateFolders());
        }
        catch (Exception preflightError)
        {
            DiagLog.Warn("JOIN", "could not resolve a fresh token before re-home: " + preflightError.Message);
        }
        DiagLog.Step("JOIN", "re-homing device off account=" +
            (leavingUserId ?? "(anonymous)") +
            " — new device identity");
        // The agent, folder runners, clipboard sync and device refresh timer are stopped before
        // the old identity is retired, so nothing keeps acting on it.
        StopAgent();
        _folderRunner.ForgetAll();
        _clipboardSync.Disable();
        _deviceRefreshTimer.Stop();

        // Retire the OLD device identity while its anchor is still valid,
        // before the account session is cleared. Bounded and advisory: a
        // failure is logged and the re-home continues.
        try
        {
            // Retirement is capped at 12 seconds so a slow server cannot stall the re-home.
            using var retirementTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            if (await DeviceRehomeRetirement.TryRetireAsync(
                    leavingServerUrl,
                    leavingAccessToken ?? string.Empty,
                    leavingDeviceId,
                    AppendLog,
                    "device_rehome",
                    retirementTimeout.Token))
            {
                DiagLog.Ok("JOIN", "retired previous device identity " + leavingDeviceId + " before re-home");
            }
            else
            {
                DiagLog.Warn("JOIN", "could not retire previous device identity " + leavingDeviceId + "; continuing re-home");
            }
        }
        catch (Exception retireError)
        {
            DiagLog.Warn("JOIN", "previous device retirement failed during re-home: " + retireError.Message);
        }

        // Park what belongs to the departing account. Parked, not deleted.
        ParkLeavingAccountFolders(leavingUserId);

        // Clear the folder auth sessions, then the account session.
        foreach (var folder in _folders)
        {
            // Folder auth sessions are cleared while _folders still lists their paths; after
            // _folders.Clear below, those paths would no longer be known.
            _auth.ClearFolderAuthSessions(folder.LocalPath);
        }
        _auth.ClearAccountSession();

        // The account session is gone: clear the folders, local stores and
        // device roster that belonged to it.
        _folders.Clear();
        // Local stores are parked only after the account session is cleared, matching the order of
        // the folder steps above.
        ParkAccountLocalStores();
        _contactsFolderId = null;
        RefreshFolderViewModels();
        ClearDeviceRoster();

        _settingsView.ClearToken();
        _verifiedUserId = null;
        PreviousAccountFolderIds();
        // Delivery receipts are device+account scoped.
        ForgetDeliveryReceiptsForAccountChange();
        _accountEmail = null;
        // The minted link and account-link invite belonged to the exited
        // account.
        _lastDeviceLinkMint = null;
        _lastAccountLinkInvite = null;
        // A re-home is not a deliberate sign-out.
        _signedOutDeliberately = false;
        // The new device id uses the "N" format: 32 hex digits with no hyphens.
        _deviceId = Guid.NewGuid().ToString("N");
        // Analytics switches to the new device id with no user attached.
        ProductAnalytics.Configure(_deviceId, null, _planState?.Plan);
        // Saved only after every account field has been reset, so the persisted settings carry the
        // new device id and no account email.
        SaveSettings();
        Telemetry.CaptureNotice(
            "Device re-homed onto another account after device_owned_by_other_account: the local account binding was released and a new device identity minted, with the user's consent.",
            "launcher-join",
            new[] { "launcher-join-device-rehomed" });
        AppendUserLog(Loc.T("Log_DeviceRehomed"));
        return true;
    }

    // Resumes a pending join when the window first opens. The persisted record
    // is enough to keep polling the server for the approver's decision.
    private async Task ResumePendingJoinIfAnyAsync()
    {
        var pending = PendingJoinStore.Load();
        // With no persisted record there is nothing to resume, and no overlay is shown.
        if (pending is null) return;
        // A persisted record is resume evidence, not proof that this account
        // was empty. Clear the in-memory refusal mark before resuming.
        _firstRunMintRefusedAsTooOld = false;
        // The record is also kept in memory so later steps can read the pending join without
        // reloading it.
        _volatilePendingJoin = pending;

        // A cancellation asked for before the window closed is finished first: a cancel that won
        // against approval is shown directly, otherwise the cancel is sent again.
        if (pending.CancellationRequested)
        {
            ShowWaitingForApprovalOverlayWithHint(pending.JoiningDeviceName, pending.OldDeviceMayNeedRemoval);
            if (pending.CancellationApprovalWon)
            {
                ShowCancelledJoinApprovalWinner();
                return;
            }

            // The click handler is called directly with a null sender, so the resumed cancel
            // follows the same path as a user click.
            CancelWaitingForApprovalClicked(null, new RoutedEventArgs());
            return;
        }

        DiagLog.Step("JOIN", "resume pending approval");
        var service = new InviteService(pending.ServerUrl, string.Empty, AppendLog);
        // Polling ownership is acquired before the overlay is shown and is then handed to the poll
        // loop.
        var ownership = await _pendingJoinPollingOwner.BeginAsync();
        ShowWaitingForApprovalOverlayWithHint(pending.JoiningDeviceName, pending.OldDeviceMayNeedRemoval);
        // Every poll argument comes from the stored record, so the resumed wait can go on without
        // any state from the earlier session.
        await PollForJoinApprovalAsync(
            service,
            pending.JoinRequestId,
            pending.PollToken,
            pending.FolderId,
            pending.JoinFolderInput,
            pending.WrapSecret,
            ownership);
    }

    private void ShowWaitingForApprovalOverlay(string? joiningDeviceName) =>
        ShowWaitingForApprovalOverlayWithHint(joiningDeviceName, false);

    private void ShowWaitingForApprovalOverlayWithHint(string? joiningDeviceName, bool removeOldDeviceHint)
    {
        ResetJoiningCodeConfirmation();
        // Clearing the terminal keys stops RelocalizeWaitingForApprovalState from bringing back a
        // title left over from an earlier, finished join.
        _waitingTerminalTitleKey = null;
        _waitingTerminalStatusKey = null;
        WaitingForApprovalTitleText.Text = Loc.T("Main_WaitingForApprovalTitle");
        WaitingForApprovalBodyText.IsVisible = true;
        WaitingForApprovalHintText.IsVisible = true;
        SetWaitingForApprovalHint(joiningDeviceName ?? string.Empty, removeOldDeviceHint, notSaved: false);
        // This joiner's E2E key fingerprint; the inviter's screen carries the
        // other half. Hidden when the key cannot be read: a fingerprint that
        // is missing is better than one that lies.
        var own = PairingFingerprint.TryFromPublicKeyBase64(TryGetOwnE2ePublicKey());
        // A null fingerprint hides the panel and leaves the text empty.
        WaitingForApprovalFingerprintPanel.IsVisible = own is not null;
        WaitingForApprovalFingerprintText.Text = own ?? string.Empty;
        WaitingForApprovalStatusText.Text = Loc.T("Main_WaitingForApproval");
        _joinCancellationApprovalWon = false;
        WaitingForApprovalCompleteJoinButton.IsVisible = false;
        WaitingForApprovalCancelButton.Content = Loc.T("Main_WaitingForApprovalDismiss");
        WaitingForApprovalCancelButton.IsEnabled = true;
        WaitingForApprovalOverlay.IsVisible = true;
    }

    private string? TryGetOwnE2ePublicKey()
    {
        try
        {
            // The key store is created on first use and kept in the field for later calls.
            _folderKeyStore ??= FolderKeyStore.Create();
            using var pair = RunOwnKeyOperation("device-e2e-keypair",
                () => _folderKeyStore.GetOrCreateDeviceKeyPair());
            return pair.ExportPublicKeyBase64();
        }
        catch (SecureStoreException)
        {
            // A SecureStoreException returns null quietly; any other failure is logged and
            // reported before returning null.
            return null;
        }
        catch (Exception error)
        {
            DiagLog.Warn("JOIN", "own E2E public key unavailable: " + error.GetType().Name + ": " + error.Message);
            Telemetry.CaptureNotice(
                "Pairing verification code unavailable: device E2E key pair could not be loaded (" + error.GetType().Name + ").",
                "pairing-fingerprint",
                new[] { "pairing-own-e2e-key-unavailable" });
            return null;
        }
    }

    private void HideWaitingForApprovalOverlay()
    {
        ResetJoiningCodeConfirmation();
        WaitingForApprovalOverlay.IsVisible = false;
    }

    private void RelocalizeWaitingForApprovalState()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // The texts are re-applied only while the overlay is visible in a terminal state,
            // which is marked by a stored title key.
            if (_isClosing || !WaitingForApprovalOverlay.IsVisible || _waitingTerminalTitleKey is null)
            {
                return;
            }

            WaitingForApprovalTitleText.Text = Loc.T(_waitingTerminalTitleKey);
            if (_waitingTerminalStatusKey is not null)
            {
                WaitingForApprovalStatusText.Text = Loc.T(_waitingTerminalStatusKey);
            }

            WaitingForApprovalCancelButton.Content = Loc.T("Main_Close");
        });
    }

    /// <summary>
    /// Non-terminal calls change only the status line. Terminal calls store the title and status
    /// keys so a language change can re-localize them, and they hide the body, hint and
    /// fingerprint.
    /// </summary>
    private void SetWaitingForApprovalStatus(string message, bool terminal, string? terminalTitleKey = null, string? statusKey = null)
    {
        WaitingForApprovalStatusText.Text = message;
        if (terminal)
        {
            // A terminal call without its own title key falls back to the generic ended title.
            var titleKey = terminalTitleKey ?? "Main_WaitingForApprovalEndedTitle";
            _waitingTerminalTitleKey = titleKey;
            _waitingTerminalStatusKey = statusKey;
            WaitingForApprovalTitleText.Text = Loc.T(titleKey);
            WaitingForApprovalBodyText.IsVisible = false;
            ClearWaitingForApprovalHint();
            WaitingForApprovalHintText.IsVisible = false;
            // No pairing-partner fingerprint survives a terminal join state.
            WaitingForApprovalFingerprintPanel.IsVisible = false;
            WaitingForApprovalCancelButton.Content = Loc.T("Main_Close");
        }
    }

    /// <summary>
    /// An async void event handler; it also serves as the direct entry point when a resumed cancel
    /// is sent.
    /// </summary>
    private async void CancelWaitingForApprovalClicked(object? sender, RoutedEventArgs e)
    {
        await CancelWaitingForApprovalAsync();
    }

    // Only an explicit server outcome — cancelled/denied/expired, or a failure
    // reason meaning the request is already decided server-side — ends the wait.
    internal static bool IsTerminalJoinCancelOutcome(InviteResult<string> cancelled)
    {
        // A successful result ends the wait only for these three values; any other value, such as
        // "pending", keeps waiting.
        if (cancelled.IsSuccess)
        {
            return cancelled.Value is "denied" or "expired" or "cancelled";
        }

        // These failure reasons mean the request no longer stands on the server; any other
        // failure, such as a network error, leaves the wait open.
        return cancelled.FailureReason is InviteFailureReason.InviteNotFound
            or InviteFailureReason.InviteExpired
            or InviteFailureReason.InviteRevoked
            or InviteFailureReason.JoinAlreadyDecided
            or InviteFailureReason.RequestDenied;
    }

    /// <summary>
    /// Test hook: when set, it replaces EnsureUniqueLocalDeviceIdentityAsync as the re-validation
    /// step.
    /// </summary>
    internal Func<Task<bool>>? DeviceIdentityRevalidatorForTesting { get; set; }

    internal Func<string, AgentAuthSessionFile?, Task>? AgentStartAfterJoinForTesting { get; set; }

    // Re-validates the device identity on the joined session before agents
    // start: waits for a validation already in flight, and refuses without a
    // second attempt when the block was already confirmed on this generation
    // and account token.
    private async Task<bool> RevalidateDeviceIdentityForJoinAsync()
    {
        // The generation is captured before any await, so each later check can tell whether the
        // account changed meanwhile.
        var generation = _accountGeneration.Capture();
        var inFlight = _deviceIdentityReadyTask;
        // A validation still running is awaited rather than started twice; its exception is logged
        // and dropped, and the blocked flag decides the result.
        if (inFlight is not null && !inFlight.IsCompleted)
        {
            DiagLog.Step("AUTH", "waiting for the device identity validation in flight before starting agents after join");
            try
            {
                await inFlight;
            }
            catch (Exception inFlightError)
            {
                DiagLog.Warn("AUTH", "in-flight device identity validation ended with " + inFlightError.GetType().Name);
            }

            // Closing or an account change during the wait aborts, so agents are never started for
            // a replaced account.
            if (_isClosing || !_accountGeneration.IsCurrent(generation))
            {
                return false;
            }

            // An in-flight run that finished unblocked is enough; a blocked result falls through
            // to the checks below.
            if (!_deviceIdentityBlocked)
            {
                return true;
            }
        }

        var previous = _deviceIdentityBlockedReason ?? "identity validation did not complete";
        // A block already confirmed on this generation with the same access token (compared
        // ordinally) is reported without another attempt. The marker is cleared, so the next call
        // validates again.
        if (_joinIdentityValidatedOn is { } validatedOn
            && validatedOn.Item1 == generation
            && validatedOn.Item2 is not null
            && string.Equals(validatedOn.Item2, _auth.ReadAccountSession()?.AccessToken, StringComparison.Ordinal))
        {
            _joinIdentityValidatedOn = null;
            ReportJoinStartIdentityBlocked(previous);
            return false;
        }

        DiagLog.Step("AUTH", "re-validating device identity on the joined session (blocked: " + previous + ")");
        // The task is stored before it is awaited, so a concurrent caller waits on this run
        // instead of starting its own.
        _deviceIdentityReadyTask = DeviceIdentityRevalidatorForTesting?.Invoke() ?? EnsureUniqueLocalDeviceIdentityAsync();
        var valid = await _deviceIdentityReadyTask;
        if (_isClosing || !_accountGeneration.IsCurrent(generation))
        {
            return false;
        }

        // Success needs both a true result and a cleared blocked flag.
        if (valid && !_deviceIdentityBlocked)
        {
            DiagLog.Ok("AUTH", "device identity re-validated on the joined session");
            return true;
        }

        // The newest block reason is preferred; the reason seen before re-validation is used when
        // no newer one was set.
        ReportJoinStartIdentityBlocked(_deviceIdentityBlockedReason ?? previous);
        ReportDeviceIdentityBlocked();
        return false;
    }

    private static void ReportJoinStartIdentityBlocked(string reason)
    {
        DiagLog.Fail("AGENT", "start-after-join", "device identity blocked: " + reason, null);
        Telemetry.CaptureNotice(
            "Sync agents were not started after a join because the device identity is still blocked on the joined session: " + reason,
            "account-link",
            new[] { "join-start-identity-blocked" });
    }

    /// <summary>
    /// True only when a cold start meets a sync the user stopped; every other combination lets the
    /// start go ahead.
    /// </summary>
    internal static bool ColdStartRefusedByUserStop(bool coldStart, bool syncStoppedByUser) =>
        coldStart && syncStoppedByUser;

    // A request arriving while a drain is running is coalesced into one
    // pending all-folders request.
    private void StartAgentsForDiscoveredFolders(string token, string? onlyFolderId = null)
    {
        // The request records the account generation and start epoch, so IsDiscoveredStartCurrent
        // can later drop it if either moved on.
        var request = new DiscoveredStartRequest(
            token,
            onlyFolderId,
            _accountGeneration.Capture(),
            Volatile.Read(ref _agentStartRequestEpoch));
        var running = _discoveredFolderStartTask;
        if (running is not null && !running.IsCompleted)
        {
            // A request arriving mid-drain replaces any earlier pending one and is widened to all
            // folders. For example, separate requests for folders A and B during a drain become
            // one all-folders request holding B's token.
            _discoveredFolderStartPending = request with { OnlyFolderId = null };
            return;
        }

        _discoveredFolderStartTask = DrainDiscoveredFolderStartsAsync(request);
    }

    /// <summary>
    /// A request is current only while its epoch and generation still match and no close, sign-out
    /// or user stop is in progress.
    /// </summary>
    private bool IsDiscoveredStartCurrent(DiscoveredStartRequest request) =>
        request.Epoch == Volatile.Read(ref _agentStartRequestEpoch)
        && _accountGeneration.IsCurrent(request.Generation)
        && !_isClosing
        && !_signOutInProgress
        && !_syncStoppedByUser;

    private async Task DrainDiscoveredFolderStartsAsync(DiscoveredStartRequest request)
    {
        do
        {
            // The pending slot is cleared at the start of each pass, so only requests arriving
            // during this pass trigger another one.
            _discoveredFolderStartPending = null;
            var dispatch = _agentStartDispatch?.Running;
            // A seeded agent dispatch already running is awaited first, so the two kinds of start
            // never overlap.
            if (dispatch is not null && !dispatch.IsCompleted)
            {
                await dispatch;
            }

            // Checked before waiting on folder preparation, and again after it, because state can
            // change during either await.
            if (IsDiscoveredStartCurrent(request))
            {
                var preparation = _startupFolderPreparation;
                if (preparation is not null && !preparation.IsCompleted)
                {
                    await _startupFolderPreparation;
                }
            }

            if (IsDiscoveredStartCurrent(request))
            {
                await StartAgentsForDiscoveredFoldersAsync(request);
            }

            // The loop continues with the newest pending request; the top of the next pass decides
            // whether it is still current.
            var next = _discoveredFolderStartPending;
            if (next is null)
            {
                return;
            }

            request = next;
        }
        while (!_isClosing && !_signOutInProgress);
    }

    /// <summary>
    /// A null UnseededFolderIds list yields false; folder ids are compared ordinally.
    /// </summary>
    internal static bool WasUnseededInDispatch(AgentStartDispatchOutcome outcome, string folderId) =>
        outcome.UnseededFolderIds?.Contains(folderId, StringComparer.Ordinal) ?? false;

    private Task<AgentStartDispatchOutcome> SeedFoldersThenStartAgents(
        string serverUrl,
        string token,
        int pollSeconds,
        string excludes,
        AgentAuthSessionFile? preferredSession,
        bool allowAccountLinkRehome,
        IReadOnlySet<string>? accountLinkRehomeFolderIds,
        string phase,
        IReadOnlyList<FolderEntry>? candidates = null,
        StartupFolderSessionPreparation.Result? prepared = null)
    {
        // Nothing is queued during sign-out, while closing, or while the upload ledger blocks
        // folder agents; the caller gets a completed default outcome.
        if (_signOutInProgress || _isClosing || UploadLedgerStartup.BlocksFolderAgents)
        {
            return Task.FromResult(default(AgentStartDispatchOutcome));
        }

        // The dispatcher is created on first use and then reused, so concurrent requests are
        // merged by MergeAgentStartRequests.
        _agentStartDispatch ??= new CoalescedStartupDispatch<AgentStartRequest, AgentStartDispatchOutcome>(
            DispatchAgentStartAsync,
            MergeAgentStartRequests);
        // The candidates, or a snapshot of _folders, are copied to an array so later changes to
        // the list do not affect this request.
        var folders = candidates?.ToArray() ?? _folders.ToArray();
        // The re-home set stays empty unless re-home is allowed; otherwise it holds only candidate
        // folders named in accountLinkRehomeFolderIds.
        var rehomeFolderIds = new HashSet<string>(
            folders
                .Where(folder => allowAccountLinkRehome && (accountLinkRehomeFolderIds?.Contains(folder.FolderId) ?? false))
                .Select(folder => folder.FolderId),
            StringComparer.Ordinal);
        // The generation, epoch and settings revision are captured at enqueue time, so the
        // dispatch can tell whether the request went stale before it ran.
        return _agentStartDispatch.Enqueue(new AgentStartRequest(
            serverUrl,
            token,
            pollSeconds,
            excludes,
            preferredSession,
            allowAccountLinkRehome,
            rehomeFolderIds,
            phase,
            folders,
            prepared,
            _accountGeneration.Capture(),
            Volatile.Read(ref _agentStartRequestEpoch),
            _settingsSaveRevision));
    }
}
