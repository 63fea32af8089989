/*
 * Runs the "continue without email" onboarding action and copies the add-device link for the main
 * window. ContinueWithoutEmailAsync first retires a session the relay has ended, but only once its
 * key owner is secured. Then, if no live session exists and folders are configured, it takes one
 * of three branches: start fresh by minting a new account and signing out the old one, refuse with
 * a recovery prompt, or probe a restored folder session with the relay. After that it saves the
 * email skip, bootstraps an anonymous session, re-adds carried folders and initializes folders,
 * rechecking closing, sign-out, teardown and account-generation state after the awaits.
 * CopyDeviceLinkAsync copies the staged link and shows feedback only if the overlay, link and
 * account are still the same after the await.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Avalonia.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FolderUpdatesViewModel = global::VellaTor.Launcher.Cross.ViewModels.FolderUpdatesViewModel;
using SignInDialogView = VellaTor.Launcher.Cross.Controls.EmailSignInView;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// No exception escapes: the catch logs and reports it and writes a plain line to the user log,
    /// and the finally clears the clipboard-notice hold flag on every exit path.
    /// </summary>
    private async Task ContinueWithoutEmailAsync()
    {
        DiagLog.Step("ONBOARD", "ContinueWithoutEmailAsync: enter");
        try
        {
            // A session the relay has ended cannot be reused. Retire it, but only once
            // its keys have been secured; otherwise leave it in place untouched.
            if (_auth.HasLiveAccountSession() &&
                (_revokedDeviceSessionHandled || _auth.AccountSessionEndedByRelay()))
            {
                // When the key owner cannot be secured, the refused session stays in place and
                // nothing below runs, so no setting is saved and no bootstrap is tried.
                if (!SecureOutgoingLegacyKeyOwner("continue-without-email"))
                {
                    AppendUserLog(LegacyKeyOwnerUnsecuredText);
                    DiagLog.Step("ONBOARD", "ContinueWithoutEmailAsync: refused session kept, its keys could be neither pinned nor recorded");
                    return;
                }
                DiagLog.Notice("ONBOARD", "continue without email found a session the server refused; clearing it", new[] { "skip-for-now-refused-session-cleared" });
                _auth.ClearAccountSession();
            }

            // "Start over" from the expired-session banner: remember the captured
            // folder work so a successful anonymous bootstrap can move it to the new
            // account. The user stays anonymous; this is not a sign-up path.
            (EmailVerifyOutcome Outcome, bool NewIdentity)? startFreshMintOutcome = null;

            // Folder handling applies only with no live session and at least one configured
            // folder. With a live session or an empty folder list, control goes straight to saving
            // the skip and bootstrapping.
            if (!_auth.HasLiveAccountSession() && _folders.Count > 0)
            {
                // Read before any await, so it reflects state at press time. It is true only for
                // an account not bound to email that has no reusable folder session, and it
                // selects the start-fresh branch below.
                var folderBearingEmailRecovery = !IsEmailBound && NoReusableFolderSession();
                // A null text box yields an empty base. Surrounding whitespace and any trailing
                // slashes are removed.
                var startFreshServerBase = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
                var startFreshApiBase = RelayEndpointResolver.ResolveApiBaseUrl(startFreshServerBase);
                var startFreshContext = CaptureTransferContext();
                // This call can await a refresh, so the window, sign-out and account state read
                // after it are checked again just below.
                var startFreshFolderSession = await GetOrRefreshAnyFolderAuthSessionAsync(startFreshServerBase);
                startFreshContext = startFreshContext with { };
                // When the captured context has no owner and the folder session names one that
                // this relay accepts, the context takes the trimmed OwnerUserId as its Owner. The
                // later IsCurrentTransferContext checks then compare against it.
                if (startFreshContext.OwnerAccountId is null &&
                    startFreshFolderSession is not null &&
                    !string.IsNullOrWhiteSpace(startFreshFolderSession.OwnerUserId) &&
                    _auth.SessionAllowsRelay(startFreshFolderSession, startFreshApiBase))
                    startFreshContext = startFreshContext with { Owner = startFreshFolderSession.OwnerUserId.Trim() };
                // After the await, the window may be closing, a sign-out or teardown may have
                // begun, or the account may differ from the captured context. Any of these ends
                // the press with no change made.
                if (_isClosing || _signOutInProgress || Volatile.Read(ref _accountTeardownInProgress) ||
                    !IsCurrentTransferContext(startFreshContext))
                {
                    DiagLog.Step("ONBOARD", "ContinueWithoutEmailAsync: abandoned, the account or window changed");
                    return;
                }
                // The branch depends on whether the folder session is usable (present, with a
                // non-blank access token, and allowed for this relay) and on
                // folderBearingEmailRecovery. An unusable session plus recovery eligibility starts
                // fresh, an unusable session otherwise is refused, and a usable one is probed.
                if ((startFreshFolderSession is null ||
                    string.IsNullOrWhiteSpace(startFreshFolderSession.AccessToken) ||
                    !_auth.SessionAllowsRelay(startFreshFolderSession, startFreshApiBase)) &&
                    folderBearingEmailRecovery)
                {
                    // Folders with a blank local path are dropped, and duplicates by exact,
                    // case-sensitive path keep their first entry. For example, two entries at one
                    // path plus one with a blank path reduce to a single folder.
                    var startFreshFolders = _folders
                        .Where(folder => !string.IsNullOrWhiteSpace(folder.LocalPath))
                        .GroupBy(folder => folder.LocalPath, StringComparer.Ordinal)
                        .Select(group => group.First())
                        .ToList();
                    // Received folders are only counted; they are not carried to the new account.
                    var leftOutContactFolders = startFreshFolders.Count(folder => folder.Received);
                    // Capture the content snapshot before the old account is torn down.
                    // Respect the pause choice: a paused folder stays paused after it is
                    // moved to the new account.
                    var startFreshFolderContents = startFreshFolders
                        .Where(folder => !folder.Received)
                        .Select(folder => new StartFreshFolder(folder.LocalPath, folder.DisplayName, folder.Paused))
                        .ToList();
                    // The new account is minted and confirmed before anything is torn down, so a
                    // failure here leaves the old state as it was.
                    var (startFreshMint, startFreshMintFailure) = await MintVerifiedStartFreshAccountAsync(
                        startFreshServerBase,
                        startFreshApiBase);
                    if (_isClosing) return;
                    if (startFreshMint is null)
                    {
                        // A rate-limit answer gets its own message. Every other failure is shown
                        // as the relay being unreachable.
                        var message = startFreshMintFailure == EmailAuthOutcome.TooManyAttempts
                            ? "Main_TooManyAttempts"
                            : "Main_StartFreshRelayUnreachable";
                        Telemetry.CaptureNotice(
                            "Start fresh stopped before any change: the new account could not be minted and confirmed with the relay " +
                            $"({startFreshMintFailure}).",
                            "auth",
                            ["start-fresh-relay-unreachable"]);
                        var text = Loc.T(message);
                        AppendUserLog(text);
                        OpenSignInDialog();
                        SignInDialogView.SetLocalizedStatus(message, visible: true);
                        ShowToast(Loc.T("Main_SignIn"), text);
                        return;
                    }
                    // The same checks as before the mint, repeated because the mint awaited;
                    // closing was handled on the line above.
                    if (_signOutInProgress || Volatile.Read(ref _accountTeardownInProgress) ||
                        !IsCurrentTransferContext(startFreshContext))
                    {
                        DiagLog.Step("ONBOARD", "ContinueWithoutEmailAsync: abandoned after the start-fresh mint, the account or window changed");
                        return;
                    }
                    DiagLog.Notice("ONBOARD", $"start fresh: the ended anonymous account's {startFreshFolderContents.Count} folder(s) move to a new account, {leftOutContactFolders} received folder(s) stay out", new[] { "start-fresh-folders-moved" });
                    // Sign the old account out completely before the new account takes over.
                    await PerformSignOutAsync();
                    if (_isClosing) return;
                    // Teardown must leave neither a live session nor any folder. Otherwise the
                    // captured folder list and the mint are discarded and the user is sent to sign
                    // in.
                    if (_auth.HasLiveAccountSession() || _folders.Count > 0)
                    {
                        Telemetry.CaptureNotice("Start fresh stopped: sign-out left a session or folders behind.", "auth", ["start-fresh-teardown-incomplete"]);
                        var text = Loc.T("Main_StartFreshStopped");
                        AppendUserLog(text);
                        OpenSignInDialog();
                        SignInDialogView.SetLocalizedStatus("Main_StartFreshStopped", visible: true);
                        ShowFailureToast(Loc.T("Main_SignIn"), text);
                        return;
                    }
                    // The captured folders and the left-out count are kept in fields for use after
                    // the bootstrap below. The mint outcome travels in a local instead.
                    _startFreshFolders = startFreshFolderContents;
                    _startFreshContactFoldersLeftOut = leftOutContactFolders;
                    startFreshMintOutcome = startFreshMint;
                }
                else if (startFreshFolderSession is null ||
                    string.IsNullOrWhiteSpace(startFreshFolderSession.AccessToken) ||
                    !_auth.SessionAllowsRelay(startFreshFolderSession, startFreshApiBase))
                {
                    // Do NOT mint an anonymous identity here: with folders configured this
                    // path ends at the recovery surface, so a mint would only ever create a
                    // server-side orphan account the device never becomes usable under.
                    var reusableFolderSessionRecovery = !IsEmailBound && !NoReusableFolderSession();
                    // A reusable folder session that simply is not valid for this relay is
                    // reported as the server being unreachable. Having no reusable session at all
                    // means the folders block anonymous account creation.
                    var folderBearingRecoveryMessage = reusableFolderSessionRecovery
                        ? "Main_StartFreshServerUnreachable"
                        : "Main_AnonymousAccountBlockedByFolders";
                    var folderBearingRecoveryText = Loc.T(folderBearingRecoveryMessage);
                    DiagLog.Notice("AUTH", "anonymous account creation refused: configured folders require account recovery", new[] { "anonymous-account-recovery-required", "configured-folders" });
                    AppendUserLog(folderBearingRecoveryText);
                    if (!reusableFolderSessionRecovery)
                    {
                        // Only in the blocked case is the refusal flag set and the expired-session
                        // banner shown.
                        _continueWithoutEmailRefusedByFolders = true;
                        SetSessionExpiredBannerVisible(true);
                    }
                    OpenSignInDialog();
                    SignInDialogView.SetLocalizedStatus(folderBearingRecoveryMessage, visible: true);
                    ShowToast(Loc.T("Main_SignIn"), folderBearingRecoveryText);
                    return;
                }
                else
                {
                    // The folder session this account was restored from must round-trip
                    // to the live relay before it is trusted; a definitive refusal
                    // retires it.
                    var sessionProbe = await ConfirmRestoredSessionWithRelayAsync(
                        startFreshFolderSession, startFreshApiBase);
                    if (_isClosing) return;
                    // A definitive refusal retires the restored session and marks the folders for
                    // replacement, the same as the blocked-by-folders case.
                    if (sessionProbe == RelaySessionProbe.Refused)
                    {
                        // If the restored session cannot be retired, the method stops without any
                        // user-facing message.
                        if (!RetireUnconfirmedRestoredSession()) return;
                        Telemetry.CaptureNotice("Continue without email: the relay refused the folder session the account was restored from; Start fresh is offered.", "auth", new[] { "folder-session-refused-by-relay" });
                        var text = Loc.T("Main_FolderSessionNotRestored");
                        AppendUserLog(text);
                        // With folders configured, continuing means replacing them, not a
                        // plain "skip for now" that retries against the same dead session.
                        _continueWithoutEmailRefusedByFolders = true;
                        SetSessionExpiredBannerVisible(true);
                        OpenSignInDialog();
                        SignInDialogView.SetLocalizedStatus("Main_FolderSessionNotRestored", visible: true);
                        ShowToast(Loc.T("Main_SignIn"), text);
                        return;
                    }
                    // Both outcomes show the unreachable message and stop. Any other probe result
                    // falls through to the skip-and-bootstrap part with the restored session in
                    // place.
                    if (sessionProbe is RelaySessionProbe.Unavailable
                        or RelaySessionProbe.Unreachable)
                    {
                        // The retire is Unreachable-only: it takes back the account slot this
                        // press restored (the folder session stays), so the next press checks it
                        // again. Unavailable never checked the session against the live relay.
                        if (sessionProbe == RelaySessionProbe.Unreachable &&
                            !RetireUnconfirmedRestoredSession()) return;
                        DiagLog.Notice("AUTH", $"continue without email: the relay did not answer the restored session check ({sessionProbe}); the restored session is {(sessionProbe == RelaySessionProbe.Unreachable ? "retired until a check succeeds" : "kept")}", new[] { "restore-session-check-unreachable" });
                        var text = Loc.T("Main_StartFreshServerUnreachable");
                        AppendUserLog(text);
                        OpenSignInDialog();
                        SignInDialogView.SetLocalizedStatus("Main_StartFreshServerUnreachable", visible: true);
                        ShowToast(Loc.T("Main_SignIn"), text);
                        return;
                    }
                }
            }

            // Reached with a live session, with no folders, after a completed start-fresh
            // teardown, or after a probe result other than the three handled above. The skip is
            // saved and counted before the bootstrap, so it stays recorded even if the bootstrap
            // fails.
            SaveSettingsWithEmailSkipped(true);
            Funnel.Event("email_skipped");
            UpdateEmailReminderBanner();

            var startFreshFailure = false;
            if (!_auth.HasLiveAccountSession())
            {
                var serverBase = (ServerUrlTextBox.Text ?? "").Trim().TrimEnd('/');
                // Do not inherit a stale mint outcome from an earlier ordinary sign-in.
                // Only this answered Start-fresh mint may prove a new identity.
                _lastAnonymousMintOutcome = EmailAuthOutcome.Error;
                _lastAnonymousMintNewIdentity = false;
                // Held only across the bootstrap call. It is cleared right after, and again in the
                // finally in case the await throws.
                _holdClipboardNoticeForNewAccount = true;
                // Only a start-fresh mint from this press sets Ok here. For example, a mint that
                // reported NewIdentity true later raises the new-account notice once the session
                // is ready.
                if (startFreshMintOutcome.HasValue)
                {
                    _startFreshPendingMint = null;
                    _lastAnonymousMintOutcome = EmailAuthOutcome.Ok;
                    _lastAnonymousMintNewIdentity = startFreshMintOutcome.Value.NewIdentity;
                }
                // Null unless this press minted an account, so no outcome from an earlier press is
                // offered for adoption.
                _startFreshAdoptMint = startFreshMintOutcome?.Outcome;
                // The StrongBox carries the failure reason out of the async call, because async
                // methods cannot take out or ref parameters.
                var bootstrapFailure = new StrongBox<BootstrapSessionFailure>();
                var session = await EnsureBootstrapSessionAsync(serverBase,
                    retryUntilSuccess: true,
                    failureOut: bootstrapFailure);
                _holdClipboardNoticeForNewAccount = false;
                if (session is null)
                {
                    // Failure handling reads the mint outcome the bootstrap left behind. An
                    // existing device points to email sign-in, a rate limit is shown to the user
                    // and suppresses the no-identity telemetry below, and any other reason logs
                    // text only when SkipEmailSetupFailedText returns some.
                    if (bootstrapFailure.Value == BootstrapSessionFailure.MintFailed &&
                        _lastAnonymousMintOutcome == EmailAuthOutcome.ExistingDevice)
                    {
                        OpenSignInDialog();
                        // The device is linked to an older account, so the way out is to
                        // sign in with the email that owns it.
                        SignInDialogView.SetLocalizedStatus("SignIn_Status_ExistingDeviceRecovery", visible: true);
                    }
                    else if (bootstrapFailure.Value == BootstrapSessionFailure.MintFailed &&
                        _lastAnonymousMintOutcome == EmailAuthOutcome.TooManyAttempts)
                    {
                        // Name the rate limit where the user can see it, not only in the
                        // diagnostic log.
                        startFreshFailure = true;
                        var text = Loc.T("Main_TooManyAttempts");
                        AppendUserLog(text);
                        ShowToast(Loc.T("Main_SignIn"), text);
                    }
                    else if (SkipEmailSetupFailedText(bootstrapFailure.Value) is { } setupFailure)
                    {
                        AppendUserLog(setupFailure);
                    }
                }
                else
                {
                    ShowSignedInAfterSkip();
                    // A brand-new identity raises the new-account notice; otherwise only the
                    // overlay visibility is refreshed.
                    if (_lastAnonymousMintNewIdentity)
                        RaiseNewAccountNotice();
                    else
                        UpdateTransientOverlayVisibility();
                    DiagLog.Step("ONBOARD", "ContinueWithoutEmailAsync: session ready, initializing folders");
                    // Snapshot the account generation before the folder re-adds and init
                    // below, so a later account change is noticed.
                    var skipSetupGeneration = _accountGeneration.Capture();
                    // A false result ends the press here, before folder initialization and
                    // clipboard or device-list setup.
                    if (!await ReAddStartFreshFoldersAsync())
                        return;
                    if (!await InitializeFoldersForSignedInSessionAsync(session, boundKeyWait: false))
                    {
                        // If the window closed or the account changed during initialization, the
                        // failure belongs to a previous account and nothing is reported. Otherwise
                        // the device identity is marked blocked without recording a separate
                        // failure.
                        if (_isClosing || !_accountGeneration.IsCurrent(skipSetupGeneration)) return;
                        _deviceIdentityBlocked = true;
                        SetDeviceIdentityBlockedReason("verified account session unavailable while restoring folders", recordFailure: false);
                        ReportDeviceIdentityBlocked();
                        return;
                    }
                    DiagLog.Step("ONBOARD", "ContinueWithoutEmailAsync: folders initialized, scheduling identity refresh");
                    RefreshSettingsIdentityForNewAccount();
                    StartDeviceListAutoRefresh();
                    // Clipboard sync is enabled only when the box is ticked and no self-disable is
                    // pending.
                    if (ClipboardSyncCheckBox.IsChecked == true && !_clipboardSelfDisablePending)
                        _clipboardSync.Enable();
                    // Auto-start depends on the runner being idle with no pending start and on the
                    // folder list. The click handler is called with a null sender and new event
                    // args.
                    NoticeClipboardOffForNewAccount();
                    // The user just skipped email with folders configured; start syncing
                    // rather than leaving them to discover the Start button themselves.
                    if (ShouldAutoStartAgentsAfterSignIn(
                        _folderRunner.IsRunning, _folderRunner.HasPendingStart, _folders))
                        StartClicked(null, new RoutedEventArgs());
                    DiagLog.Ok("ONBOARD", "ContinueWithoutEmailAsync: identity refresh scheduled");
                }
            }

            // Refreshed again because the session state may have changed since the first refresh
            // above.
            UpdateEmailReminderBanner();
            // Reaching this line without a session means the device has no identity;
            // record it somewhere a diag-log reader will see it.
            if (!startFreshFailure && !_auth.HasLiveAccountSession())
                Telemetry.CaptureNotice("Skip-for-now (ContinueWithoutEmailAsync) completed with no live account session — the device has no identity and is effectively unusable until the user finds Start over.", "auth", new[]{"skip-for-now-no-live-session-after-completion"});
        }
        catch (Exception ex)
        {
            // Details go only to the diagnostic log and telemetry. The user log line does not
            // include the exception message.
            DiagLog.Fail("ONBOARD", "ContinueWithoutEmailAsync", ex.Message, ex);
            Telemetry.CaptureError(
                "ContinueWithoutEmailAsync threw — \"Skip for now\" aborted, leaving the device in whatever session state existed before this call",
                ex);
            AppendUserLog("Skipped email, but setting up this device failed unexpectedly — retry from Start.");
        }
        finally
        {
            _holdClipboardNoticeForNewAccount = false;
            DiagLog.Step("ONBOARD", "ContinueWithoutEmailAsync: exit");
        }
    }

    /// <summary>
    /// Copies the staged add-device link and animates the button.
    /// </summary>
    private async Task CopyDeviceLinkAsync()
    {
        // The link is read once into a local so that the copy and the later equality check use the
        // same string.
        var s = _deviceLinkUrl;
        if (_isClosing || !AddDeviceOverlay.IsVisible || string.IsNullOrWhiteSpace(s))
            return;
        // Earlier feedback is cleared before the copy generation is read.
        ResetAddDeviceCopyFeedback();
        // Both generations are taken after the reset. If another copy or reset runs, or the
        // account changes, during the await, this call drops its feedback.
        var generation = _addDeviceCopyGeneration;
        var accountGeneration = _accountGeneration.Capture();
        bool ok;
        try
        {
            // When AddDeviceClipboardOverride is set, it is used instead of the window's
            // clipboard.
            if (AddDeviceClipboardOverride is { } overrideCopy) ok = await overrideCopy(s);
            else
            {
                var top = TopLevel.GetTopLevel(this);
                // With no top level the clipboard argument is null, and
                // ClipboardCopy.TrySetTextAsync gives the result.
                ok = await ClipboardCopy.TrySetTextAsync(top?.Clipboard, s);
            }
        }
        catch { ok = false; }
        // Feedback is shown only if the overlay is still open, no newer copy or reset ran, the
        // account is unchanged, and the link is exactly the string that was copied.
        if (_isClosing || !AddDeviceOverlay.IsVisible || generation != _addDeviceCopyGeneration ||
            !_accountGeneration.IsCurrent(accountGeneration) ||
            !string.Equals(s, _deviceLinkUrl, StringComparison.Ordinal)) return;

        // The label reads Copied on success and falls back to Copy on failure.
        _addDeviceCopyFeedbackKey = ok ? "Main_Copied" : "Main_Copy";
        RefreshAddDeviceCopyFeedback();
        ShowLocalizedToast("Main_ToastTitle_AddDevice",
            ok ? "Main_SignInLinkCopied" : "Main_CopyFailed",
            null, !ok, true);
        // On failure the timer is not started, so the label stays on Copy with no automatic reset.
        if (!ok) return;

        // The timer and its handlers are created once, on the first successful copy. Later copies
        // only call Start again, so the handlers are not attached twice.
        if (_addDeviceCopyFeedbackTimer is null)
        {
            // Each tick after 1200 ms calls ResetAddDeviceCopyFeedback to clear the copied label.
            _addDeviceCopyFeedbackTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
            _addDeviceCopyFeedbackTimer.Tick += (_, _) => ResetAddDeviceCopyFeedback();
            // Re-render this label's own text on a live language flip.
            Loc.Instance.CultureChanged += RefreshAddDeviceCopyFeedback;
            // Closing the window stops the timer and detaches the culture handler from the shared
            // Loc instance, which otherwise keeps a reference to this window.
            Closed += (_, _) =>
            {
                _addDeviceCopyFeedbackTimer.Stop();
                Loc.Instance.CultureChanged -= RefreshAddDeviceCopyFeedback;
            };
        }
        _addDeviceCopyFeedbackTimer.Start();
    }
}
