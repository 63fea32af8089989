using System.Text.Json;
using Avalonia.Interactivity;
using Avalonia.Threading;
using VellaTor.Core.Auth;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using ILoc = VellaTor.Core.Localization.Loc;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// Hands over the held first-run account only when it was minted for the same relay URL,
    /// compared case-insensitively. Clearing the field makes the handover one-shot: a second call
    /// returns null.
    /// </summary>
    private VellaTor.Launcher.Cross.Services.EmailVerifyOutcome TakeHeldFirstRunMint(string relay)
    {
        // A mint held for another relay is not cleared here, so ReleaseHeldFirstRunMint can still
        // report it when the sign-in finishes.
        if (_heldFirstRunMint is not { } held ||
            !string.Equals(held.Mint.ServerUrl, relay, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        _heldFirstRunMint = null;
        DiagLog.Step("ONBOARD", "adopting the held first-run anonymous account");
        return held.Mint;
    }

    // Runs when a sign-in finishes. A sign-in that does not take over the held first-run
    // account leaves it alive on the relay, so it is reported instead of becoming a
    // silent orphan.
    private void ReleaseHeldFirstRunMint(VellaTor.Launcher.Cross.Services.EmailVerifyOutcome signedIn)
    {
        if (_heldFirstRunMint is not { } held)
        {
            return;
        }

        // Cleared before the comparisons so each held mint is resolved exactly once, whether it is
        // merged, handed over or reported.
        _heldFirstRunMint = null;
        if (string.Equals(held.Mint.UserId, signedIn.UserId, StringComparison.Ordinal))
        {
            return; // same account, nothing orphaned
        }

        // A different user id with the same device id means the held account's device now belongs
        // to the signed-in account, so nothing is left behind.
        if (string.Equals(signedIn.DeviceId, held.DeviceId, StringComparison.Ordinal))
        {
            DiagLog.Step("ONBOARD", "held first-run anonymous account handed this device to the sign-in");
            return;
        }

        ReportOrphanedFirstRunMint("was not merged by the sign-in");
    }

    // A first-run account that nothing adopts still owns an authorized device on the
    // relay.
    private static void ReportOrphanedFirstRunMint(string why)
    {
        DiagLog.Notice("ONBOARD",
            "first-run anonymous account " + why + "; not adopted (orphaned on the relay)",
            new[] { "anon-first-run-mint-orphaned" });
    }

    /// <summary>
    /// Retries the switch every 100 ms while a store switch or custody park is in flight. The bound
    /// counts passes, not milliseconds: 50 ticks is about 5 s plus the time each attempt takes.
    /// Returns null when abandoned, timed out, or when the switch declines with nothing in flight.
    /// </summary>
    private async Task<AccountStoreSwitchScope> SwitchAccountLocalStoresQueuedAsync(
        string incomingUserId,
        string linkedFromUserId = null,
        Func<bool> abandon = null)
    {
        var waited = 0;
        while (true)
        {
            // A worker that has been superseded abandons the switch; the newer request owns it.
            if (abandon?.Invoke() == true)
            {
                return null;
            }

            // Fall back to the stored session's owner when no verified user id is held.
            var switchScope = await SwitchAccountLocalStoresAsync(
                _verifiedUserId ?? _auth.ReadAccountSession()?.OwnerUserId,
                incomingUserId,
                linkedFromUserId);
            // The timeout is tested before the exit test below so a still-busy switch at the bound
            // raises the drop notice. A closing window skips it and returns quietly.
            if (switchScope is null &&
                (_accountStoreSwitchInFlight || _custodyParkInFlight) &&
                !_isClosing &&
                waited >= _storeSwitchMaxWaitTicks)
            {
                // The switch did not finish within the wait bound. Drop this sign-in
                // cleanly; the user has a normal Retry.
                _storeSwitchWaitTimedOut = true;
                DiagLog.Notice("ONBOARD",
                    "sign-in dropped: the account store switch did not finish within the wait; " +
                    "user must retry",
                    new[] { "sign-in-dropped-store-switch-timeout" });
                return null;
            }

            // A null scope is returned when nothing blocks a retry, because the switch itself
            // declined. It is also returned when the window is closing.
            if ((switchScope is not null ||
                 (!_accountStoreSwitchInFlight && !_custodyParkInFlight)) ||
                _isClosing)
            {
                return switchScope;
            }

            await Task.Delay(100);
            waited++;
        }
    }

    private void ShowFirstRunOnboardingOverlay()
    {
        // Prime the props before the overlay becomes visible.
        SyncSignInViewProps(OnboardingSignInView);
        if (SkipEmailWarnOverlay.IsVisible)
        {
            // A skip confirm is already up. Remember to return to the sign-in card when
            // that dialog closes instead of stacking a second one.
            _skipEmailWarnReturnsToOnboarding = true;
            return;
        }

        OnboardingOverlay.IsVisible = true;
    }

    private void CancelFirstRunMintRetry(string reason)
    {
        if (!_firstRunMintRetry.IsRunning)
        {
            return;
        }

        DiagLog.Step("ONBOARD", "cancelling first-run anonymous mint retry: " + reason);
        _firstRunMintRetry.Cancel();
    }

    // Skipping the email hides the sign-in card and shows the skip warning, which
    // returns to the card when dismissed.
    private void OnboardingSkipEmailClicked(object sender, RoutedEventArgs e)
    {
        OnboardingOverlay.IsVisible = false;
        _skipEmailWarnReturnsToOnboarding = true;
        ShowSkipEmailWarn();
    }

    // Brings the sign-in card back after the skip warning is dismissed, if it was
    // opened from the card.
    private bool TryReturnFromSkipEmailWarnToOnboarding()
    {
        if (!_skipEmailWarnReturnsToOnboarding)
        {
            return false;
        }

        _skipEmailWarnReturnsToOnboarding = false;
        OnboardingOverlay.IsVisible = true;
        return true;
    }

    /// <summary>
    /// Reuses the account minted by the previous press when it is for the same relay and its token
    /// stays valid for more than a minute. Repeated presses then do not mint extra accounts. Only a
    /// relay-accepted token yields Ok.
    /// </summary>
    private async Task<((VellaTor.Launcher.Cross.Services.EmailVerifyOutcome Mint, bool NewIdentity)? Candidate, VellaTor.Launcher.Cross.Services.EmailAuthOutcome Outcome)> MintVerifiedStartFreshAccountAsync(string rawServerUrl, string requestedRelay)
    {
        (VellaTor.Launcher.Cross.Services.EmailVerifyOutcome Mint, bool NewIdentity) candidate;
        if (_startFreshPendingMint is { } pending &&
            string.Equals(pending.Relay, requestedRelay, StringComparison.OrdinalIgnoreCase) &&
            pending.Mint.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(1))
        {
            DiagLog.Step("ONBOARD", "start fresh: reusing the account the last press minted");
            candidate = (pending.Mint, pending.NewIdentity);
        }
        else
        {
            // Reset before the mint so the outcome and new-identity flag read below come only from
            // this attempt.
            _startFreshPendingMint = null;
            _lastAnonymousMintOutcome = EmailAuthOutcome.Error;
            _lastAnonymousMintNewIdentity = false;
            var mint = await JoinOrStartAnonymousMint(rawServerUrl, true, false, null, out var startFreshFlight);
            startFreshFlight.Settled.TrySetResult();

            if (mint is null)
            {
                // A null mint whose outcome still reads Ok is reported as Error, so callers never
                // get Ok without an account.
                var mintOutcome = _lastAnonymousMintOutcome == EmailAuthOutcome.Ok
                    ? EmailAuthOutcome.Error
                    : _lastAnonymousMintOutcome;
                return (null, mintOutcome);
            }

            candidate = (mint, _lastAnonymousMintNewIdentity);
            _startFreshPendingMint = (mint, _lastAnonymousMintNewIdentity, requestedRelay);
        }

        var relayCheck = await ProbeRelaySessionAsync(requestedRelay, candidate.Mint.AccessToken);
        DiagLog.Step("ONBOARD", $"start fresh: new account check result={relayCheck}");
        if (relayCheck == RelaySessionProbe.Accepted)
        {
            return (candidate, EmailAuthOutcome.Ok);
        }

        // Only an explicit refusal discards the pending mint. An unreachable relay keeps it for
        // the next press while its token lasts.
        if (relayCheck == RelaySessionProbe.Refused)
        {
            _startFreshPendingMint = null;
        }

        // A mint that cannot be checked is not confirmed as a start-fresh account.
        return (null, EmailAuthOutcome.ServerUnreachable);
    }

    /// <summary>
    /// Accepted and Unreachable from the first probe pass through unchanged. After a refusal, only
    /// a refreshed, different token can turn the verdict to Accepted. Refused is returned only when
    /// no usable refresh token remains.
    /// </summary>
    private async Task<RelaySessionProbe> ConfirmRestoredSessionWithRelayAsync(
        AgentAuthSessionFile restored, string relay)
    {
        var verdict = await ProbeRelaySessionAsync(relay, restored.AccessToken);
        DiagLog.Step("ONBOARD", $"continue without email: restored session check result={verdict}");
        if (verdict != RelaySessionProbe.Refused)
        {
            return verdict;
        }

        // Try a refresh before declaring the session gone; a new access token gets its
        // own check.
        var refreshed = await _auth.TryRefreshAccountSessionAsync(relay);
        // A refresh that returns the same access token is not re-probed; the check falls through
        // to the refresh-token test.
        if (refreshed is not null &&
            !string.IsNullOrWhiteSpace(refreshed.AccessToken) &&
            !string.Equals(refreshed.AccessToken, restored.AccessToken, StringComparison.Ordinal))
        {
            verdict = await ProbeRelaySessionAsync(relay, refreshed.AccessToken);
            // A refusal of the refreshed token still maps to Unreachable, not Refused.
            return verdict == RelaySessionProbe.Accepted
                ? RelaySessionProbe.Accepted
                : RelaySessionProbe.Unreachable;
        }

        // A refresh token that is still valid and not known to be rejected leaves the
        // verdict open.
        if (!string.IsNullOrWhiteSpace(restored.RefreshToken)
            && restored.RefreshTokenExpiresAtUtc > DateTimeOffset.UtcNow
            && !AuthTokenService.IsRefreshTokenKnownRejected(restored.RefreshToken))
        {
            return RelaySessionProbe.Unreachable;
        }

        // Marks the token as refused by the relay before the session is declared gone.
        AuthTokenService.NoteSessionRefusedByRelay(restored.AccessToken);
        return RelaySessionProbe.Refused;
    }

    // Retires a restored unconfirmed session, but only once its key material is
    // secured. Returns false when the session has to be kept.
    private bool RetireUnconfirmedRestoredSession()
    {
        if (!_auth.HasLiveAccountSession())
        {
            return true; // already retired elsewhere: nothing to secure
        }

        if (!SecureOutgoingLegacyKeyOwner("continue-without-email"))
        {
            // Clearing the session while its keys are neither pinned nor recorded would
            // orphan them.
            AppendUserLog(LegacyKeyOwnerUnsecuredText);
            DiagLog.Step("ONBOARD", "ContinueWithoutEmailAsync: unconfirmed session kept, " +
                "its keys could be neither pinned nor recorded");
            return false;
        }

        // The material is secured, so the session can be cleared.
        _auth.ClearAccountSession();
        return true;
    }

    /// <summary>
    /// Takes and clears the pending list first, so a second call is a no-op that returns true.
    /// Returns false if the window closes or the account changes mid-way, and the remaining folders
    /// are dropped. A folder whose directory is missing is skipped but still counts toward the
    /// total: one deleted folder out of four reports 3 of 4.
    /// </summary>
    private async Task<bool> ReAddStartFreshFoldersAsync()
    {
        var folders = _startFreshFolders;
        if (folders is null)
        {
            return true;
        }

        var contactFoldersLeftOut = _startFreshContactFoldersLeftOut;
        _startFreshFolders = null;
        _startFreshContactFoldersLeftOut = 0;
        var generation = _accountGeneration.Capture();
        var added = 0;
        foreach (var folder in folders)
        {
            if (Directory.Exists(folder.LocalPath))
            {
                // Marks the folder being added for the duration of the add. The finally clears the
                // mark even if the add throws.
                _startFreshAdding = folder;
                try
                {
                    await AddFolderCoreAsync(new AddFolderPick(folder.LocalPath, folder.DisplayName));
                }
                finally
                {
                    _startFreshAdding = null;
                }
            }

            if (_isClosing || !_accountGeneration.IsCurrent(generation))
            {
                return false;
            }

            // Any binding at the same path counts as added, including one that existed before this
            // call.
            var childIndex = _folders.FindIndex(entry =>
                StarterFolderPlacement.SamePath(entry.LocalPath, folder.LocalPath));
            if (childIndex >= 0)
            {
                added++;
                // Paused is carried over only when both the ended account's folder and the new
                // binding are paused.
                if (folder.Paused && _folders[childIndex].Paused)
                {
                    // keep the folder shown as paused on this device
                    var folderVm = _folderViewModels.FirstOrDefault(row => row.FolderId == _folders[childIndex].FolderId);
                    if (folderVm is not null)
                    {
                        ApplyFolderState(folderVm, FolderSyncState.Paused);
                        folderVm.DeviceSummary = ILoc.T("Dash_DeviceSummary_PausedHere");
                    }
                }
            }
        }

        DiagLog.Step("ONBOARD", $"start fresh: {added} of {folders.Count} folder(s) added to the new account, {contactFoldersLeftOut} received folder(s) left out");
        if (added < folders.Count)
        {
            Telemetry.CaptureNotice(
                "Start fresh could not add every folder of the ended account to the new account.",
                "onboarding", new[] { "start-fresh-folder-readd-incomplete" });
        }

        // With no folders only the left-out text can show; Trim drops the leading space in that
        // case.
        var readded = folders.Count > 0
            ? ILoc.TF("Main_StartFreshFoldersReAdded", added, folders.Count)
            : string.Empty;
        if (contactFoldersLeftOut > 0)
        {
            var omitted = ILoc.TF("Main_StartFreshContactFoldersLeftOut", contactFoldersLeftOut);
            readded = (readded + " " + omitted).Trim();
        }

        if (readded.Length > 0)
        {
            ShowToast(ILoc.T("Main_ToastTitle_Folders"), readded);
        }

        return true;
    }
}
