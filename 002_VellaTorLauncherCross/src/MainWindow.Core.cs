using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using SkiaSharp;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// The finally runs on every exit, including a throw from the core. The in-flight count
    /// therefore always drops back and the settle always runs.
    /// </summary>
    private async void HandleSignedIn(VellaTor.Launcher.Cross.Services.EmailVerifyOutcome value, bool fromRecovery, bool firstRunMint = false)
    {
        // BOTH surfaces rely on an in-flight finish guard: the settle below must not close or re-arm a
        // surface while a finish is still running. The counter (not a bool) keeps an overlapping
        // finish from clearing the guard under the handler that still depends on it.
        _signInFinishesInFlight++;
        if (_signInFinishesInFlight == 1)
        {
            // Fresh attempt: no committed identity yet. Cleared ONLY at a new attempt start (not at
            // this handler's end) so the settle guard in the finally below can still see the identity
            // the handler committed.
            _signInCommittedUserId = null;
        }
        // Reset on every finish, not only the first. The first-run setup flag is cleared below,
        // before the settle, so the settle sees the final state.
        _firstRunMintRefusedAsTooOld = false;
        try
        {
            await FinishSignInAsync(value, fromRecovery, firstRunMint);
        }
        finally
        {
            _signInFinishesInFlight--;
            if (firstRunMint)
            {
                SetFirstRunSetupActive(false);
            }
            // Settle AFTER the guard releases (so settle-time closes see a clear guard), on EVERY
            // return path — including a superseded success that bailed early.
            SettleOnboardingAfterSignInFinish();
        }
    }

    /// <summary>
    /// The committed id set here is what the settle guard compares against the live session to
    /// decide between Close and Release.
    /// </summary>
    private void NoteSignInCommitted(string userId, string deviceId)
    {
        _signInCommittedUserId = userId;
        // A new account is established: a later mint belongs to the next sign-in.
        _firstRunMintRefusedAsTooOld = false;
        // A user-driven sign-in CLEARS the ended marker for this (account, device): the user signing
        // in again IS the reactivation the marker was waiting for.
        AuthTokenService.ForgetAccountEndedByServerAction(userId, deviceId);
        // Restore the returning account's own saved clipboard state rather than inheriting
        // another account's preference.
        RestoreClipboardStateForReturningAccount(userId);
        // Always clear the capture and the not-adopted latch at a switch — the retry affordance
        // belongs to one attempt, and a different user can never inherit a previous identity's
        // literal.
        ForgetStartFreshMint();
    }

    // Remembers an unadopted start-fresh mint so the next press can pick it up.
    private AgentAuthSessionFile HoldUnadoptedStartFreshMint(
        VellaTor.Launcher.Cross.Services.EmailVerifyOutcome preMinted,
        string relay,
        string cause)
    {
        if (preMinted == null)
        {
            return null;
        }
        // A SECOND unadopted hop must not overwrite the FIRST's evidence: only the first capture
        // wins for the relay and the new-identity flag.
        _startFreshPendingMint ??= (preMinted, _lastAnonymousMintNewIdentity, relay);
        DiagLog.Notice(
            "AUTH",
            $"start fresh: the new account was not adopted ({cause}); held for the next press",
            new[] { "start-fresh-mint-held-unadopted", cause });
        // Both paths return null, so the caller always proceeds as if no session was adopted. The
        // held mint is only picked up by a later press.
        return null;
    }

    private void ForgetStartFreshMint()
    {
        _startFreshPendingMint = null;
        _startFreshAdoptMint = null;
    }

    /// <summary>
    /// A blank value on either side never matches, so two null ids are not the same account. The
    /// comparison trims and ignores case, so " AbC " matches "abc".
    /// </summary>
    internal static bool SameAccountId(string a, string b) =>
        !string.IsNullOrWhiteSpace(a)
        && !string.IsNullOrWhiteSpace(b)
        && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);


    // When a finish ended without a live session, the guard must LET GO (Release) so the
    // surface's "Try again" panel appears instead of staying stuck.

    // Nothing to do while the surface is hidden, not awaiting a finish, or a finish is still in
    // flight. Close only when the live session is signed in, not identity-blocked, and belongs to
    // the account the finish committed; otherwise release the surface for another attempt.
    internal static OnboardingFinishAction ResolveOnboardingAfterSignInFinish(
        bool overlayVisible,
        bool viewAwaitingFinish,
        int finishesInFlight,
        bool signedIn,
        bool identityBlocked,
        bool liveSessionIsFinishedAccount = true)
    {
        // This check comes first: a hidden surface, one not awaiting a finish, or any finish still
        // running yields None, even when signed in. So an overlapping finish never releases or
        // closes the surface.
        if (!overlayVisible || !viewAwaitingFinish || finishesInFlight > 0)
        {
            return OnboardingFinishAction.None;
        }
        // Signed out, identity-blocked, or a live session for a different account all lead to
        // Release.
        if (!(signedIn && !identityBlocked && liveSessionIsFinishedAccount))
        {
            return OnboardingFinishAction.Release;
        }
        return OnboardingFinishAction.Close;
    }

    private void SettleOnboardingAfterSignInFinish()
    {
        if (_isClosing)
        {
            return;
        }
        // Each surface settles in its own try, so a throw while settling onboarding still lets the
        // sign-in dialog settle.
        try
        {
            SettleSignInSurface(OnboardingOverlay, OnboardingSignInView, "onboarding");
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("sign-in settle guard threw (onboarding)", ex);
        }
        try
        {
            SettleSignInSurface(SignInDialogOverlay, SignInDialogView, "sign-in-dialog");
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("sign-in settle guard threw (sign-in-dialog)", ex);
        }
    }

    private void SettleSignInSurface(Control overlay, VellaTor.Launcher.Cross.Controls.EmailSignInView view, string surface)
    {
        var action = ResolveOnboardingAfterSignInFinish(
            overlay.IsVisible,
            view.IsAwaitingSignInFinish,
            _signInFinishesInFlight,
            IsSignedIn,
            _deviceIdentityBlocked,
            SameAccountId(_verifiedUserId ?? _auth.ReadAccountSession()?.OwnerUserId, _signInCommittedUserId));
        switch (action)
        {
            case OnboardingFinishAction.Close:
                DiagLog.Warn("AUTH", $"sign-in finished without closing {surface}; closing it now");
                Telemetry.CaptureNotice(
                    $"The {surface} surface stayed open after a successful sign-in (superseded finish); closed by the settle guard.",
                    "auth",
                    new[] { "signin-surface-left-open-after-signin", surface });
                overlay.IsVisible = false;
                view.Reset(false, false);
                // Only the sign-in dialog carries a deferred after-sign-in action. Onboarding
                // never runs it.
                if (ReferenceEquals(view, SignInDialogView))
                {
                    // The deferred action is disposable, not replayable: take it before running it.
                    var pending = _pendingAfterSignIn;
                    _pendingAfterSignIn = null;
                    pending?.Invoke();
                }
                break;
            case OnboardingFinishAction.Release:
                DiagLog.Warn("AUTH", $"sign-in finish ended without a live session; re-arming {surface}");
                view.ReleaseVerificationLatch();
                break;
        }
    }

    // The session to use after an identity repair: only one that still has a token and matches
    // the expected owner, device and relay.
    internal static AgentAuthSessionFile SelectPostIdentityRepairSession(
        AgentAuthSessionFile current,
        string expectedOwnerUserId,
        string deviceId,
        string expectedRelay)
    {
        // A blank relay, or a session with no token, returns null before any ownership match.
        if (string.IsNullOrWhiteSpace(expectedRelay)
            || string.IsNullOrWhiteSpace(current?.AccessToken)
            || !AuthTokenService.PriorOwnerSessionMatches(current, expectedRelay, deviceId, expectedOwnerUserId))
        {
            return null;
        }
        return current;
    }

    private async Task<(bool HidOnboarding, bool HidSignInDialog)> OfferDeviceFolderProfileRestoreAsync(
        AgentAuthSessionFile session,
        Func<bool> isCurrent)
    {
        var relayBase = (session.ServerUrl ?? string.Empty).Trim();
        // A blank or non-absolute server URL skips the offer without any request.
        if (string.IsNullOrWhiteSpace(relayBase) || !Uri.TryCreate(relayBase, UriKind.Absolute, out _))
        {
            return (false, false);
        }

        var client = new DeviceFolderProfileClient(relayBase);
        DeviceFolderProfileListResponse listed;
        try
        {
            listed = await client.ListAsync(
                session.AccessToken,
                TimeSpan.FromSeconds(15)).ConfigureAwait(true);
            // After each await, a superseded attempt returns quietly. Nothing is logged or
            // reported, and no picker opens for it.
            if (!isCurrent())
            {
                return (false, false);
            }
        }
        catch (Exception ex)
        {
            if (!isCurrent())
            {
                return (false, false);
            }
            DiagLog.Fail("FOLDER-PROFILE", "list", $"transport failure: {ex.GetType().Name}");
            ReportFolderProfileTransportFailure(
                "list",
                "Could not reach /me/device-folder-profiles; the folder-selection offer was skipped.",
                ex);
            // Transport failures and relay refusals leave the user the same log line. Telemetry
            // keeps them apart.
            AppendLog("Folder selection templates could not be loaded; the existing defaults were kept.");
            return (false, false);
        }
        if (!listed.Succeeded)
        {
            DiagLog.Fail(
                "FOLDER-PROFILE",
                "list",
                $"relay refused status={listed.FailureStatusCode}");
            Telemetry.CaptureNotice(
                $"The relay refused /me/device-folder-profiles (HTTP {listed.FailureStatusCode}); "
                + "the folder-selection offer was skipped and the existing defaults were kept.",
                "folder-profile",
                new[] { $"folder-profile-list-refused-{listed.FailureStatusCode}" });
            AppendLog("Folder selection templates could not be loaded; the existing defaults were kept.");
            return (false, false);
        }
        var devices = listed.Profiles;
        if (devices.Count == 0)
        {
            // Nothing to offer: never open a modal for an empty list.
            return (false, false);
        }

        // Dismiss whichever sign-in surface is currently showing — the first-run onboarding
        // overlay, the sign-in sheet, or both — and remember what was hidden.
        var hidOnboarding = OnboardingOverlay.IsVisible;
        var hidSignInDialog = SignInDialogOverlay.IsVisible;
        // Both overlays can be visible at once. Each is hidden and remembered separately.
        if (hidOnboarding)
        {
            OnboardingOverlay.IsVisible = false;
        }
        if (hidSignInDialog)
        {
            // The picker is an OWNED modal dialog; the sign-in sheets are plain overlays below
            // it and do not restack above it. With both hidden, only the picker is on screen.
            SignInDialogOverlay.IsVisible = false;
        }

        var dialog = new DeviceFolderProfileDialog(
            devices,
            sourceDeviceId => ApplyFolderProfileAsync(client, session, sourceDeviceId, isCurrent));

        // Tracked so the server-ended paths can request a close of THIS exact picker
        // instance (DismissFolderProfileDialogForEndedSession); cleared after ShowDialog.
        _openFolderProfileDialog = dialog;

        try
        {
            // The dialog's result is not used. Which overlays were hidden is returned whatever the
            // user picked.
            await dialog.ShowDialog<bool>(this);
        }
        catch
        {
            // Bring the hidden overlays back only while the window stays open and no live
            // session remains.
            RestoreOverlaysHiddenForProfileOffer(hidOnboarding, hidSignInDialog);
            throw;
        }
        finally
        {
            // Clear the field only if it still points at this picker. A newer picker's tracking
            // stays intact, and a dismissal that already nulled it stays cleared.
            if (ReferenceEquals(_openFolderProfileDialog, dialog))
            {
                _openFolderProfileDialog = null;
            }
        }
        return (hidOnboarding, hidSignInDialog);
    }


    // Request THIS exact picker (the one this sign-in attempt opened) to close when the account
    // session ends under it. No-op when no picker is open.
    private void DismissFolderProfileDialogForEndedSession()
    {
        var dialog = _openFolderProfileDialog;
        if (dialog == null)
        {
            return;
        }
        // Clear the field before dismissing, so a second ended-session call finds nothing and does
        // nothing.
        _openFolderProfileDialog = null;
        DiagLog.Step("FOLDER-PROFILE", "closing the folder selection picker: the account session ended");
        dialog.DismissForEndedSession();
    }

    // Restore the overlays the profile offer hid, but never onto a closing window, and only
    // when no live session remains.
    internal static bool ShouldRestoreOverlaysHiddenForProfileOffer(bool isClosing, bool hasLiveSession) =>
        !isClosing && !hasLiveSession;

    private void RestoreOverlaysHiddenForProfileOffer(bool onboarding, bool signInDialog)
    {
        if (!ShouldRestoreOverlaysHiddenForProfileOffer(_isClosing, _auth.HasLiveAccountSession()))
        {
            return;
        }
        if (onboarding)
        {
            OnboardingOverlay.IsVisible = true;
        }

        if (signInDialog)
        {
            SignInDialogOverlay.IsVisible = true;
        }
    }

    // The token for an apply: a fresh (or, on request, refreshed) session of the same owner,
    // falling back to the token the picker was opened with.
    private async Task<string> ResolveFolderProfileApplyTokenAsync(AgentAuthSessionFile opened, bool refresh)
    {
        var relay = RelayEndpointResolver.ResolveApiBaseUrl((opened.ServerUrl ?? string.Empty).Trim());
        var current = refresh
            ? await _auth.TryRefreshAccountSessionAsync(relay)
            : await _auth.ResolveFreshAccountSessionAsync(relay, _folders.Select(folder => folder.LocalPath));
        // The owner must match exactly, case included. That is stricter than SameAccountId. Any
        // mismatch, a failed refresh or a blank token falls back to the token the picker opened
        // with.
        return current != null
            && !string.IsNullOrWhiteSpace(current.AccessToken)
            && string.Equals(current.OwnerUserId, opened.OwnerUserId, StringComparison.Ordinal)
            ? current.AccessToken
            : opened.AccessToken;
    }

    // Copies the chosen device's folder selection. Token freshness is checked before the apply;
    // while the caller sits on the open picker the cached token can lapse, so on a 401 one
    // access-token refresh is made and the apply retried once with the new token.
    private async Task<FolderProfileApplyDialogOutcome> ApplyFolderProfileAsync(
        DeviceFolderProfileClient client,
        AgentAuthSessionFile opened,
        string sourceDeviceId,
        Func<bool> isCurrent)
    {
        DeviceFolderProfileApplyResponse applied;
        try
        {
            var accessToken = await ResolveFolderProfileApplyTokenAsync(opened, refresh: false);
            if (!isCurrent())
            {
                return FolderProfileApplyDialogOutcome.Abandoned;
            }
            applied = await client.ApplyAsync(accessToken, sourceDeviceId, TimeSpan.FromSeconds(20));
            if (!isCurrent())
            {
                return FolderProfileApplyDialogOutcome.Abandoned;
            }
            if (applied.FailureStatusCode == 401)
            {
                var refreshedToken = await ResolveFolderProfileApplyTokenAsync(opened, refresh: true);
                if (!isCurrent())
                {
                    return FolderProfileApplyDialogOutcome.Abandoned;
                }
                // Retry only when the refresh produced a different token. Otherwise the 401
                // response stands and is reported as a refusal below. This gives at most two apply
                // calls per press.
                if (!string.Equals(refreshedToken, accessToken, StringComparison.Ordinal))
                {
                    applied = await client.ApplyAsync(refreshedToken, sourceDeviceId, TimeSpan.FromSeconds(20));
                    if (!isCurrent())
                    {
                        return FolderProfileApplyDialogOutcome.Abandoned;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            if (!isCurrent())
            {
                return FolderProfileApplyDialogOutcome.Abandoned;
            }
            DiagLog.Fail("FOLDER-PROFILE", "apply", $"transport failure: {ex.GetType().Name}");
            ReportFolderProfileTransportFailure(
                "apply",
                "Could not reach /me/device-folder-profiles/apply; the folder selection was not copied.",
                ex);
            return FolderProfileApplyDialogOutcome.Refused(Loc.T("RestoreFolders_Unreachable"));
        }
        if (!applied.Succeeded)
        {
            DiagLog.Fail("FOLDER-PROFILE", "apply", $"relay refused {applied.Describe()}");
            // The telemetry tag uses the relay's failure code, then the HTTP status, then
            // "unknown".
            var refusal = applied.FailureCode ?? applied.FailureStatusCode?.ToString() ?? "unknown";
            Telemetry.CaptureNotice(
                $"The relay refused the folder-selection copy ({applied.Describe()}); nothing was changed.",
                "folder-profile",
                new[] { "folder-profile-apply-refused-" + refusal });
            return FolderProfileApplyDialogOutcome.Refused(Loc.T(DeviceFolderProfileDialog.RefusalKey(applied)));
        }
        AppendUserLog(Loc.TPF("RestoreFolders_Applied", applied.Result.EnabledFolderCount));
        return FolderProfileApplyDialogOutcome.Done;
    }

    // Unreachable relays are expected noise (notice); anything else is an error.
    private static void ReportFolderProfileTransportFailure(string step, string message, Exception ex)
    {
        // TaskCanceledException also covers HttpClient timeouts, so a slow relay is reported as a
        // notice, not as an error.
        if (ex is HttpRequestException or TaskCanceledException or TimeoutException)
        {
            Telemetry.CaptureNotice(
                $"{message} ({ex.GetType().Name})",
                "folder-profile",
                new[] { $"folder-profile-{step}-unreachable-{ex.GetType().Name}" });
            return;
        }
        Telemetry.CaptureError(message, ex);
    }

    internal static bool ShouldRefreshContactsAfterSignIn(bool contactsEnabled, string currentRoute)
    {
        return contactsEnabled
            && string.Equals(currentRoute, ContactsRoute, StringComparison.Ordinal);
    }

    /// <summary>
    /// Same predicate as after sign-in, kept separate so the two triggers can diverge.
    /// </summary>
    internal static bool ShouldRefreshContactsOnLivePoll(bool contactsEnabled, string currentRoute)
    {
        return contactsEnabled
            && string.Equals(currentRoute, ContactsRoute, StringComparison.Ordinal);
    }

    // One membership cycle per device refresh: the devices call runs ONCE per cycle and the
    // authoritative membership refresh receives that devices task; the cycle completes when both
    // have finished.
    internal static async Task RunLiveAuthoritativeMembershipCycleAsync(
        Func<Task, Task> refreshAuthoritativeMembership,
        Func<Task> refreshDevices)
    {
        // The devices call starts first, and that same task is passed to the membership refresh.
        // The devices call therefore runs once per cycle, and the membership refresh can await it.
        var devicesRefresh = refreshDevices();
        // WhenAll completes only when both have finished. A fault in either surfaces to the
        // caller.
        await Task.WhenAll(devicesRefresh, refreshAuthoritativeMembership(devicesRefresh));
    }

    internal static Task RunDeviceRefreshTickAsync(
        Action startIndependentRefreshes,
        Func<Task> runMembershipCycle)
    {
        // Independent refreshes are started and not awaited. Only the membership cycle's task is
        // returned.
        startIndependentRefreshes();
        return runMembershipCycle();
    }

    internal static bool ShouldRefreshContactProjectionOnLivePoll(
        bool contactsEnabled,
        string currentRoute)
    {
        // The contact projection refreshes on every live poll while contacts are enabled,
        // whatever page is showing.
        return contactsEnabled;
    }

    // Contacts folder context: the page request may carry the selected
    // folder and wins; otherwise the launcher current folder (null when blank) and then
    // the last launch snapshot active folder.
    internal static string ResolveContactsFolderContext(
        string requestedFolderId,
        string currentFolderId,
        string activeFolderId)
    {
        // Whitespace-only ids count as absent, and the chosen id is trimmed, so "  f1 " becomes
        // "f1". When all three are blank, the result is null.
        if (!string.IsNullOrWhiteSpace(requestedFolderId))
        {
            return requestedFolderId.Trim();
        }
        if (!string.IsNullOrWhiteSpace(currentFolderId))
        {
            return currentFolderId.Trim();
        }
        if (!string.IsNullOrWhiteSpace(activeFolderId))
        {
            return activeFolderId.Trim();
        }
        return null;
    }

    private void SyncSignInViewProps(VellaTor.Launcher.Cross.Controls.EmailSignInView view)
    {
        view.ServerUrl = (ServerUrlTextBox.Text ?? "").Trim();
        var canonicalDeviceId = AuthTokenService.ResolveSignInDeviceId(
            AuthTokenService.TryReadAgentDeviceId(_auth.ActiveFolderPath),
            AuthTokenService.TryReadAgentDeviceId(DefaultFolderUnlessPreviousAccounts()),
            _deviceId);
        // When no stored id resolves, a new 32-hex-digit id without hyphens is made. It is kept in
        // _deviceId, so later calls reuse it instead of minting another.
        _deviceId = string.IsNullOrEmpty(canonicalDeviceId)
            ? Guid.NewGuid().ToString("N")
            : canonicalDeviceId;
        view.DeviceId = _deviceId;
        view.DeviceName = EnsureLocalDeviceName();
        view.PlatformName = LauncherHelpers.GetPlatformToken();
        view.PublicKey = GetDevicePublicKey();
        view.PriorOwnerBearerProvider = ResolvePriorOwnerBearerForVerifyAsync;
        view.KeyProofFactory = OwnDeviceKeyProofFactory();
        view.ConfirmAccountMoveAsync = ConfirmSignInAccountMoveAsync;
        view.BeforeVerifyAsync = ReferenceEquals(view, SignInDialogView) ? SignInOverlay_AwaitSignOutSettledAsync : SignIn_AwaitSignOutSettledAsync;
        // A fresh device id for an account switch, offered only while no usable account
        // session remains.
        view.AccountSwitchDeviceIdProvider = () => !_auth.HasUsableAccountSession()
            ? Guid.NewGuid().ToString("N")
            : null;
        // Source for the sign-in surface's switch bootstrap: device ids THIS install
        // previously held as its own, so the server can ratify the release on its own
        // ownership evidence.
        PriorDeviceIdHistory.Remember(PriorDeviceIdHistory.DefaultPath, _deviceId);
        view.AccountSwitchPriorDeviceIdsProvider = () => PriorDeviceIdHistory.Read(PriorDeviceIdHistory.DefaultPath);
        view.RebindableEmptyFolderIdsProvider = () => LocallyEmptyFolderIds(
            _folders,
            IsLocallyEmptyFolderDirectory);
    }

    // Key proofs are signed with this device's own key pair, and only when one already exists.
    private DeviceKeyProofClient.ProofFactory OwnDeviceKeyProofFactory() =>
        DeviceKeyProofClient.FromKeyPair(() =>
        {
            // The store is created lazily. HasDeviceKeyPair is checked first, so building a proof
            // never creates a key pair. With no pair, the factory gets null.
            _folderKeyStore ??= FolderKeyStore.Create();
            return _folderKeyStore.HasDeviceKeyPair()
                ? _folderKeyStore.GetOrCreateDeviceKeyPair()
                : null;
        });

    // Bearer for one verify request: authorize it ONLY when the persisted prior-owner
    // session belongs to this account AND was confirmed by THIS device for this server.
    private async Task<string> ResolvePriorOwnerBearerForVerifyAsync(string serverUrl, string deviceId)
    {
        var relay = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl.Trim().TrimEnd('/'));
        // A held first-run mint supplies the bearer only in its exact pending shape: no account
        // session yet, same device, same server, and an unexpired token.
        if (_heldFirstRunMint is { } held
            && _auth.ReadAccountSession() == null
            && string.Equals(held.DeviceId, deviceId, StringComparison.Ordinal)
            && string.Equals(held.Outcome.ServerUrl, relay, StringComparison.OrdinalIgnoreCase)
            && held.Outcome.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow)
        {
            return held.Outcome.AccessToken;
        }

        // Otherwise the locally valid same-account bearer, returned only if it is still the
        // session the service holds after any refresh.
        if (!string.Equals(relay, _auth.ServerUrl, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var previous = _auth.ReadAccountSession();
        if (!AuthTokenService.PriorOwnerSessionMatches(previous, relay, deviceId))
        {
            return null;
        }
        // Refresh only when the stored token has expired. A token whose expiry equals the current
        // moment counts as expired here and in the held-mint check.
        var current = previous.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow
            ? previous
            : await _auth.TryRefreshAccountSessionForProofAsync(relay).ConfigureAwait(true);
        // The relay is checked again because the refresh awaited, and the service's server may
        // have changed meanwhile. The refreshed session must also keep the previous owner, so a
        // refresh can never hand over another account's token.
        if (current == null
            || current.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow
            || string.IsNullOrWhiteSpace(current.AccessToken)
            || !AuthTokenService.PriorOwnerSessionMatches(current, relay, deviceId, previous.OwnerUserId)
            || !string.Equals(relay, _auth.ServerUrl, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Re-read the persisted session after the refresh: the bearer is returned only if the
        // token just obtained is the one the service now holds, for the same owner, device and
        // relay.
        var committed = _auth.ReadAccountSession();
        return committed != null
            && string.Equals(committed.AccessToken, current.AccessToken, StringComparison.Ordinal)
            && AuthTokenService.PriorOwnerSessionMatches(
                committed, relay, deviceId, previous.OwnerUserId)
            ? current.AccessToken
            : null;
    }

    // Device registration info for the device-keyed auth surfaces. Same derivation the
    // sign-in surface itself uses.
    private VellaTor.Launcher.Cross.Services.EmailVerifyDeviceInfo ResolveDeviceInfoForAuth()
    {
        // Same derivation and fallback as SyncSignInViewProps. Both write _deviceId, so the two
        // surfaces agree on one id.
        var signInDeviceId = AuthTokenService.ResolveSignInDeviceId(
            AuthTokenService.TryReadAgentDeviceId(_auth.ActiveFolderPath),
            AuthTokenService.TryReadAgentDeviceId(DefaultFolderUnlessPreviousAccounts()),
            _deviceId);
        _deviceId = string.IsNullOrEmpty(signInDeviceId)
            ? Guid.NewGuid().ToString("N")
            : signInDeviceId;
        return new VellaTor.Launcher.Cross.Services.EmailVerifyDeviceInfo(
            _deviceId,
            EnsureLocalDeviceName(),
            LauncherHelpers.GetPlatformToken(),
            GetDevicePublicKey(),
            LocallyEmptyFolderIds(_folders, IsLocallyEmptyFolderDirectory));
    }

    // The anonymous first-run mint. A concurrent request joins the mint already in flight
    // instead of starting a second one.
    private Task<VellaTor.Launcher.Cross.Services.EmailVerifyOutcome> MintAnonymousAsync(
        string rawServerUrl,
        bool newAccountChosen = false,
        bool deviceIdKnownRefused = false,
        VellaTor.Launcher.Cross.Services.EmailVerifyDeviceInfo pinnedDevice = null)
        => JoinOrStartAnonymousMint(
            rawServerUrl, newAccountChosen, deviceIdKnownRefused, pinnedDevice, out _);

    // The same single-mint lock, but handing the joined/new flight back to the caller.
    private Task<VellaTor.Launcher.Cross.Services.EmailVerifyOutcome> JoinOrStartAnonymousMint(
        string rawServerUrl,
        bool newAccountChosen,
        bool deviceIdKnownRefused,
        VellaTor.Launcher.Cross.Services.EmailVerifyDeviceInfo pinnedDevice,
        out AnonymousMintFlight flight)
    {
        lock (_mintAnonGate)
        {
            // A mint still in flight is joined. A caller that chose a new account re-mints once
            // the joined mint reports an existing device.
            if (_mintAnonFlight is { } existing
                && existing.Task is { } existingTask
                && !existingTask.IsCompleted)
            {
                // Marking the flight as joined lets its owner know another caller is waiting on
                // the same result.
                existing.Joined = true;
                flight = existing;
                var joined = existingTask;
                // A joiner that chose a new account still waits on the shared mint. If that mint
                // reports an existing device, a second mint runs with deviceIdKnownRefused set.
                // The pinned device is not passed to that second mint.
                return newAccountChosen
                    ? AnonymousMintRecovery.AfterJoinedMintAsync(
                        joined,
                        () => _lastAnonymousMintOutcome == VellaTor.Launcher.Cross.Services.EmailAuthOutcome.ExistingDevice,
                        () => MintAnonymousAsync(rawServerUrl, newAccountChosen: true, deviceIdKnownRefused: true))
                    : joined;
            }

            // The flight is published and its task assigned inside the lock. A concurrent caller
            // therefore sees either no flight, or a flight whose task is set. A flight whose task
            // is null or completed is replaced, not joined.
            flight = new AnonymousMintFlight();
            _mintAnonFlight = flight;
            flight.Task = MintAnonymousCoreAsync(
                rawServerUrl, newAccountChosen, deviceIdKnownRefused, pinnedDevice, flight);
            return flight.Task;
        }
    }
}
