using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Platform;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Localization;
namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    private async Task<EmailVerifyOutcome?> MintAnonymousCoreAsync(
        string rawServerUrl, bool newAccountChosen, bool deviceIdKnownRefused,
        EmailVerifyDeviceInfo? pinnedDevice, AnonymousMintFlight flight)
    {
        string resolvedServerUrl = rawServerUrl.Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(resolvedServerUrl) || !Uri.TryCreate(resolvedServerUrl, UriKind.Absolute, out var _))
        {
            resolvedServerUrl = DefaultServerUrl;
        }

        var deviceInfo = pinnedDevice ?? ResolveDeviceInfoForAuth();
        var authClient = new EmailAuthClient(VellaTor.Launcher.Cross.Services.RelayEndpointResolver.ResolveApiBaseUrl(resolvedServerUrl), null);
        var mint = await AnonymousMintRecovery.MintAsync(
            // Each mint gets its own bounded retry for a transient 503 / network
            // error; each try is a fresh request. Rate limits are deliberately
            // NOT retried: hammering 429s only deepens the lockout.
            async (device) =>
            {
                (EmailAuthOutcome outcome, EmailVerifyOutcome? value) result = (EmailAuthOutcome.ServerBusy, null);
                // Only ServerBusy is retried, at most 3 tries of up to 20 s each. The waits are
                // 800 ms after try 1 and 1600 ms after try 2, with none after try 3. The worst
                // case is therefore about 62.4 s. If all three tries are busy, the result stays
                // ServerBusy.
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    result = await authClient.AnonymousAsync(device, TimeSpan.FromSeconds(20));
                    if (result.outcome != EmailAuthOutcome.ServerBusy) break;
                    if (attempt < 3)
                        await Task.Delay(TimeSpan.FromMilliseconds(800 * attempt));
                }
                return result;
            },
            deviceInfo,
            newAccountChosen,
            () => Guid.NewGuid().ToString("N"),
            deviceIdKnownRefused);

        var (outcome, value, newIdentity) = mint;
        // These are recorded before the failure check, so a failed mint overwrites the last
        // outcome too.
        _lastAnonymousMintOutcome = outcome;
        _lastAnonymousMintNewIdentity = newIdentity;
        if (outcome == EmailAuthOutcome.Ok) NoteAnonymousAccountMinted(value!);

        // The failure details are written before the null return. Callers that joined this flight
        // read them to report the outcome, because they never see authClient.
        flight.Outcome = outcome;
        flight.HttpStatus = (int?)authClient.LastFailureStatus;
        flight.RetryAfter = authClient.LastRetryAfter;
        flight.ErrorCode = authClient.LastErrorCode;

        if (outcome != EmailAuthOutcome.Ok || value == null)
        {
            // The pinned-device path is the first-run retry loop. It only logs here, and reporting
            // is left to the loop's own callbacks.
            if (pinnedDevice is not null)
            {
                DiagLog.Warn("ONBOARD", $"anon-mint attempt failed outcome={outcome}");
                return null;
            }
            // A 429 or 503 counts as an expected refusal and is sent as a notice. Any other
            // outcome is logged as a failure.
            bool minterRefused = outcome is EmailAuthOutcome.TooManyAttempts or EmailAuthOutcome.ServerBusy;
            if (minterRefused)
            {
                DiagLog.Write($"[ONBOARD] anon-mint result=FAIL reason=outcome={outcome}");
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    outcome == EmailAuthOutcome.ServerBusy
                        ? "anonymous account mint failed: server busy (503) after retries"
                        : "anonymous account mint was rate limited (429); the user is asked to wait and retry",
                    "auth", outcome == EmailAuthOutcome.ServerBusy ? "anon-mint-server-busy" : "anon-mint-rate-limited");
            }
            else
            {
                DiagLog.Fail("ONBOARD", "anon-mint", $"outcome={outcome}");
            }
            return null;
        }

        return value;
    }

    internal static bool PersistVerifiedProfileSession(
        AuthTokenService auth,
        EmailVerifyOutcome value,
        string deviceId)
    {
        // deviceId is not checked here and is passed through as given.
        ArgumentNullException.ThrowIfNull(auth);
        ArgumentNullException.ThrowIfNull(value);

        // The session is stored with no organization. Its root folders are seeded and its config
        // is flushed. The write's bool is returned, and both callers shown ignore it.
        return auth.WriteAgentAuthSession(
            value.AccessToken,
            value.AccessTokenExpiresAtUtc,
            value.RefreshToken,
            value.RefreshTokenExpiresAtUtc,
            explicitFolderPath: null,
            deviceId: deviceId,
            ownerUserId: value.UserId,
            persistAsAccountPrincipal: true,
            scheduleRecovery: true,
            serverUrl: value.ServerUrl);
    }

    /// <summary>
    /// Installs an already-minted (or already-verified) anonymous profile
    /// session: token, user caches, settings, folder-seeding, analytics config.
    /// Returns false if a sign-out ran mid-mint (the caller must abort).
    /// </summary>
    private async Task<bool> AdoptSessionAsync(EmailVerifyOutcome value)
    {
        // Only a sign-out still actually running can invalidate the adoption
        // below. Sampled BEFORE the await: the task completes normally once the
        // background cleanup finishes.
        bool signOutPendingAtEntry = !_signOutCompletion.IsCompleted;
        // Any sign-out that has started since this capture makes this mint's
        // result a credential that must not be adopted.
        long generationAtEntry = _accountGeneration.Capture();
        await AwaitSignOutSettledAsync("session adopt");
        // Both checks are needed. The flag catches a sign-out that was already running at entry
        // and has since settled. The generation catches one that started during the await. Either
        // one means this mint's credential must not be adopted.
        if (signOutPendingAtEntry || !_accountGeneration.IsCurrent(generationAtEntry))
        {
            DiagLog.Step("AUTH", "session adopt: a sign-out ran while this mint was in flight; not adopting it");
            return false;
        }

        // Pin legacy clipboard keys to the outgoing owner BEFORE the switch
        // scope is created; if the pin fails, the switch must not run at all.
        if (!PinLegacyClipboardKeysToOutgoingOwner(value.UserId)) return false;

        // If no user id is held in memory, the stored account's owner is used. This may still be
        // null when there was no previous account.
        string? previousOwnerForStores = _verifiedUserId;
        previousOwnerForStores ??= _auth.ReadAccountSession()?.OwnerUserId;
        // Park the departing account's local stores under ITS owner before
        // this session becomes the active store identity.
        var autoStoreSwitch = await SwitchAccountLocalStoresAsync(
            previousOwnerForStores,
            value.UserId);
        // The try covers every exit, including the early returns, so a switch scope that was
        // created is always disposed.
        try
        {
            if (autoStoreSwitch is null)
            {
                return false;
            }

            // This is set first because NoteSignInCommitted, analytics and the folder seed all
            // read _verifiedUserId and _deviceId.
            _verifiedUserId = value.UserId;
            // Tells the settings view the sign-in COMMITTED; a placeholder
            // device id is replaced by the current one.
            NoteSignInCommitted(value.UserId, AuthTokenService.IsPlaceholderDeviceId(value.DeviceId) ? _deviceId : value.DeviceId);
            PreviousAccountFolderIds();
            _signedOutDeliberately = false;
            _settingsView.SetToken(value.AccessToken);
            // A placeholder device id never replaces the current one, so the id persisted below is
            // always the real id.
            if (!AuthTokenService.IsPlaceholderDeviceId(value.DeviceId))
            {
                _deviceId = value.DeviceId;
            }
            // Remember the device id as a still-owned historical identity.
            PriorDeviceIdHistory.Remember(PriorDeviceIdHistory.DefaultPath, _deviceId);
            GrantFreshAccountKeyCustodyIfMinted(value.UserId);
            // Feature analytics join: install (stable device id) -> account
            // (verified user id).
            VellaTor.Core.Diagnostics.ProductAnalytics.Configure(_deviceId, _verifiedUserId, _planState?.Plan);
            PersistVerifiedProfileSession(_auth, value, _deviceId);
            SaveSettings();
            // A real session is in place — any active session-expired banner
            // from the prior 401 storm is now incorrect.
            MarkAccountSessionRecovered();
            // These are snapshotted on the UI thread before the seed moves to a background thread.
            // The folder array and live-id set are copies, so later changes to the window's
            // collections do not reach the running seed.
            var folders = _folders.ToArray();
            var ownerUserId = _verifiedUserId;
            var deviceId = _deviceId;
            var liveIds = new HashSet<string>(_knownLiveServerFolderIds, StringComparer.Ordinal);
            var refusedIds = CaptureSessionSeedRefusedFolderIds();
            // This is awaited, so the store switch is completed only after seeding finishes.
            // LongRunning keeps this blocking work off the shared pool threads.
            // CancellationToken.None means the seed is never cancelled from here.
            await Task.Factory.StartNew(
                () => SeedFoldersWithSession(
                    value.AccessToken,
                    value.AccessTokenExpiresAtUtc,
                    value.RefreshToken,
                    value.RefreshTokenExpiresAtUtc,
                    deviceId,
                    false,
                    null,
                    value.ServerUrl,
                    folders,
                    ownerUserId,
                    liveIds,
                    refusedIds,
                    dispatchUiCallbacks: true),
                CancellationToken.None, TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach, TaskScheduler.Default);
            // A false Complete returns false even though the session has already been persisted
            // above. The finally block still disposes the switch scope.
            if (!autoStoreSwitch.Complete())
            {
                return false;
            }
            _clipboardSync.NotifySessionRepaired();
            CancelFirstRunMintRetry("a gate adopted a session");
            UpdateEmailReminderBanner();
            VellaTor.Launcher.Cross.Diagnostics.Funnel.Event("anon_session_minted");
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Ok("ONBOARD", "minted anonymous session user=" + value.UserId);
            AppendUserLog(VellaTor.Core.Localization.Loc.T("Log_SignedInThisDeviceAnon"));
            NoticeClipboardOffForNewAccount();
            return true;
        }
        finally
        {
            autoStoreSwitch?.Dispose();
        }
    }

    private async Task<AgentAuthSessionFile?> EnsureBootstrapSessionAsync(
        string rawServerUrl,
        bool newAccountChosen = false,
        Func<bool>? admissionCurrent = null,
        StrongBox<BootstrapSessionFailure>? failure = null)
    {
        // A reused StrongBox would otherwise keep a previous call's failure.
        if (failure is not null)
        {
            failure.Value = BootstrapSessionFailure.None;
        }

        // Take-and-clear: the pre-minted outcome is consumed by at most one call to this method.
        EmailVerifyOutcome? preMinted = _startFreshAdoptMint;
        _startFreshAdoptMint = null;
        string requestedRelay = RelayEndpointResolver.ResolveApiBaseUrl(rawServerUrl);
        // Admission can flip during any await, so it is rechecked after each one. A pre-mint taken
        // above is held, not dropped, whenever this call bails out.
        if (admissionCurrent?.Invoke() == false)
        {
            // Order matters: hold first, THEN fail.
            HoldUnadoptedStartFreshMint(preMinted, requestedRelay, "admission");
            return Fail(BootstrapSessionFailure.Superseded);
        }
        DiagLog.Step("AUTH", "EnsureBootstrapSessionAsync: enter");
        var existingSession = await GetOrRefreshAnyFolderAuthSessionAsync(rawServerUrl);
        if (admissionCurrent?.Invoke() == false)
        {
            HoldUnadoptedStartFreshMint(preMinted, requestedRelay, "admission");
            return Fail(BootstrapSessionFailure.Superseded);
        }
        // A live session is reused only if it has a token and is allowed for the same relay as
        // this request.
        if (existingSession is not null
            && !string.IsNullOrWhiteSpace(existingSession.AccessToken)
            && _auth.SessionAllowsRelay(existingSession, requestedRelay))
        {
            DiagLog.Ok("AUTH", "EnsureBootstrapSessionAsync: reused an existing live session");
            // The reuse path does not adopt the pre-mint; it is held unless it
            // belongs to the reused session's own account.
            if (!SameAccountId(existingSession.OwnerUserId, preMinted?.UserId))
            {
                HoldUnadoptedStartFreshMint(preMinted, requestedRelay, "live-session");
            }
            return existingSession;
        }
        // While local folders are still configured, a fresh anonymous session
        // must NOT be minted here: the configured folders would be rebound to
        // the new account.
        if (_folders.Count > 0)
        {
            DiagLog.Warn("AUTH", $"refused anonymous remint while {_folders.Count} local folder(s) remain configured; reauthentication or account-link recovery is required");
            AppendUserLog(Loc.T("Main_SessionExpiredBanner"));
            SetSessionExpiredBannerVisible(true);
            HoldUnadoptedStartFreshMint(preMinted, requestedRelay, "folders-remain");
            return Fail(BootstrapSessionFailure.FoldersRemain);
        }

        AnonymousMintFlight? flight = null;
        // The order is fixed: a start-fresh pre-mint first, then a held first-run mint for this
        // relay, and only then a joined or new mint. Only that last source sets flight.
        var minted = preMinted
            ?? TakeHeldFirstRunMint(requestedRelay)
            // A flight acquired here is SETTLED whatever this gate concluded
            // (adoption, failure, or refusal alike).
            ?? await JoinOrStartAnonymousMint(rawServerUrl, newAccountChosen, false, null, out flight);
        try
        {
            if (minted is null)
            {
                DiagLog.Warn("AUTH", "EnsureBootstrapSessionAsync: MintAnonymousAsync returned null");
                return Fail(BootstrapSessionFailure.MintFailed);
            }

            // This is checked before adoption, and the short-circuit means a superseded call never
            // adopts.
            bool superseded = admissionCurrent?.Invoke() == false;
            if (superseded || !await AdoptSessionAsync(minted))
            {
                // Recovery hold: the mint succeeded but its adoption didn't
                // complete.
                if (!IsSignedIn) HoldFirstRunMint(minted, _deviceId, "a gate did not adopt it");
                // Superseded (admission flipped mid-adoption): another path won.
                return Fail(superseded ? BootstrapSessionFailure.Superseded : BootstrapSessionFailure.AdoptFailed);
            }
        }
        finally
        {
            // TrySetResult is safe to call more than once. It releases callers waiting on this
            // flight on every path, including failure and exceptions. A flight taken from
            // preMinted or a held mint is null here, so nothing is signalled for those.
            flight?.Settled.TrySetResult();
        }
        // A flip after adoption still reports Superseded, but the adopted session stays in place.
        if (admissionCurrent?.Invoke() == false)
        {
            return Fail(BootstrapSessionFailure.Superseded);
        }
        DiagLog.Step("AUTH", "EnsureBootstrapSessionAsync: session adopted, validating device identity");

        // After an anonymous mint the device identity is validated before the
        // gates proceed, bounded to 20s so the flow cannot hang.
        _deviceIdentityReadyTask = EnsureUniqueLocalDeviceIdentityAsync();
        // On timeout the identity task keeps running and stays in _deviceIdentityReadyTask. Only
        // this call stops waiting for it.
        var completedTask = await Task.WhenAny(_deviceIdentityReadyTask, Task.Delay(TimeSpan.FromSeconds(20)));
        if (admissionCurrent?.Invoke() == false)
        {
            return Fail(BootstrapSessionFailure.Superseded);
        }
        if (!ReferenceEquals(completedTask, _deviceIdentityReadyTask))
        {
            DiagLog.Fail("AUTH", "EnsureBootstrapSessionAsync", "device identity validation timed out after 20s");
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "EnsureUniqueLocalDeviceIdentityAsync did not complete within 20s after an anonymous mint — the bootstrap session flow would otherwise have hung indefinitely with no error.",
                "auth",
                "device-identity-validation-timeout");
            ReportDeviceIdentityBlocked();
            return Fail(BootstrapSessionFailure.IdentityUnconfirmed);
        }

        // The task has already completed here. Awaiting it yields its bool, or rethrows if it
        // faulted.
        bool identityReady = await _deviceIdentityReadyTask;
        if (admissionCurrent?.Invoke() == false)
        {
            return Fail(BootstrapSessionFailure.Superseded);
        }
        if (!identityReady)
        {
            ReportDeviceIdentityBlocked();
            return Fail(BootstrapSessionFailure.IdentityUnconfirmed);
        }
        DiagLog.Ok("AUTH", "EnsureBootstrapSessionAsync: device identity validated");

        // The agent session is preferred, with the account-level session as fallback.
        var validatedSession = await _auth.ReadAgentAuthSessionAsync() ?? _auth.ReadAccountSession();
        if (validatedSession is not null)
        {
            // The session read back must belong to the requested relay, the
            // minted account and the current device id; anything else may be
            // another account's file.
            if (!string.Equals(validatedSession.ServerUrl, requestedRelay, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(validatedSession.OwnerUserId, minted.UserId, StringComparison.Ordinal)
                || !string.Equals(validatedSession.DeviceId, _deviceId, StringComparison.Ordinal))
            {
                validatedSession = null;
            }
        }
        if (validatedSession is null)
        {
            DiagLog.Warn("AUTH", "EnsureBootstrapSessionAsync: device identity validated but no session (folder-scoped or account-level) could be read back");
            return Fail(BootstrapSessionFailure.ReadbackFailed);
        }

        DiagLog.Ok("AUTH", "EnsureBootstrapSessionAsync: session ready");
        return validatedSession;

        // Every failure path goes through this helper, so the caller's failure box matches the
        // null return. It is reset to None at entry, so a success leaves None.
        AgentAuthSessionFile? Fail(BootstrapSessionFailure value)
        {
            if (failure is not null)
            {
                failure.Value = value;
            }
            return null;
        }
    }

    /// <summary>
    /// First-run anonymous account creation: mints an anonymous session with
    /// background retries and adopts it unless another path already signed in
    /// or the user is in the sign-in flow.
    /// </summary>
    private async Task BootstrapFirstRunAnonymouslyAsync(bool afterWallLift = false)
    {
        // Only the entry that switched setup on switches it off again, unless
        // the flow was handed to sign-in.
        bool ownsSetupState = !_firstRunSetupActive;
        bool handedToSignIn = false;
        if (ownsSetupState)
        {
            SetFirstRunSetupActive(true);
        }
        try
        {
            handedToSignIn = await BootstrapFirstRunAnonymouslyCoreAsync(afterWallLift);
        }
        finally
        {
            // When the flow was handed to sign-in, setup stays active for that path to finish.
            if (ownsSetupState && !handedToSignIn)
            {
                SetFirstRunSetupActive(false);
            }
        }
    }

    private async Task<bool> BootstrapFirstRunAnonymouslyCoreAsync(bool afterWallLift)
    {
        string rawServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        // Pinned per attempt, not per loop, so retries keep the same device id.
        var device = ResolveDeviceInfoForAuth();
        bool overlayShown = false;
        // The episode counter is re-read at the start of each attempt. The refusal branch compares
        // against the value from the last attempt.
        long attemptEpisode = Interlocked.Read(ref _clientBlockRaisedEpisodes);
        AnonymousMintFlight? lastFlight = null;

        // A null result means a retry loop already exists. This call then returns without starting
        // a second one.
        var retryTask = _firstRunMintRetry.TryStart(
            device,
            async (pinned) =>
            {
                var refusal = CurrentFirstRunMintRefusal(afterWallLift);
                if (refusal is not null)
                {
                    CancelFirstRunMintRetry(refusal);
                    // An Error outcome with no value is reported back after the retry loop is
                    // cancelled.
                    return new(EmailAuthOutcome.Error, null, null, null, null, false);
                }
                // Refusal capture compares against THIS episode: confirmations
                // raised while the mint was in flight belong to it.
                attemptEpisode = Interlocked.Read(ref _clientBlockRaisedEpisodes);
                // A mint another trigger already has in flight is JOINED rather
                // than started again.
                var minted = await JoinOrStartAnonymousMint(rawServerUrl, false, false, pinned, out var flight);
                lastFlight = flight;
                return new(minted is null ? flight.Outcome : EmailAuthOutcome.Ok,
                    minted,
                    minted is null ? flight.HttpStatus : null,
                    minted is null ? flight.RetryAfter : null,
                    minted is null ? flight.ErrorCode : null,
                    flight.Joined);
            },
            _firstRunMintDelay,
            (last, wait) =>
            {
                DiagLog.Warn("ONBOARD",
                    $"first-run anonymous mint failed (outcome={last.Outcome}, status={last.HttpStatus?.ToString() ?? "-"}); retrying in {wait.TotalSeconds:0}s");
                // The overlay is shown once per call, however many retries follow.
                if (!overlayShown)
                {
                    overlayShown = true;
                    ShowFirstRunOnboardingOverlay();
                }
                // Never stamp status onto a live sign-in flow: the flow owns
                // its own text on that same view.
                if (!UserInSignInFlow())
                {
                    OnboardingSignInView.SetLocalizedStatus("SignIn_Status_FirstRunRetrying", true);
                }
                SetFirstRunSetupActive(false);
            },
            (attempts, last) => DiagLog.Notice("ONBOARD", $"first-run anonymous mint still failing after {attempts} attempts (last outcome={last.Outcome}); retrying in background", "anon-first-run-mint-retry-persistent"));
        if (retryTask is null)
        {
            DiagLog.Step("ONBOARD", "first-run anonymous mint already retrying — not starting another");
            return false;
        }
        var (result, final) = await retryTask;

        // A JOINED attempt rode another caller's mint: wait for that flight to
        // settle, and a successful join drops the matching held mint.
        if (final.Shared && lastFlight is not null)
        {
            // The wait is bounded at 60 s. A timeout is only logged, and the result is still acted
            // on.
            try { await lastFlight.Settled.Task.WaitAsync(TimeSpan.FromSeconds(60)); }
            catch (TimeoutException)
            {
                DiagLog.Warn("ONBOARD", "a gate that joined the first-run mint did not settle within 60 s");
            }
            // A held mint for the same user is dropped, since this joined result already stands
            // for it.
            if (final.Value is { } joinedMint && _heldFirstRunMint?.Item1.UserId == joinedMint.UserId)
                _heldFirstRunMint = null;
        }

        // A mint that landed after the window closed still registered an
        // account — persist its session so the next launch resumes instead
        // of orphaning it.
        if (result == FirstRunMintRetryResult.Succeeded && _isClosing)
        {
            if (!IsSignedIn) PersistVerifiedProfileSession(_auth, final.Value!, AuthTokenService.IsPlaceholderDeviceId(final.Value!.DeviceId) ? _deviceId : final.Value.DeviceId);
            DiagLog.Step("ONBOARD", "first-run anonymous mint finished while closing; session persisted");
            return false;
        }
        if (result == FirstRunMintRetryResult.Cancelled || _isClosing)
        {
            DiagLog.Step("ONBOARD", "first-run anonymous mint retry stopped (signed in or window closing)");
            return false;
        }
        // A refusal while signed in is not shown to the user.
        if (result == FirstRunMintRetryResult.Refused && IsSignedIn)
        {
            // Refused because ANOTHER path signed in while this mint was in
            // flight. Not a failure to report.
            DiagLog.Step("ONBOARD", "first-run anonymous mint refused after another path signed in; nothing to show");
            return false;
        }
        if (result == FirstRunMintRetryResult.Refused)
        {
            // Record the refusal; the client-block wall is raised after the
            // status is shown when the refusal calls for it.
            long episode = Interlocked.Read(ref _clientBlockRaisedEpisodes);
            // When no new block episode was raised since the attempt began, -2 is passed.
            // Otherwise the current episode is passed.
            bool raiseWall = RecordFirstRunRefusal(
                    ref _firstRunMintRefusedAsTooOld,
                    ref _firstRunImmediateLiftEpisode,
                    episode == attemptEpisode ? -2L : episode,
                    final.ErrorCode == "client_too_old",
                    VellaTor.Core.ClientBlockState.Instance.GetBlockSnapshot() is not null);
            string refusedDetail = $"relay refused the anonymous mint (outcome={final.Outcome}, status={final.HttpStatus?.ToString() ?? "-"}); not retrying";
            if (FirstRunMintRetry.IsCapturedAsError(final.ErrorCode))
                DiagLog.Fail("ONBOARD", "anon-first-run", refusedDetail);
            else DiagLog.Step("ONBOARD", "anon-first-run: " + refusedDetail);
            ShowFirstRunOnboardingOverlay();
            // ExistingDevice takes precedence over client_too_old when the status text is chosen.
            OnboardingSignInView.SetLocalizedStatus(
                final.Outcome == EmailAuthOutcome.ExistingDevice
                    ? "SignIn_Status_ExistingDeviceRecovery"
                    : final.ErrorCode == "client_too_old"
                        ? TooOldStatusResource
                        : "SignIn_Status_FirstRunRefused",
                true);
            if (raiseWall)
            {
                ShowClientBlockWall();
            }
            return false;
        }

        // If sign-in beat the retry, that path cleaned up and owns the flow.
        if (IsSignedIn)
        {
            // A mismatch means the minted account was never adopted, and it is reported as
            // orphaned.
            string? adoptedOwner = _verifiedUserId ?? _auth.ReadAccountSession()?.OwnerUserId;
            if (!string.Equals(adoptedOwner, final.Value!.UserId, StringComparison.Ordinal))
            {
                ReportOrphanedFirstRunMint("succeeded after another sign-in completed");
            }
            return false;
        }
        if (UserInSignInFlow())
        {
            // Adopting now would switch the active view under the user's
            // pointer. Hold the session for the flow to pick up.
            HoldFirstRunMint(final.Value!, device.DeviceId, "the user is in the email flow");
            return false;
        }

        // Still at Skip (the retry beat their click): drop the now-moot
        // "retrying" hint, then adopt so setup continues under this account.
        if (overlayShown)
        {
            // The hint is cleared only when this call showed the overlay.
            OnboardingSignInView.SetStatus(string.Empty, false);
        }
        // Returning true hands first-run setup to the sign-in path.
        HandleSignedIn(final.Value!, false, true);
        return true;
    }

    /// <summary>
    /// The dialog is closed only when it is visible, the user is not mid-flow and no verification
    /// is in flight.
    /// </summary>
    internal static bool ShouldCloseSignInDialogAfterOtherRouteSignIn(bool dialogVisible, bool userInFlow, bool verifyInFlight)
    {
        return dialogVisible && !userInFlow && !verifyInFlight;
    }

    /// <summary>
    /// This only hides the dialog. Its state is reset later by
    /// CloseHiddenSignInDialogAfterSkipMint.
    /// </summary>
    private bool HideSignInDialogForSkipMint()
    {
        if (!ShouldCloseSignInDialogAfterOtherRouteSignIn(SignInDialogOverlay.IsVisible, SignInDialogView.IsUserInFlowForClose, SignInDialogView.IsVerifyInFlight))
        {
            return false;
        }
        SignInDialogOverlay.IsVisible = false;
        return true;
    }

    internal static bool ShouldFinalizeHiddenSkipMintDialog(bool dialogVisibleAgain)
    {
        return !dialogVisibleAgain;
    }

    /// <summary>
    /// If the dialog was made visible again in the meantime, it is left as it is. Bumping the focus
    /// generation lets anything holding the older value see that it is stale.
    /// </summary>
    private void CloseHiddenSignInDialogAfterSkipMint()
    {
        if (!ShouldFinalizeHiddenSkipMintDialog(SignInDialogOverlay.IsVisible))
        {
            return;
        }
        DiagLog.Step("AUTH", "sign-in completed by another route; the sign-in dialog hidden for the mint is closed");
        SignInDialogView.Reset(false, false);
        _pendingAfterSignIn = null;
        _signInDialogReturnFocus = null;
        _signInDialogFocusGeneration++;
    }

    private bool CloseSignInDialogAfterOtherRouteSignIn()
    {
        if (!ShouldCloseSignInDialogAfterOtherRouteSignIn(SignInDialogOverlay.IsVisible, SignInDialogView.IsUserInFlowForClose, SignInDialogView.IsVerifyInFlight))
        {
            return false;
        }
        DiagLog.Step("AUTH", "sign-in completed by another route; closing the open sign-in dialog");
        SignInDialogOverlay.IsVisible = false;
        SignInDialogView.Reset(false, false);
        _pendingAfterSignIn = null;
        _signInDialogReturnFocus = null;
        _signInDialogFocusGeneration++;
        return true;
    }

    private void ShowSignedInAfterSkip()
    {
        if (OnboardingOverlay.IsVisible)
        {
            OnboardingSignInView.SetStatus(string.Empty, false);
            OnboardingOverlay.IsVisible = false;
        }
        CloseSignInDialogAfterOtherRouteSignIn();
    }

    private bool VerifyInFlight()
    {
        return OnboardingSignInView.IsVerifyInFlight || SignInDialogView.IsVerifyInFlight;
    }

    /// <summary>
    /// A view's in-flow state counts only while its overlay is visible.
    /// </summary>
    private bool UserInSignInFlow()
    {
        return (OnboardingOverlay.IsVisible && OnboardingSignInView.IsUserInFlow)
            || (SignInDialogOverlay.IsVisible && SignInDialogView.IsUserInFlow);
    }

    private void HoldFirstRunMint(EmailVerifyOutcome value, string pinnedDeviceId, string reason)
    {
        // A placeholder device id is replaced by the pinned one. Any previously held mint is
        // overwritten.
        _heldFirstRunMint = (value, AuthTokenService.IsPlaceholderDeviceId(value.DeviceId) ? pinnedDeviceId : value.DeviceId);
        OnboardingSignInView.ClearLocalizedStatus("SignIn_Status_FirstRunRetrying");
        DiagLog.Step("ONBOARD", "anonymous account held, not adopted: " + reason);
    }
}
