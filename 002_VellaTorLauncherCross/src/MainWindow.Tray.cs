using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using TrExtension = VellaTor.Launcher.Cross.Localization.TrExtension;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// The folder IDs that belong to accounts other than the current one: signed-out accounts'
    /// folders plus stopped folder bindings of another user or another relay.
    ///
    /// <para><b>Must be called on the UI thread.</b> It also publishes the mask snapshot that
    /// callers off the UI thread use to classify paths.</para>
    /// </summary>
    private IReadOnlySet<string> PreviousAccountFolderIds()
    {
        // A stopped binding counts as another account's when either its user or its relay differs.
        // The relay is compared against the current server URL after trimming its trailing slash
        // and resolving it to the API base.
        var activeIds = _stoppedFolderBindings
            .Where(binding => binding.UserId != _verifiedUserId
                || binding.ServerUrl != RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl.TrimEnd('/')))
            .Select(binding => binding.Folder.FolderId);
        // The returned set and the published mask are built differently. The return value comes
        // from PreviousAccountFolderIds given the live folder IDs. The mask uses
        // OtherAccountsParkedFolderIds and pairs it with the live paths instead. Both add the
        // stopped bindings of other users or relays.
        var activeFolderIds = StarterFolderPlacement.PreviousAccountFolderIds(
            _signedOutFolderBindings,
            _verifiedUserId,
            _folders.Select(folder => folder.FolderId)).Concat(activeIds).ToHashSet(StringComparer.Ordinal);
        var folderIds = StarterFolderPlacement.OtherAccountsParkedFolderIds(_signedOutFolderBindings, _verifiedUserId)
            .Concat(activeIds).ToHashSet(StringComparer.Ordinal);
        // Publish a snapshot so callers off the UI thread never read UI state directly.
        _previousAccountFolderMaskSnapshot = new PreviousAccountFolderMask(
            folderIds,
            _folders.Select(folder => folder.LocalPath).ToArray());
        return activeFolderIds;
    }

    /// <summary>
    /// Folder IDs of signed-out accounts' parked folders plus the stopped folder bindings.
    /// </summary>
    private IReadOnlySet<string> ParkedFolderIds() =>
        StarterFolderPlacement.ParkedFolderIds(_signedOutFolderBindings)
            .Concat(_stoppedFolderBindings.Select(binding => binding.Folder.FolderId))
            .ToHashSet(StringComparer.Ordinal);

    private FolderEntry? LiveFolderAt(string path) =>
        _folders.FirstOrDefault(f => StarterFolderPlacement.SamePath(f.LocalPath, path));

    /// <summary>
    /// Asks before using a picked path that lies around a signed-out account's folder.
    /// </summary>
    /// <returns><c>false</c> if the user declined or the caller is no longer current.</returns>
    private async Task<bool> ConfirmPickNearPreviousAccountsFolderAsync(
        string where, string pickedPath, string takingFolderId, Func<bool> stillCurrent)
    {
        var previousPath = StarterFolderPlacement.PreviousAccountFolderAround(
            pickedPath, _signedOutFolderBindings,
            StarterFolderPlacement.OtherAccountsParkedFolderIds(_signedOutFolderBindings, _verifiedUserId), takingFolderId,
            _folders.Select(folder => folder.LocalPath));
        if (previousPath == null)
        {
            // No signed-out account's folder lies around the picked path, so nothing needs
            // confirming.
            return true;
        }

        var proceed = await ConfirmAdoptPreviousAccountFolderAsync(pickedPath);
        // The confirmation can stay open a long time. If the caller was superseded meanwhile,
        // false is returned even when the user agreed.
        if (!stillCurrent())
        {
            return false;
        }

        DiagLog.Step(where, proceed
            ? $"user confirmed adopting the signed-out account's folder at {previousPath} via {pickedPath}"
            : $"adopting the signed-out account's folder at {previousPath} via {pickedPath} declined; left untouched");
        return proceed;
    }

    /// <summary>
    /// Whether a path is one of the UI's configured folders, answered on the dispatcher. Bounded:
    /// while closing, after a two-second wait, or if the dispatcher fails, the answer is null
    /// (unknown) instead of blocking the calling thread.
    /// </summary>
    private bool? IsFolderPathConfiguredForSessionRemoval(string path)
    {
        // Closing: answer fail-closed without touching the dispatcher.
        if (_isClosing)
        {
            // Checked first so closing never queues work on a dispatcher that may be shutting
            // down.
            return null;
        }

        if (Dispatcher.UIThread.CheckAccess())
        {
            // On the UI thread the check runs inline. Queuing it and then blocking this same
            // thread on Wait would keep it from running, so every answer would time out to null.
            return IsFolderInUi(path);
        }

        try
        {
            var task = Dispatcher.UIThread.InvokeAsync(() => IsFolderInUi(path)).GetTask();
            // Wait returns false after two seconds, which yields null; the queued check may still
            // run later, but its answer is dropped. A fault inside the check comes out of Wait as
            // an exception and lands in the catch below.
            return task.Wait(TimeSpan.FromSeconds(2)) ? task.Result : null;
        }
        catch (Exception)
        {
            // Dispatcher torn down under us: fail closed (keep the file).
            return null;
        }
    }

    /// <summary>
    /// Whether the path holds a folder of an account other than the current one and is not one of
    /// the live folders. Refreshes the mask first when called on the UI thread.
    /// </summary>
    private bool IsPreviousAccountFolderPath(string path)
    {
        // Only the UI thread rebuilds the mask. Other threads use the last published snapshot,
        // which has no live paths right after a sign-out.
        if (Dispatcher.UIThread.CheckAccess())
        {
            PreviousAccountFolderIds();
        }

        // Read once into a local so both checks below see the same mask, even if the UI thread
        // replaces the field meanwhile.
        var mask = _previousAccountFolderMaskSnapshot;
        // A path that is one of the live folders is never reported as a previous account's folder,
        // whatever IDs it holds.
        return !mask.LivePaths.Any(live => StarterFolderPlacement.SamePath(live, path))
            && StarterFolderPlacement.HoldsPreviousAccountsFolder(path, mask.FolderIds, out _);
    }

    /// <summary>
    /// The default home folder, unless it holds a previous account's folder.
    /// Empty means the user must choose one explicitly.
    /// </summary>
    private string DefaultFolderUnlessPreviousAccounts()
    {
        var folder = LauncherHelpers.GetDefaultFolder();
        // Empty tells the caller to ask the user. The default is never offered while it holds
        // another account's folder.
        return IsPreviousAccountFolderPath(folder) ? string.Empty : folder;
    }

    /// <summary>
    /// Parks the outgoing account's folder bindings so the next account's folders are not placed
    /// on the departing user's files.
    ///
    /// <para>With a <paramref name="leavingUserId"/> all folders are remembered under it. Without
    /// one, each folder is parked under its own session's owner, falling back to the account
    /// session's owner.</para>
    /// </summary>
    private void ParkLeavingAccountFolders(string leavingUserId)
    {
        if (!string.IsNullOrWhiteSpace(leavingUserId))
        {
            _signedOutFolderBindings = AccountFolderBindingStore.Remember(
                _signedOutFolderBindings,
                leavingUserId,
                _accountEmail,
                _folders);
            PublishLeavingAccountFolderMask();
            return;
        }

        // Read failures are logged and treated as an unknown owner instead of stopping the
        // parking.
        string? fromStore = null;
        try
        {
            fromStore = _auth.ReadAccountSession()?.OwnerUserId;
        }
        catch (Exception e)
        {
            DiagLog.Warn("AUTH", $"could not read the leaving account's owner: {e.Message}");
        }

        foreach (var folder in _folders)
        {
            string? owner = null;
            try
            {
                owner = _auth.ReadAgentAuthSession(folder.LocalPath)?.OwnerUserId;
            }
            catch (Exception e)
            {
                DiagLog.Warn("AUTH", $"could not read the owner of {folder.LocalPath}: {e.Message}");
            }

            // A blank owner in the folder's session falls back to the account session's owner.
            // That owner may itself be null if its read failed.
            var ownerId = string.IsNullOrWhiteSpace(owner) ? fromStore : owner;
            // Each folder is parked on its own so it carries its own owner; the field is
            // reassigned after every call.
            _signedOutFolderBindings = AccountFolderBindingStore.Park(_signedOutFolderBindings, ownerId, _accountEmail, [folder]);
        }

        // Published right after parking, so off-thread path checks see the newly parked IDs before
        // the UI thread rebuilds the mask.
        PublishLeavingAccountFolderMask();
    }

    private void PublishLeavingAccountFolderMask()
    {
        // Uses every parked folder ID, not only other accounts', and no live paths. Until the UI
        // thread republishes, off-thread checks treat any path holding a parked folder as a
        // previous account's.
        _previousAccountFolderMaskSnapshot = new PreviousAccountFolderMask(
            StarterFolderPlacement.ParkedFolderIds(_signedOutFolderBindings),
            // Current paths refresh on UI threads after sign-out teardown; keep legacy path guesses
            // out of the background snapshot.
            Array.Empty<string>());
    }

    /// <summary>
    /// Logs a starter folder moved away from a signed-out account's folder and reports it once
    /// per left-behind path and folder.
    /// </summary>
    private void ReportPreviousAccountFolderLeftUnsynced(
        string where, string leftBehindPath, string? folderId, string usedPath)
    {
        DiagLog.Warn(
            where,
            $"{leftBehindPath} is bound to folder {folderId ?? "(unknown)"} of a signed-out account; " +
            $"left unsynced, using {usedPath} instead");

        // HashSet.Add returns false for a key already seen. The warning is logged every time, but
        // telemetry fires once per path and folder ID pair.
        if (!_reportedLeftBehindFolders.Add(leftBehindPath + "|" + folderId))
        {
            return;
        }

        Telemetry.CaptureNotice(
            "A signed-out account's folder was left unsynced; the new account's folder went to a fresh path.",
            topic: "onboarding", tags: new[] { "starter-folder-previous-account-left-unsynced" });
    }

    /// <summary>
    /// Resolves the destination first-run storage may use. A signed-out account's folder is reserved.
    /// </summary>
    internal StarterFolderPlacement.Placement ResolveStarterFolderPlacement(
        IReadOnlySet<string>? rejectedPaths = null,
        bool allowOwnedResume = true)
    {
        // PreviousAccountFolderIds also republishes the mask, so this must run on the UI thread.
        var placement = StarterFolderPlacement.ResolveStarter(
            LauncherHelpers.GetDefaultFolder(), _verifiedUserId, _signedOutFolderBindings, PreviousAccountFolderIds(),
            rejectedPaths, allowOwnedResume);

        if (placement.Relocated)
        {
            // The null-forgiving operator relies on LeftBehindPath being set whenever Relocated is
            // true.
            ReportPreviousAccountFolderLeftUnsynced(
                "ONBOARD", placement.LeftBehindPath!, placement.LeftBehindFolderId, placement.FolderPath);
        }

        return placement;
    }

    private async Task<bool> ActivateCreatedStarterFolderAsync(
        string folderPath, string folderId, string displayName, CancellationToken cancellationToken,
        Func<bool>? isCurrent = null)
    {
        // Checked before MarkCreatedFolderLive, so a cancelled or superseded caller changes
        // nothing here.
        if (cancellationToken.IsCancellationRequested || isCurrent?.Invoke() == false)
        {
            return false;
        }

        MarkCreatedFolderLive(folderId);
        if (!await UpsertAndActivateFolderCoreAsync(folderPath, folderId, displayName,
                refreshSignedOutSessions: false, cancellationToken, isCurrent, registerServerFirst: false))
        {
            return false;
        }

        // If the activated folder is not found by ID, the starter flag is not set, but the method
        // still reports success.
        var createdIndex = _folders.FindIndex(f =>
            string.Equals(f.FolderId, folderId, StringComparison.Ordinal));
        if (createdIndex >= 0)
        {
            // The entry is replaced by a with-copy, so the view models are refreshed to show the
            // flag.
            _folders[createdIndex] = _folders[createdIndex] with { StarterFolder = true };
            RefreshFolderViewModels();
        }

        return true;
    }

    /// <summary>
    /// Core of auto-creating the starter folder; every step re-checks that the caller is still current.
    /// </summary>
    private async Task EnsureDefaultFolderCoreAsync(
        string accessToken, string verifiedServerUrl, CancellationToken lifecycleCancellationToken, Func<bool> isCurrent)
    {
        if (!isCurrent()) return;

        StarterFolderPlacement.Placement? placement = null;
        string starterName;
        string serverUrl;
        IReadOnlySet<string>? serverFolderIds;

        try
        {
            if (string.IsNullOrWhiteSpace(_verifiedUserId))
            {
                // Caught below like any other placement failure; no starter folder is placed
                // without a verified user ID.
                throw new StarterFolderPlacementException(
                    StarterFolderPlacementFailureReason.UnverifiedOwner,
                    "The starter folder requires a verified account.");
            }

            // Each candidate that TryCreate rejects is excluded from the next resolve. After three
            // rejected candidates the loop ends with no placement.
            var rejectedPaths = new HashSet<string>(StringComparer.Ordinal);
            for (var attempt = 0; attempt < 3 && placement is null; attempt++)
            {
                var candidate = ResolveStarterFolderPlacement(rejectedPaths, allowOwnedResume: false);
                if (StarterFolderDestination.TryCreate(candidate, out var destination))
                {
                    placement = destination;
                }
                else
                {
                    rejectedPaths.Add(candidate.FolderPath);
                }
            }

            if (placement is null)
            {
                // Thrown inside the try so it goes through the same telemetry and user-log path as
                // other placement failures.
                throw new StarterFolderPlacementException(
                    StarterFolderPlacementFailureReason.NoDestination,
                    "No private starter folder destination is available. Choose a folder explicitly.");
            }
        }
        catch (Exception e)
        {
            // The reason becomes part of the telemetry tag; a NoDestination failure is tagged
            // "starter-folder-create-failed-NoDestination". I/O and permission errors map to
            // "IoUnavailable", anything else to "Unexpected".
            var reason = e is StarterFolderPlacementException placementError
                ? placementError.Reason.ToString()
                : e is IOException or UnauthorizedAccessException
                    ? "IoUnavailable"
                    : "Unexpected";
            Telemetry.CaptureNotice(
                $"The starter folder could not be created: {reason}",
                topic: "onboarding",
                tags: new[] { $"starter-folder-create-failed-{reason}" });
            AppendUserLog($"Could not create a private starter folder: {e.Message}");
            return;
        }

        var folder = placement.FolderPath;
        starterName = StarterFolderPlacement.StarterDisplayName(folder);
        if (!isCurrent()) return;

        // The server URL the caller verified, captured at entry; the current server box is not re-read.
        var server = (verifiedServerUrl ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(server) || !Uri.TryCreate(server, UriKind.Absolute, out _))
        {
            AppendUserLog("Could not create your starter folder: server URL is invalid — check the Settings tab.");
            return;
        }
        serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(server);

        serverFolderIds = await LoadAuthoritativeBearerFolderIdsAsync(serverUrl, accessToken);
        if (!isCurrent()) return;
        // Null means the server's folder list could not be confirmed. Nothing is created rather
        // than risk adding a starter next to folders the account may already have.
        if (serverFolderIds is null)
        {
            AppendUserLog("Your folders could not be confirmed. Starter creation will wait for the relay; existing files were left untouched.");
            return;
        }
        // A starter is only made for an account with no folders on the server.
        if (serverFolderIds.Count > 0)
        {
            AppendUserLog("Your account already has folders. Enable or add an existing folder to resume syncing.");
            return;
        }

        // The folder is registered on the relay before any local activation, which is why
        // activation later passes registerServerFirst: false.
        var created = await CreateServerFolderAsync(
            serverUrl, accessToken, starterName, "local:" + Path.GetFullPath(folder), lifecycleCancellationToken);
        if (!isCurrent()) return;
        if (created is null || string.IsNullOrWhiteSpace(created.FolderId))
        {
            AppendUserLog("Could not register your starter folder on the relay. Use Add folder to retry.");
            return;
        }

        // Re-check the local destination before activating the registered folder.
        if (!StarterFolderDestination.IsReadyForActivation(
                placement, _verifiedUserId, _signedOutFolderBindings))
        {
            // The relay folder stays registered here, but the local destination is not activated.
            AppendUserLog(Loc.T("Main_StarterActivationRefused"));
            ShowLocalizedToast("Main_ToastTitle_Folders", "Main_StarterActivationRefused", null, true, false);
            Telemetry.CaptureNotice(
                "A registered starter folder could not be activated because its local destination changed; files were left unsynced.",
                topic: "onboarding", tags: new[] { "starter-folder-activation-refused" });
            return;
        }

        // The isCurrent handed down also re-checks the destination with the new folder ID, so
        // activation stops if the destination changes midway.
        if (!await ActivateCreatedStarterFolderAsync(
                folder, created.FolderId, string.IsNullOrWhiteSpace(created.DisplayName)
                    ? starterName
                    : created.DisplayName,
                lifecycleCancellationToken, () =>
                    isCurrent() && StarterFolderDestination.IsReadyForActivation(
                        placement, _verifiedUserId, _signedOutFolderBindings, created.FolderId)))
        {
            return;
        }
        if (!isCurrent()) return;

        // The key result is carried into the E2E step rather than re-checked. Settings are saved
        // before that network call, so later early returns do not lose them.
        var keyReady = EnsureFolderEncryptionKey(created.FolderId, folder);
        if (!isCurrent()) return;
        SaveSettings();
        if (!isCurrent()) return;

        var publicationBinding = await CaptureDeviceE2ePublicationBindingAsync();
        await TryEnableFolderE2eAsync(
            serverUrl, accessToken, created.FolderId, isOwner: true, keyReady,
            lifecycleCancellationToken, isCurrent, publicationBinding.EnabledStateKey(created.FolderId));
        if (!isCurrent()) return;
        DiagLog.Ok("ONBOARD", $"auto-created default folder {folder}");
        AppendUserLog(Loc.TF("Log_CreatedFirstFolder", folder));
        ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Log_CreatedFirstFolder", folder));
        Funnel.Event("first_folder_ready", "kind=auto");
    }

    private void EmailReminderAddEmailClicked(object? sender, RoutedEventArgs e)
    {
        // Hide the reminder banner first so it does not stay behind the dialog.
        EmailReminderBanner.IsVisible = false;
        OpenSignInDialog(preferLink: false);
    }

    private void EmailReminderLaterClicked(object? sender, RoutedEventArgs e)
    {
        _emailSkippedSessionDismissed = true;
        EmailReminderBanner.IsVisible = false;
        PersistBackupNudgeDismissed();
    }

    private void SessionExpiredSignInClicked(object? sender, RoutedEventArgs e)
    {
        SetSessionExpiredBannerVisible(false);
        OpenSignInDialog(preferLink: false);
    }

    private void SignedOutUseLinkClicked(object? sender, RoutedEventArgs e)
    {
        OpenSignInDialog(preferLink: true);
    }

    private void OnboardingJoinDeviceLinkClicked(object? sender, RoutedEventArgs e)
    {
        OnboardingSignInTitleText.Text = Loc.T("Main_JoinThisDevice");
        OnboardingSignInHintText.Text = Loc.T("SignIn_LinkFirstHint");
        OnboardingSignInView.Reset(linkFirst: true);
    }

    private void OnboardingJoinFolderClicked(object? sender, RoutedEventArgs e)
    {
        OnboardingOverlay.IsVisible = false;
        OpenJoinFolderOverlay();
    }

    private void OpenSignInDialog(bool preferLink = false)
    {
        // One token covers the reset and the post-show focus, so superseded focus work cannot
        // pull focus through a newer dialog.
        var focusGeneration = ++_signInDialogFocusGeneration;

        // Remember the focused control only when opening the overlay, so closing can restore it.
        if (!SignInDialogOverlay.IsVisible)
        {
            // Captured only on the first open, so reopening over a visible dialog does not replace
            // the return target with a control inside it.
            _signInDialogReturnFocus = base.FocusManager?.GetFocusedElement() as Control;
        }

        SyncSignInViewProps(SignInDialogView);

        var recoverableSession = HasRecoverableAccountSession();
        var offerSkip = ShouldOfferContinueWithoutEmail(recoverableSession, IsEmailBound);
        // Only checked when skip is offered, so a recoverable session or bound email never forces
        // link-first here.
        var blockedByFolders = offerSkip && ContinueWithoutEmailBlockedByFolders();

        // A refused email start prepares link-first choice; it does not automatically start a link.
        if (blockedByFolders)
        {
            preferLink = true;
        }

        SignInDialogView.Reset(preferLink);

        var titleKey = preferLink ? "Main_JoinThisDevice" : EmailAuthDialogTitleKey(recoverableSession, IsEmailBound);
        SignInDialogTitle.Text = Loc.T(titleKey);
        // Follows the title key: only the add-email title marks the flow as adding email to the
        // signed-in account.
        SignInDialogView.AddsEmailToSignedInAccount = titleKey == "Main_AddEmail";

        SignInDialogEmailHint.IsVisible = !preferLink;
        SignInDialogLinkHint.IsVisible = preferLink;

        // Skip is only offered for new setups (no recoverable session). When folders block it, the
        // dialog opens link-first and still shows Skip.
        ShowSignInDialogSkip(offerSkip && !preferLink || blockedByFolders);
        SignInDialogOverlay.IsVisible = true;

        // Defer one input cycle, then focus only if this same dialog is still the topmost layer.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (focusGeneration == _signInDialogFocusGeneration
                && SignInDialogOverlay.IsVisible
                && TopmostVisibleLayer() is { } layer
                && ReferenceEquals(layer.Host, SignInDialogOverlay))
            {
                SignInDialogView.FocusInitialControl();
            }
        }, Avalonia.Threading.DispatcherPriority.Input);
    }

    private bool HasRecoverableAccountSession()
    {
        return _auth.HasLiveAccountSession() && !_auth.AccountSessionEndedByRelay();
    }

    private void ShowSignInDialogSkip(bool offered)
    {
        // The start-fresh label appears only when skip is offered and skipping would start a fresh
        // account.
        var key = offered && SkipStartsFresh() ? "SignIn_StartFreshKeepFiles" : "Main_SkipUseWithoutEmail";
        SignInDialogSkipButton.Bind(ContentProperty, TrExtension.Binding(key));
        SignInDialogSkipButton.IsVisible = offered;
    }

    private bool SkipStartsFresh()
    {
        // With zero folders NoReusableFolderSession is false. Starting fresh therefore needs at
        // least one folder, none of whose sessions can restore the account.
        return !IsEmailBound && !HasRecoverableAccountSession() && NoReusableFolderSession();
    }

    private void ShowSkipEmailWarn()
    {
        var startsFresh = SkipStartsFresh();
        SkipEmailWarnTitleText.Bind(
            TextBlock.TextProperty,
            TrExtension.Binding(startsFresh ? "Main_StartFreshWarnTitle" : "Main_SkipEmailWarnTitle"));
        SkipEmailWarnSubtitleText.Bind(
            TextBlock.TextProperty,
            TrExtension.Binding(startsFresh ? "Main_StartFreshWarnSubtitle" : "Main_SkipEmailWarnSubtitle"));
        SkipEmailWarnWarningText.Bind(
            TextBlock.TextProperty,
            TrExtension.Binding(startsFresh ? "Main_StartFreshWarnWarning" : "Main_SkipEmailWarnWarning"));
        SkipEmailWarnConfirmButton.Bind(
            ContentProperty,
            TrExtension.Binding(startsFresh ? "SignIn_StartFresh" : "Main_ContinueWithoutEmail"));
        SkipEmailWarnOverlay.IsVisible = true;
        FocusModalInitialControl(SkipEmailWarnOverlay, SkipEmailWarnCancelButton);
    }

    /// <summary>
    /// True when folders exist and continuing without email was refused for them or no folder
    /// session can restore the account.
    /// </summary>
    private bool ContinueWithoutEmailBlockedByFolders()
    {
        // With no folders this is always false, so skip is never blocked.
        return _folders.Count > 0 && (_continueWithoutEmailRefusedByFolders || NoReusableFolderSession());
    }

    /// <summary>
    /// True when folders exist but none of their sessions could restore the account on the
    /// configured relay.
    /// </summary>
    private bool NoReusableFolderSession()
    {
        if (_folders.Count == 0)
            return false;

        // Reads the current server box, unlike starter creation, which uses the URL verified at
        // entry.
        var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        return !_folders.Any(folder => _auth.FolderSessionCouldRestoreAccount(folder.LocalPath, serverUrl));
    }

    /// <summary>
    /// Agents start after sign-in when they are neither running nor pending start and any local
    /// folder is active (non-paused).
    /// </summary>
    internal static bool ShouldAutoStartAgentsAfterSignIn(bool running, bool pendingStart, IReadOnlyCollection<FolderEntry> folders)
    {
        // An empty folder list, or one where every folder is paused, never triggers an auto-start.
        return !running && !pendingStart && folders.Any(folder => !folder.Paused);
    }

    internal static string EmailAuthDialogTitleKey(bool hasLiveAccountSession, bool isEmailBound)
    {
        // No session and no email gives "Main_ContinueWithEmail". A bound email gives
        // "Main_SignIn" with or without a session. A session without email falls through to
        // "Main_AddEmail".
        if (!hasLiveAccountSession || isEmailBound)
            return hasLiveAccountSession || isEmailBound ? "Main_SignIn" : "Main_ContinueWithEmail";

        return "Main_AddEmail";
    }

    internal static bool ShouldOfferContinueWithoutEmail(bool hasLiveAccountSession, bool isEmailBound)
    {
        return !hasLiveAccountSession && !isEmailBound;
    }

    private void SignInDialogSkipClicked(object? sender, RoutedEventArgs e)
    {
        // Skipping drops any action queued to run after sign-in.
        _pendingAfterSignIn = null;
        SignInDialogOverlay.IsVisible = false;
        ShowSkipEmailWarn();
    }

    private void CloseSkipEmailWarnOverlayClicked(object? sender, RoutedEventArgs e)
    {
        SkipEmailWarnOverlay.IsVisible = false;
        // When the warning came from onboarding, closing returns there instead of reopening the
        // sign-in dialog.
        if (TryReturnFromSkipEmailWarnToOnboarding())
        {
            return;
        }

        OpenSignInDialog(preferLink: false);
    }

    private void SkipEmailWarnAddEmailClicked(object? sender, RoutedEventArgs e)
    {
        SkipEmailWarnOverlay.IsVisible = false;
        _skipEmailWarnReturnsToOnboarding = false;
        OpenSignInDialog();
    }

    private async void SkipEmailWarnConfirmClicked(object? sender, RoutedEventArgs e)
    {
        await RunSkipEmailConfirmedAsync(ContinueWithoutEmailAsync);
    }

    /// <summary>
    /// Waits out a sign-out teardown that is still running, so a following write does not race
    /// it. A sign-out that starts after this sample is not waited for.
    /// </summary>
    internal async Task AwaitSignOutSettledAsync(string flow)
    {
        var pendingCleanup = _signOutCompletion;
        if (pendingCleanup.IsCompleted)
        {
            return;
        }

        DiagLog.Step("AUTH", $"{flow}: waiting for the sign-out to finish");
        await pendingCleanup;
    }

    /// <summary>
    /// Shows the onboarding busy indicator and locks the email step while a sign-out teardown drains.
    /// </summary>
    private void SetSignOutSettlingVisible(bool settling)
    {
        OnboardingSignOutBusyProgress.IsIndeterminate = settling;
        OnboardingSignOutBusyProgress.IsVisible = settling;
        OnboardingSignOutBusyRow.IsVisible = settling;
        OnboardingEmailStep.IsEnabled = !settling;
    }

    /// <summary>
    /// The confirm handler: ignores a second press while one is running, waits for any prior
    /// sign-out, then continues without email.
    /// </summary>
    internal async Task RunSkipEmailConfirmedAsync(Func<Task> continueWithoutEmail)
    {
        // The flag is set before the first await, so a second click arriving while this runs sees
        // it.
        if (_continueWithoutEmailInFlight)
        {
            DiagLog.Step("ONBOARD", "continue without email: a press is already running; this click is ignored");
            return;
        }

        _continueWithoutEmailInFlight = true;
        SkipEmailWarnOverlay.IsVisible = false;
        _skipEmailWarnReturnsToOnboarding = false;
        // Whatever the outcome, the finally below acts on a dialog hidden here. It closes it once
        // an account session exists, or shows it again so the user can retry.
        var dialogHiddenForMint = HideSignInDialogForSkipMint();
        try
        {
            await AwaitSignOutSettledAsync("continue without email");
            await continueWithoutEmail();
        }
        finally
        {
            _continueWithoutEmailInFlight = false;
            if (dialogHiddenForMint)
            {
                if (_auth.HasLiveAccountSession())
                {
                    CloseHiddenSignInDialogAfterSkipMint();
                }
                else
                {
                    SignInDialogOverlay.IsVisible = true;
                }
            }
        }

        // Not reached when the continuation throws; the exception propagates after the finally.
        if (_auth.HasLiveAccountSession())
        {
            CloseSignInDialogAfterOtherRouteSignIn();
        }

        // A pending folder invite is opened once the account exists.
        if (!string.IsNullOrWhiteSpace(_pendingInviteUrl))
        {
            // Cleared before opening so the invite is opened only once.
            var invite = _pendingInviteUrl!;
            _pendingInviteUrl = null;
            OpenJoinFolderOverlay(invite);
        }
    }

    private void CloseSignInDialogClicked(object? sender, RoutedEventArgs e)
    {
        _pendingAfterSignIn = null;
        SignInDialogView.Reset(false, true);
        SignInDialogOverlay.IsVisible = false;
        UpdateEmailReminderBanner();
        // Taken and cleared so a later close cannot restore a stale target.
        var returnFocus = _signInDialogReturnFocus;
        _signInDialogReturnFocus = null;

        // Close posts the same way Show does: restore focus only if nothing newer took it and the
        // control lies inside the topmost visible layer, if any.
        var focusGeneration = ++_signInDialogFocusGeneration;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var topLayer = TopmostVisibleLayer();
            // Each check keeps focus off a control that is hidden, disabled, detached, or lies
            // beneath another open layer.
            if (focusGeneration == _signInDialogFocusGeneration
                && !SignInDialogOverlay.IsVisible
                && returnFocus is not null
                && returnFocus.IsEffectivelyVisible
                && returnFocus.IsEnabled
                && returnFocus.IsAttachedToVisualTree()
                && (topLayer is not { } layer
                    || returnFocus.GetVisualAncestors().Any(visual => ReferenceEquals(visual, layer.Host))))
            {
                returnFocus.Focus();
            }
        }, Avalonia.Threading.DispatcherPriority.Input);
    }

    private void SessionExpiredLaterClicked(object? sender, RoutedEventArgs e)
    {
        SetSessionExpiredBannerVisible(false);
    }
}
