/*
 * Completes an email sign-in after verification as one async sequence. It waits for any sign-out
 * to settle, then queues a switch of local stores to the new account. It then commits the account,
 * token, device id and session before awaiting identity repair, retired-folder rebinding, an
 * optional folder-profile offer and folder restore. An account generation captured after the
 * switch is rechecked after each await, so a newer sign-in or a closing window ends this run
 * without touching newer state. The store switch is completed only after folders restore. Failures
 * release the sign-in views' latches for a retry, and the run ends with key-custody steps and any
 * parked invite.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using VellaTor.Core.Auth;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Finishes a verified email sign-in: switches the local stores to the
    /// signed-in account, persists the session, repairs the device identity,
    /// restores folders and resumes any invite parked before the sign-in.
    /// </summary>
    private async Task FinishSignInAsync(EmailVerifyOutcome value, bool fromRecovery, bool firstRunMint)
    {
        // Waits first so a sign-out still in flight cannot clear the stores this run is about to
        // switch.
        await AwaitSignOutSettledAsync("sign-in finish");
        CancelFirstRunMintRetry("signed in");
        var signInClock = Stopwatch.StartNew();
        long signInGeneration = 0;

        void MarkStage(string stage)
            => DiagLog.Info("AUTH", $"sign-in finish: {stage} after {signInClock.ElapsedMilliseconds} ms");

        // Re-evaluated on every call, so it reflects sign-ins that happened during earlier awaits;
        // only first-run mint runs can be superseded.
        bool SupersededByAnotherSignIn()
            => firstRunMint && IsFirstRunMintOrphaned(value);

        if (SupersededByAnotherSignIn())
        {
            ReportOrphanedFirstRunMint("woke after another sign-in took the store switch");
            return;
        }

        // When pinning fails, the run stops before any store switch and releases the success latch
        // on whichever view started it (recovery dialog or onboarding), so the user can submit
        // again.
        if (!PinLegacyClipboardKeysToOutgoingOwner(value.UserId))
        {
            await Task.Yield();
            (fromRecovery ? SignInDialogView : OnboardingSignInView).ReleaseSuccessLatchForRetry();
            return;
        }

        // The predicate lets the queued switch be abandoned while waiting; a null result means no
        // switch took place, and a non-null one is disposed at method exit by the using
        // declaration.
        using var storeSwitch = await SwitchAccountLocalStoresQueuedAsync(
            value.UserId, value.LinkedFromUserId, SupersededByAnotherSignIn);
        MarkStage("account store switch");
        if (storeSwitch == null && SupersededByAnotherSignIn())
        {
            ReportOrphanedFirstRunMint("woke after another sign-in took the store switch");
            return;
        }

        // A null switch that was not superseded is a failed or timed-out wait; the timeout flag is
        // cleared here so only this retry shows the timeout status.
        if (storeSwitch == null)
        {
            await Task.Yield();
            EmailSignInView signInView = fromRecovery ? SignInDialogView : OnboardingSignInView;
            signInView.ReleaseSuccessLatchForRetry();
            if (_storeSwitchWaitTimedOut)
            {
                _storeSwitchWaitTimedOut = false;
                signInView.SetLocalizedStatus("SignIn_Status_StoreSwitchTimeout", true);
            }
            return;
        }

        ReleaseHeldFirstRunMint(value);
        // Resolved before the generation advances so it still reads the previous profile name; it
        // is null for first-run mints or when no email came back, leaving nothing to compare.
        var priorProfileName = firstRunMint || string.IsNullOrWhiteSpace(value.Email) ? null : ResolveOwnProfileName();
        // Advance then capture: a generation of 4 becomes 5 and signInGeneration is 5; a later
        // sign-in moves it to 6, so every IsCurrent(5) check below fails and this run returns.
        AdvanceAccountGeneration();
        signInGeneration = _accountGeneration.Capture();
        using var macCustody = HoldSignInMacCustody();

        _displayNameChangeNotice = ShouldNoticeDisplayNameChange(priorProfileName)
            ? (signInGeneration, priorProfileName, EmailLocalPart(value.Email))
            : null;
        _verifiedUserId = value.UserId;
        NoteSignInCommitted(value.UserId,
            AuthTokenService.IsPlaceholderDeviceId(value.DeviceId) ? _deviceId : value.DeviceId);
        if (!firstRunMint)
        {
            SolicitedAuthLinkTracker.Default.Clear();
        }
        PreviousAccountFolderIds();
        _signedOutDeliberately = false;
        if (!string.IsNullOrWhiteSpace(value.Email))
        {
            _accountEmail = value.Email.Trim();
        }
        // First-run mints count as confirmed even without an email, so the confirmed generation is
        // recorded for them too.
        if (firstRunMint || !string.IsNullOrWhiteSpace(value.Email))
        {
            _accountEmailConfirmedGeneration = _accountGeneration.Capture();
        }
        RefreshAccountStatus();
        _settingsView.SetToken(value.AccessToken);
        if (!AuthTokenService.IsPlaceholderDeviceId(value.DeviceId))
        {
            _deviceId = value.DeviceId;
        }
        PriorDeviceIdHistory.Remember(PriorDeviceIdHistory.DefaultPath, _deviceId);

        Task<bool>? freshEmailGrant = null;
        // The email custody grant starts only when no minted-account grant applied; it runs in the
        // background and is awaited near the end, after mac custody is released.
        if (!GrantFreshAccountKeyCustodyIfMinted(value.UserId)
            && !string.IsNullOrWhiteSpace(value.Email)
            && FreshEmailGrantApplies())
        {
            freshEmailGrant = GrantFreshEmailAccountKeyCustodyAsync(value);
        }

        ProductAnalytics.Configure(_deviceId, _verifiedUserId, _planState?.Plan);
        // Writes the resolved _deviceId rather than value.DeviceId, so a placeholder id is not
        // stored in the session.
        _auth.WriteAgentAuthSession(value.AccessToken, value.AccessTokenExpiresAtUtc, value.RefreshToken,
            value.RefreshTokenExpiresAtUtc, null, _deviceId, value.UserId, true, true, value.ServerUrl);
        SaveSettings();
        MarkAccountSessionRecovered();
        SkipEmailWarnOverlay.IsVisible = false;
        _skipEmailWarnReturnsToOnboarding = false;

        // Stored in the shared field as well as awaited here.
        _deviceIdentityReadyTask = EnsureUniqueLocalDeviceIdentityAsync();
        var identityReady = await _deviceIdentityReadyTask;
        MarkStage("device identity check");
        if (!identityReady)
        {
            // A stale or closing run returns silently; only the current run reports the block and
            // frees both views' verification latches.
            if (_isClosing || !_accountGeneration.IsCurrent(signInGeneration))
            {
                return;
            }
            ReportDeviceIdentityBlocked();
            SignInDialogView.ReleaseVerificationLatch();
            OnboardingSignInView.ReleaseVerificationLatch();
            return;
        }
        if (_isClosing || !_accountGeneration.IsCurrent(signInGeneration))
        {
            return;
        }

        // Reads the session as stored after identity repair and matches it to this user, device
        // and server; a missing session, or one not allowed to relay to the current server, blocks
        // the device identity.
        var session = SelectPostIdentityRepairSession(
            _auth.ReadAccountSession(), value.UserId, _deviceId, value.ServerUrl);
        if (session is null || !_auth.SessionAllowsRelay(session, _auth.ServerUrl))
        {
            DiagLog.Fail("AUTH", "post-identity-session", "verified account session unavailable after identity repair", null);
            _deviceIdentityBlocked = true;
            SetDeviceIdentityBlockedReason("verified account session unavailable after identity repair", false);
            ReportDeviceIdentityBlocked();
            SignInDialogView.ReleaseVerificationLatch();
            OnboardingSignInView.ReleaseVerificationLatch();
            return;
        }

        // The predicate lets rebinding stop early once the window closes or a newer sign-in takes
        // over.
        await RebindRetiredFoldersAsync(value.RetiredFolders,
            () => !_isClosing && _accountGeneration.IsCurrent(signInGeneration));
        if (_isClosing || !_accountGeneration.IsCurrent(signInGeneration))
        {
            return;
        }

        bool onboardingHidden;
        bool signInDialogHidden;
        // The offer may hide the onboarding or sign-in overlays; the returned flags say which ones
        // to show again if the run cannot go on.
        if (value.FolderProfileSelectionRequired)
        {
            (onboardingHidden, signInDialogHidden) = await OfferDeviceFolderProfileRestoreAsync(session,
                () => !_isClosing && _accountGeneration.IsCurrent(signInGeneration));
        }
        else
        {
            onboardingHidden = false;
            signInDialogHidden = false;
        }

        // A stale or closing run puts back any overlay the profile offer hid, then returns below.
        if (_isClosing || !_accountGeneration.IsCurrent(signInGeneration))
        {
            RestoreOverlaysHiddenForProfileOffer(onboardingHidden, signInDialogHidden);
        }
        if (_isClosing || !_accountGeneration.IsCurrent(signInGeneration))
        {
            return;
        }

        var foldersRestored = await InitializeFoldersForSignedInSessionAsync(session, true);
        MarkStage("folder restore");
        // A failed restore is treated as a blocked identity, and overlays hidden by the profile
        // offer are shown again so the user is not left without a sign-in surface.
        if (!foldersRestored)
        {
            if (_isClosing || !_accountGeneration.IsCurrent(signInGeneration))
            {
                return;
            }
            _deviceIdentityBlocked = true;
            SetDeviceIdentityBlockedReason("verified account session unavailable while restoring folders", false);
            ReportDeviceIdentityBlocked();
            SignInDialogView.ReleaseVerificationLatch();
            OnboardingSignInView.ReleaseVerificationLatch();
            if (onboardingHidden)
            {
                OnboardingOverlay.IsVisible = true;
            }
            if (signInDialogHidden)
            {
                SignInDialogOverlay.IsVisible = true;
            }
            return;
        }
        if (_isClosing || !_accountGeneration.IsCurrent(signInGeneration))
        {
            return;
        }

        // If the switch cannot complete, the latches are freed and hidden overlays are restored;
        // the uncompleted switch is then disposed at method exit.
        if (!storeSwitch.Complete())
        {
            SignInDialogView.ReleaseVerificationLatch();
            OnboardingSignInView.ReleaseVerificationLatch();
            if (onboardingHidden)
            {
                OnboardingOverlay.IsVisible = true;
            }
            if (signInDialogHidden)
            {
                SignInDialogOverlay.IsVisible = true;
            }
            return;
        }

        RefreshSettingsIdentityForNewAccount();
        if (ShouldRefreshContactsAfterSignIn(FeatureFlags.Contacts, Shell.CurrentRoute))
        {
            await RefreshContactsAsync(null);
            MarkStage("contacts refresh");
            if (_isClosing || !_accountGeneration.IsCurrent(signInGeneration))
            {
                return;
            }
        }

        if (_remoteAccessEnabled)
        {
            StartRemoteAccessListener(true, false);
        }
        AppendUserLog(Loc.T("Log_SignedInThisDevice"));
        SetSessionExpiredBannerVisible(false);
        MarkAccountSessionRecovered();
        _clipboardSync.NotifySessionRepaired();
        // Clipboard sync is enabled again only when its checkbox is ticked and no self-disable is
        // pending.
        if (ClipboardSyncCheckBox.IsChecked == true && !_clipboardSelfDisablePending)
        {
            _clipboardSync.Enable();
        }
        NoticeClipboardOffForNewAccount();
        if (ShouldAutoStartAgentsAfterSignIn(_folderRunner.IsRunning, _folderRunner.HasPendingStart, _folders))
        {
            StartClicked(null, new RoutedEventArgs());
        }
        UpdateEmailReminderBanner();

        // The deferred action is taken and the field cleared before invoking it, so it runs at
        // most once and sees a null field if it re-enters.
        if (fromRecovery)
        {
            SignInDialogOverlay.IsVisible = false;
            var afterSignIn = _pendingAfterSignIn;
            _pendingAfterSignIn = null;
            afterSignIn?.Invoke();
        }
        else
        {
            OnboardingOverlay.IsVisible = false;
            CloseSignInDialogAfterOtherRouteSignIn();
            if (OnboardingSignInView.IsAwaitingSignInFinish)
            {
                OnboardingSignInView.Reset(false, false);
            }
        }

        StartDeviceListAutoRefresh();
        MarkStage("done");
        // Released here instead of at method exit, so the awaited email grant and the key-custody
        // steps below run outside the sign-in custody hold.
        macCustody.Dispose();

        if (freshEmailGrant != null)
        {
            await freshEmailGrant;
        }

        // Key-custody steps run only for the current, non-closing run with no parked invite; a
        // Restarting result from either migration ends the method.
        if (!_isClosing && _accountGeneration.IsCurrent(signInGeneration) && string.IsNullOrWhiteSpace(_pendingInviteUrl))
        {
            if (await TryAutoEnrollKeylessMacDeviceCustodyAsync(default) == MacKeyRecoveryResult.Restarting)
            {
                return;
            }
            if (await TryAutoMigrateReadableLegacyMacCustodyAsync(default) == MacKeyRecoveryResult.Restarting)
            {
                return;
            }
            if (_ownKeyOperationReads?.HasUnreadableSlots ?? false)
            {
                await HandleMacOwnKeyUnavailableNoticeAsync(Volatile.Read(ref _ownKeyNoticeRevision));
            }
        }

        // Pending invite fields are cleared before the join overlay opens, so the invite is not
        // replayed by a later sign-in.
        if (!string.IsNullOrWhiteSpace(_pendingInviteUrl))
        {
            var inviteUrl = _pendingInviteUrl;
            // Auto-submit needs both the parked flag and an owner match against the stored account
            // anchor; a parked invite whose owner differs opens for manual confirmation and is
            // logged.
            var autoSubmit = _pendingInviteAutoSubmit
                && ShouldAutoSubmitRecoveredInvite(_pendingInviteOwnerUserId, _auth.ReadAccountOwnerAnchor());
            var wasParkedForAutoSubmit = _pendingInviteAutoSubmit;
            _pendingInviteUrl = null;
            _pendingInviteAutoSubmit = false;
            _pendingInviteOwnerUserId = null;
            OnboardingOverlay.IsVisible = false;
            OpenJoinFolderOverlay(inviteUrl, false);
            if (autoSubmit)
            {
                StartGuardedJoinConfirmRun();
            }
            else if (wasParkedForAutoSubmit)
            {
                DiagLog.Warn("JOIN", "parked invite not auto-submitted: the restored account is not the one it was parked for");
            }
        }
    }
}
