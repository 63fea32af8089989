/*
 * Applies a saved Settings form to the running window and handles the profile edits around it.
 * ApplySettingsSavedAsync first validates the server URL, poll interval and browse roots, and
 * refuses the save with a toast and a revealed tab when one is bad. Otherwise it writes the
 * accepted values into the window's fields, persists them, and reacts to what changed: agent
 * restarts, the remote-access listener, transfer sources after a relay change, and an asynchronous
 * check of a typed received folder. Incrementing counters (the settings save revision, the typed
 * received-folder check and the remote-access start generation) let a newer request make older
 * asynchronous work drop its result. The rest covers shell route changes, startup device-identity
 * reconciliation, device and profile renames, presence sharing, and how the account's own display
 * name is chosen.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.RemoteAccess;
using CommunityToolkit.Mvvm.Messaging;
using SkiaSharp;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow
    {
        /// <summary>
        /// Validation happens before any state is touched, so a refused save leaves fields,
        /// settings and running agents as they were. After that, the method commits synchronously
        /// up to SaveSettings and then does its slower reactions, rechecking the captured save
        /// revision and account generation before each of them.
        /// </summary>
        internal async Task ApplySettingsSavedAsync(SettingsSavedEventArgs e)
        {
            {
                var requestedServerUrl = e.ServerUrl;
                // An unparseable server URL refuses the save. The committed network values are put
                // back into the form so it doesn't keep showing the rejected text.
                if (!ServerUrlResolution.TryNormalizeBaseUrl(requestedServerUrl, out var effective))
                {
                    _settingsView.RestoreCommittedNetworkValues();
                    _settingsView.RevealRefusedSaveTab(NetworkTab);
                    ShowToast(Loc.T("Main_ToastTitle_Settings"), Loc.T("Main_ServerUrlInvalid"));
                    return;
                }

                // The poll interval is judged against the committed text rather than the typed one
                // alone. An untouched field that fails to parse is clamped by the legacy rule
                // instead of refusing the save, while an edited field that fails to parse refuses
                // it.
                var clampedPollSeconds = 0;
                var committedPollSeconds = _settingsView.CommittedPollSeconds.Trim();
                var requestedPollSeconds = (e.PollSeconds ?? string.Empty).Trim();
                var pollFieldChanged = !string.Equals(
                    requestedPollSeconds,
                    committedPollSeconds,
                    StringComparison.Ordinal);
                // Short-circuiting decides which branch calls TryParse. When the field is
                // unchanged only this condition parses, and the else-if is skipped because
                // pollFieldChanged is false. When the field changed, this condition stops at
                // !pollFieldChanged and only the else-if parses. If neither branch is taken,
                // clampedPollSeconds holds the successfully parsed value.
                if (!pollFieldChanged
                    && !PollIntervalPolicy.TryParse(e.PollSeconds, out clampedPollSeconds))
                {
                    clampedPollSeconds = PollIntervalPolicy.ClampLegacy(e.PollSeconds);
                }
                else if (pollFieldChanged
                         && !PollIntervalPolicy.TryParse(e.PollSeconds, out clampedPollSeconds))
                {
                    _settingsView.RestoreCommittedNetworkValues();
                    _settingsView.RevealRefusedSaveTab(ChangesTab);
                    ShowToast(
                        Loc.T("Main_ToastTitle_Settings"),
                        Loc.TF("Main_SettingsPollInvalid", 3600));
                    return;
                }

                // Invalid browse roots refuse the save without restoring network values, because
                // those were already accepted above.
                if (!ApprovedBrowseRoots.IsValidConfiguration(e.BrowseRoots))
                {
                    _settingsView.RevealRefusedSaveTab(BrowseTab);
                    ShowToast(
                        Loc.T("Main_ToastTitle_Settings"),
                        Loc.T("Settings_Browse_RootInvalid"));
                    return;
                }

                // Each save takes a new revision, so an earlier save still awaiting agent restarts
                // stops at its next IsSettingsSaveCurrent check once this one has started.
                var stateRevision = ++_settingsSaveRevision;
                var accountGeneration = _accountGeneration.Capture();

                // Taken before anything else can start a folder check, so a typed-folder check
                // still running from an earlier save no longer matches the counter and discards
                // its result.
                var receivedFolderCheck = SupersedeTypedReceivedFolderCheck();
                var priorContext = CaptureTransferContext();
                var priorRelayBase = priorContext.RelayBaseUrl;
                var resolvedServerUrl = UseDefaultServerUrl(effective);
                var requestedRelayBase = RelayEndpointResolver.ResolveApiBaseUrl(resolvedServerUrl);
                // The relay base is compared case-insensitively, so typing the same host in
                // different case does not count as a relay change or restart the update checker.
                var relayChanged = !string.Equals(
                    priorRelayBase,
                    requestedRelayBase,
                    StringComparison.OrdinalIgnoreCase);
                // The box receives the resolved URL, not the typed one, so the value saved below
                // is the one the runtime actually uses.
                ServerUrlTextBox.Text = resolvedServerUrl;
                if (relayChanged)
                    StartUpdateChecker(relayChanged: true);

                _settingsView.SetToken(e.Token);
                // The poll box is rewritten with the parsed or clamped number in invariant
                // culture, so the persisted text is always a plain integer string.
                PollSecondsTextBox.Text = clampedPollSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
                ExcludePatternsTextBox.Text = e.ExcludePatterns;
                var requestedPollIntervalSeconds = clampedPollSeconds.ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
                // pollChanged compares the committed text with the canonical number, while
                // pollFieldChanged above compared raw text. A committed value that parses to a
                // different canonical string therefore still counts as a change and triggers a
                // restart.
                var pollChanged = !string.Equals(
                    _settingsView.CommittedPollSeconds.Trim(),
                    requestedPollIntervalSeconds,
                    StringComparison.Ordinal);
                var requestedExcludePatterns =
                    (e.ExcludePatterns ?? string.Empty).Trim();
                var excludePatternsChanged =
                    !string.Equals((_settingsView.CommittedExcludePatterns ?? string.Empty)
                            .Trim(),
                        requestedExcludePatterns,
                        StringComparison.Ordinal);
                // Device name, browse roots and the remote-access flag are compared with their
                // previous values before being overwritten, because the reactions after the save
                // depend on those flags.
                var previousDeviceName = _deviceName;
                var renameChanged = !string.Equals(previousDeviceName, e.DeviceName, StringComparison.Ordinal);
                _deviceName = e.DeviceName;
                var browseRootsChanged = !string.Equals(_browseRoots, e.BrowseRoots, StringComparison.Ordinal);
                _browseRoots = e.BrowseRoots;
                // The received folder is only evaluated here. _receivedFolder itself is not
                // changed, and the Kind of the result picks the commit, reject or plain-saved
                // branch at the end of the method.
                var receivedFolderInput = ReceivedFolderInput.Evaluate(
                    e.ReceivedFolder,
                    _settingsView.CommittedReceivedFolder,
                    LauncherHelpers.GetDefaultReceivedFolder(),
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    _ => true);
                var remoteAccessChanged = _remoteAccessEnabled != e.RemoteAccessEnabled;
                _remoteAccessEnabled = e.RemoteAccessEnabled;
                ThisDeviceNameTextBlock.Text = DisplayDeviceName;
                // Configured with the server URL minus any trailing slash, so the base matches the
                // form used for the relay calls elsewhere in this class.
                Funnel.Configure(ServerUrlTextBox.Text?.Trim().TrimEnd('/'), _deviceId);
                RefreshDevicesView();
                // The baseline is marked saved with the current _receivedFolder rather than the
                // typed folder. A typed folder becomes committed only after
                // CommitTypedReceivedFolderAsync accepts it.
                _settingsView.MarkSaved(
                    ServerUrlTextBox.Text ?? string.Empty,
                    PollSecondsTextBox.Text ?? string.Empty,
                    ExcludePatternsTextBox.Text ?? string.Empty,
                    _browseRoots,
                    _receivedFolder,
                    _remoteAccessEnabled,
                    _errorReportingEnabled,
                    _startAtLoginEnabled);
                SaveSettings();
                // The relay rename runs without being awaited, so a slow relay cannot delay the
                // save. A blank name is never pushed.
                if (renameChanged && !string.IsNullOrWhiteSpace(_deviceName))
                    _ = PushSelfRenameFromSettingsAsync(_deviceName);
                // Nothing has been awaited yet, but a newer save or an account switch during
                // SaveSettings or the rename start makes the remaining reactions belong to stale
                // input.
                if (!IsSettingsSaveCurrent(stateRevision, accountGeneration))
                    return;

                // A pending agent start also forces a restart, so agents being prepared pick up
                // the new poll interval and exclude patterns instead of the values they were
                // started with.
                if (excludePatternsChanged || pollChanged || HasPreparingAgentStart)
                {
                    await RestartAgentsForExcludePatternsChange();
                }

                if (!IsSettingsSaveCurrent(stateRevision, accountGeneration))
                    return;

                // While remote access is on, every save reaches this block and restarts the
                // listener request. forceRestart is set only when the browse roots changed, so the
                // listener picks up the new roots.
                if (remoteAccessChanged || browseRootsChanged || _remoteAccessEnabled)
                {
                    if (_remoteAccessEnabled)
                    {
                        StartRemoteAccessListener(forceRestart: browseRootsChanged);
                        StartManagedRemoteDesktopTargetIfPermitted();
                    }
                    else
                    {
                        // Turning remote access off first drops the supervised listen entry, then
                        // stops the managed remote-desktop target and the listener itself, so the
                        // supervisor has nothing left to restart.
                        _remoteAccessSupervisor.Forget("remote-listen");
                        StopManagedRemoteDesktopTarget();
                        _remoteAccess.Stop();
                        LogRemoteAccess("Remote access OFF — this device is no longer reachable.");
                    }
                }

                // A new relay base needs a new transfer-source owner. The replacement context is
                // published and all sources are refreshed against the new relay.
                if (relayChanged)
                {
                    var replacementContext = EnsureTransferSourceOwner();
                    PublishTransferProjection(replacementContext);
                    RefreshAllTransferSourcesAsync();
                }

                RefreshRelayHealthIndicatorAsync();
                // The commit branch shows no "saved" toast here. CommitTypedReceivedFolderAsync
                // reports the outcome later, or OnReceivedFolderChosen saves the folder.
                switch (receivedFolderInput.Kind)
                {
                    case ReceivedFolderInputKind.Commit:
                        CommitTypedReceivedFolderAsync(receivedFolderInput.Path, receivedFolderCheck);
                        break;
                    case ReceivedFolderInputKind.Rejected:
                        // A rejected folder resets the view's committed folder to the current
                        // _receivedFolder and opens the General tab, so the rejected path is not
                        // shown as saved.
                        _settingsView.MarkReceivedFolderSaved(_receivedFolder);
                        _settingsView.RevealRefusedSaveTab(GeneralTab);
                        ShowToast(
                            Loc.T("Main_ToastTitle_Settings"),
                            Loc.TF("Settings_ReceivedFolderRejectedFmt", receivedFolderInput.Path));
                        break;
                    default:
                        ShowToast(Loc.T("Main_ToastTitle_Settings"), Loc.T("Main_SettingsSaved"));
                        break;
                }
            }
        }

        /// <summary>
        /// Each call makes every earlier check number stale. CommitTypedReceivedFolderAsync
        /// compares its own number with this counter after awaiting.
        /// </summary>
        private int SupersedeTypedReceivedFolderCheck() => ++_typedReceivedFolderCheck;

        /// <summary>
        /// Checks and creates the typed folder in the background, then hands a usable path to
        /// OnReceivedFolderChosen. A closed window or a newer check throws the result away.
        /// </summary>
        private async Task CommitTypedReceivedFolderAsync(string path, int check)
        {
            // A path that fails the safety rule skips the directory attempt and resolves straight
            // to false, so it goes down the rejection path without touching the disk.
            var usableTask = ReceivedFolderSafety.IsAllowed(path, LauncherRuntimeOptions.HasIsolatedQaStorage)
                ? ReceivedFolderInput.TryEnsureDirectoryAsync(path)
                : Task.FromResult(false);
            // If the check outlasts ReceivedFolderCheckingNoticeAfter, a "checking" toast appears,
            // but only while this check is still the newest and the window is open. The check
            // itself keeps running and is awaited below either way.
            if (await Task.WhenAny(usableTask, Task.Delay(ReceivedFolderCheckingNoticeAfter)) != usableTask)
            {
                if (check == _typedReceivedFolderCheck && !_isClosing)
                {
                    ShowToast(
                        Loc.T("Main_ToastTitle_Settings"),
                        Loc.TF("Settings_ReceivedFolderCheckingFmt", path));
                }
            }
            var usable = await usableTask;
            // Closing is tested before staleness, so a folder check dropped by closing is always
            // logged, even when it was also superseded.
            if (_isClosing)
            {
                DiagLog.Warn(
                    "SETTINGS",
                    "received folder change not applied: the window closed during the folder check");
                return;
            }
            if (check != _typedReceivedFolderCheck) return;

            if (usable)
            {
                await OnReceivedFolderChosen(this, path);
                return;
            }

            // An unusable folder reverts the view to the current _receivedFolder and tells the
            // user the path was rejected.
            _settingsView.MarkReceivedFolderSaved(_receivedFolder);
            ShowToast(Loc.T("Main_ToastTitle_Settings"), Loc.TF("Settings_ReceivedFolderRejectedFmt", path));
        }

        /// <summary>
        /// Poll-interval changes and pending agent starts go through this same restart, with the
        /// same key, reason and pending-restart message.
        /// </summary>
        private Task RestartAgentsForExcludePatternsChange() =>
            RestartAgentsForSettingsChange(
                "exclude-patterns-restart",
                "exclude patterns changed",
                Loc.T("Main_ExcludePatternsPendingRestart"));

        /// <summary>
        /// True while an agent start dispatch or the startup folder preparation task has not
        /// completed, or while a start click is still being handled.
        /// </summary>
        private bool HasPreparingAgentStart =>
            _agentStartDispatch?.Running is { IsCompleted: false }
            || _startupFolderPreparation is { IsCompleted: false }
            || _startClickInFlight;

        /// <summary>
        /// Runs on every shell navigation. It records the tab view, clears UI tied to the old tab,
        /// closes the folder-access drawer when leaving folder updates, and refreshes the data the
        /// new route shows.
        /// </summary>
        private void ShellRouteChanged(object? sender, string route)
        {
            // Returns early while ServerUrlTextBox is null, so the work below never runs before
            // the window's controls exist.
            if (ServerUrlTextBox is null)
            {
                return;
            }

            // route is already the stable UI key ("home", "send", "transfers", …);
            // carry it verbatim as the `tab` property. Fixed string event name plus
            // a static property set only — no identifiers, paths, or config text.
            VellaTor.Core.Diagnostics.ProductAnalytics.CaptureDeduplicated(
                "navigation_tab_viewed",
                route,
                new Dictionary<string, object> { ["tab"] = route });

            // Any transient bar is tied to the tab it lives on — clear it on route change
            // so it can't persist (or reappear later) on the next tab.
            if (_uploadPillState is UploadPillState.Uploading or UploadPillState.WaitingForReceiver)
                HideUploadPill();
            UpdateTransientOverlayVisibility();

            CancelTargetedClipboardOperation();
            // The folder-access open generation advances on every route change, including a change
            // to the same route again.
            _folderAccessOpenGeneration++;

            // FolderAccessDrawerHost is an app-shell overlay, not a Browse-page
            // child. Close it only on route changes so it can stay open while the
            // user interacts with Settings behind the shell navigation.
            if (!string.Equals(route, FolderUpdatesRoute, StringComparison.Ordinal)
                && FolderAccessDrawerHost is { IsVisible: true })
                CloseFolderAccessDrawer(restoreFocus: false);

            // Send and Transfers both show transfer state, so both refresh transfer sources before
            // their own route-specific work below.
            if (ShouldRefreshTransfersOnRoute(route))
            {
                RefreshAllTransferSourcesAsync();
            }

            // Refresh data when a tab needs it; keeps the UI reasonably current.
            if (string.Equals(route, HomeRoute, StringComparison.Ordinal))
            {
                _ = RefreshDevicesAsync();
            }
            else if (string.Equals(route, "devices", StringComparison.Ordinal))
            {
                RefreshDevicesView();
                _ = RefreshDevicesAsync();
            }
            else if (string.Equals(route, SendRoute, StringComparison.Ordinal))
            {
                // Send resets its generic state and reloads targets before revalidating restored
                // sources, so revalidation runs against the current device list.
                _manualSendView.ResetForGenericNavigation();
                _manualSendView.LoadDevices(_manualTransferTargets);
                _manualSendView.RevalidateRestoredSourcesAsync();
                _ = RefreshDevicesAsync();
            }
            else if (string.Equals(route, TransfersRoute, StringComparison.Ordinal))
            {
                if (FeatureFlags.Contacts)
                    EnsureContactDirectoryHydratedForTransfers();
            }
            else if (FeatureFlags.Contacts
                     && string.Equals(route, ContactsRoute, StringComparison.Ordinal))
            {
                ShowAccountWideContacts();
                RefreshContactProjectionAsync(true);
                RefreshContactsAsync();
            }
            else if (string.Equals(route, FolderUpdatesRoute, StringComparison.Ordinal))
            {
                CheckFolderMembersAsync(null);
                if (FeatureFlags.Contacts)
                    RefreshContactProjectionAsync(true);
            }
            else if (string.Equals(route, "settings", StringComparison.Ordinal))
            {
                if (FeatureFlags.Contacts)
                    RefreshContactProjectionAsync(true);
            }
        }

        /// <summary>
        /// Kept static and internal so the route rule can be checked without a window. Only the
        /// send and transfers routes return true.
        /// </summary>
        internal static bool ShouldRefreshTransfersOnRoute(string route)
        {
            return string.Equals(route, SendRoute, StringComparison.Ordinal)
                   || string.Equals(route, TransfersRoute, StringComparison.Ordinal);
        }

        /// <summary>
        /// Resolves the server URL from the environment, the saved setting and the default.
        /// Outside an isolated profile the result is the relay API base URL. Persist the
        /// resolved value so displayed config and runtime behavior agree.
        /// </summary>
        private static string UseDefaultServerUrl(string? serverUrl)
        {
            // Precedence between the environment variable, the saved value and the default is
            // decided inside ServerUrlResolution.Resolve. An isolated profile keeps that result as
            // it is.
            var effectiveServerUrl = ServerUrlResolution.Resolve(
                Environment.GetEnvironmentVariable("VELLATOR_SERVER_URL"),
                serverUrl,
                LauncherRuntimeOptions.IsIsolatedProfile,
                DefaultServerUrl);
            return LauncherRuntimeOptions.IsIsolatedProfile
                ? effectiveServerUrl
                : RelayEndpointResolver.ResolveApiBaseUrl(
                    effectiveServerUrl);
        }

        /// <summary>
        /// Token normalization is left entirely to AuthTokenService, so saved and runtime tokens
        /// follow one rule.
        /// </summary>
        private static string UseDefaultToken(string? token) =>
            AuthTokenService.NormalizeApiToken(token);

        /// <summary>
        /// Boot-time logical-device identity. If the persisted account session still holds a
        /// usable access or refresh token, its device id wins over the settings device id.
        /// </summary>
        internal static string ResolveStartupDeviceId(
            AgentAuthSessionFile? accountSession,
            string? settingsDeviceId,
            DateTimeOffset nowUtc)
        {
            // A session counts as usable when either token is non-blank and has not expired at
            // nowUtc. For example, an expired access token with a refresh token still valid after
            // nowUtc is enough.
            var accountCredentialUsable = accountSession is not null
                && ((!string.IsNullOrWhiteSpace(accountSession.AccessToken)
                     && accountSession.AccessTokenExpiresAtUtc > nowUtc)
                    || (!string.IsNullOrWhiteSpace(accountSession.RefreshToken)
                        && accountSession.RefreshTokenExpiresAtUtc > nowUtc));
            // When the session is not usable, null is passed for its device id, so the settings
            // device id goes into the resolution without a session value.
            return AuthTokenService.ResolveRefreshDeviceId(
                accountCredentialUsable ? accountSession!.DeviceId : null,
                null,
                settingsDeviceId);
        }

        /// <summary>
        /// Called when agents are launched. If the account session points at a different device id,
        /// the window adopts it, persists it, reconfigures analytics and logs the switch. Otherwise
        /// it returns _deviceId unchanged.
        /// </summary>
        private string ResolveAgentLaunchDeviceId()
        {
            var resolved = ResolveStartupDeviceId(
                _auth.ReadAccountSession(),
                _deviceId,
                DateTimeOffset.UtcNow);
            // A blank result or one equal to _deviceId changes nothing, so the usual launch costs
            // no save.
            if (string.IsNullOrWhiteSpace(resolved)
                || string.Equals(resolved, _deviceId, StringComparison.Ordinal))
                return _deviceId;

            var previous = _deviceId;
            _deviceId = resolved;
            var saveBase = _settingsService.Raw;
            if (saveBase is not null)
            {
                // The save is queued on the received-folder save coordinator and waited on
                // synchronously, so the new device id is written before the launch continues. The
                // delegate rebuilds from the latest Raw settings (falling back to the snapshot)
                // and reports success only if Raw afterwards equals what it wrote.
                _receivedFolderSaveCoordinator.EnqueueVerifiedSave(async () =>
                {
                    var effective = (_settingsService.Raw ?? saveBase) with
                    {
                        DeviceId = resolved
                    };
                    await _settingsService.SaveRawAsync(effective);
                    return object.Equals(_settingsService.Raw, effective);
                }).GetAwaiter().GetResult();
            }
            // Analytics is reconfigured after _deviceId changes, so later events carry the
            // reconciled id.
            VellaTor.Core.Diagnostics.ProductAnalytics.Configure(
                _deviceId,
                _verifiedUserId,
                _planState?.Plan);
            DiagLog.Warn(
                "AUTH",
                $"reconciled agent launch identity from account session ({previous} -> {resolved})");
            return resolved;
        }

        /// <summary>
        /// A synchronous guard in front of the async start. Closing or a blocked folder-agent
        /// startup prevents a start request from being created at all.
        /// </summary>
        private void StartRemoteAccessListener(
            bool accountSessionOnly = false,
            bool forceRestart = false)
        {
            if (_isClosing) return;

            if (UploadLedgerStartup.BlocksFolderAgents)
            {
                LogRemoteAccess(
                    "Remote access can't start: the bundled sync engine is "
                    + "missing or doesn't match this version.");
                return;
            }

            _ = StartRemoteAccessListenerAsync(accountSessionOnly, forceRestart);
        }

        /// <summary>
        /// Each call claims a start generation, and every await is followed by a currency check. A
        /// newer request, a disabled toggle or a closing window therefore stops this one without
        /// touching listener state.
        /// </summary>
        private async Task StartRemoteAccessListenerAsync(
            bool accountSessionOnly,
            bool forceRestart)
        {
            // One monotone request space, so an older start request's asynchronous
            // status cannot overwrite a newer one.
            var startGeneration = _remoteAccess.BeginStartRequest(
                _settingsView.UpdateRemoteBrowseStatus);
            try
            {
                // Retry a few times with backoff — on first launch a device often
                // isn't registered against its account yet, so the token fetch
                // returns Missing and a remote GUI connect would otherwise find
                // no listener.
            int[] retryDelays = { 2000, 4000, 8000 };
            // The loop allows four attempts (0 to 3) and waits 2, 4 and 8 seconds after the first
            // three, so a missing session is retried for about 14 seconds before giving up.
            for (var attempt = 0; attempt <= retryDelays.Length; attempt++)
            {
                if (_isClosing || !_remoteAccessEnabled || !_remoteAccess.IsCurrentStartRequest(startGeneration))
                    return;

                var typedServer = (ServerUrlTextBox.Text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(typedServer))
                {
                    // No relay configured.
                    _remoteAccess.ReportStartState(startGeneration, new RemoteBrowseListenerStatus(
                        RemoteBrowseListenerPhase.Failed,
                        _browseRoots,
                        FailureCode: "server_missing"));
                    LogRemoteAccess("Remote access: no server URL — listener not started.");
                    return;
                }

                // Prefer the account session's access token; fall back to a
                // device bootstrap only when there is truly no session at all.
                var token = _auth.GetAccountAccessTokenForRelay(
                    RelayEndpointResolver.ResolveApiBaseUrl(typedServer));
                // With accountSessionOnly set, no bootstrap session is created and only an
                // existing account token can start the listener.
                if (string.IsNullOrWhiteSpace(token) && !accountSessionOnly)
                {
                    var session = await EnsureBootstrapSessionAsync(typedServer);
                    if (session is not null && !string.IsNullOrWhiteSpace(session.AccessToken))
                        token = session.AccessToken.Trim();
                }

                if (_isClosing || !_remoteAccessEnabled)
                    return;
                if (!_remoteAccess.IsCurrentStartRequest(startGeneration))
                    return;
                // The server URL may have changed while the token was fetched; start
                // over with the current value.
                if (!string.Equals(
                        typedServer,
                        (ServerUrlTextBox.Text ?? string.Empty).Trim(),
                        StringComparison.Ordinal))
                {
                    // Restarting through the synchronous entry begins a new start request, which
                    // makes this generation stale. The finally block still completes this
                    // generation.
                    StartRemoteAccessListener(accountSessionOnly, forceRestart);
                    return;
                }

                var bindBase = RelayEndpointResolver.ResolveApiBaseUrl(typedServer);
                // The account token is read again for the exact bind base after any bootstrap, and
                // a non-blank result replaces the bootstrap access token.
                var tokenAfterBootstrap = _auth.GetAccountAccessTokenForRelay(bindBase);
                if (!string.IsNullOrWhiteSpace(tokenAfterBootstrap))
                    token = tokenAfterBootstrap;

                if (string.IsNullOrWhiteSpace(token))
                {
                    _remoteAccess.ReportStartState(startGeneration, new RemoteBrowseListenerStatus(
                        RemoteBrowseListenerPhase.WaitingForSession,
                        _browseRoots));
                    // On the final attempt the WaitingForSession status stays reported and the
                    // method returns without waiting again.
                    if (attempt == retryDelays.Length)
                    {
                        LogRemoteAccess("Remote access: session still unavailable — sign in and use Apply and check again.");
                        return;
                    }
                    await Task.Delay(retryDelays[attempt]);
                    continue;
                }

                // The listener receives the current generation, so it can recognize whether its
                // status reports belong to the newest request.
                _remoteAccess.Start(
                    bindBase,
                    _deviceId,
                    token,
                    LogRemoteAccess,
                    _auth.AccountSessionPath,
                    _browseRoots,
                    forceRestart,
                    startGeneration);
                return;
            }
            }
            catch (Exception ex)
            {
                // Any exception during the attempts reports a failed start under start_failed, and
                // only the exception's type name goes into the log line.
                _remoteAccess.ReportStartState(startGeneration, new RemoteBrowseListenerStatus(
                    RemoteBrowseListenerPhase.Failed,
                    _browseRoots,
                    FailureCode: "start_failed"));
                LogRemoteAccess(
                    "Remote access: listener start failed ("
                    + ex.GetType().Name
                    + "). Check the installed agent and local logs.");
            }
            finally
            {
                // Runs on every exit, including the early returns inside the loop, so each begun
                // generation is also completed.
                _remoteAccess.CompleteStartRequest(startGeneration);
            }
        }

        /// <summary>
        /// Shared end point for picking a folder and for a typed folder that passed its check. A
        /// blank path is ignored. A path failing the safety rule reverts the view to the current
        /// folder with a "temporary folder" toast, otherwise the resolved path is queued for
        /// saving.
        /// </summary>
        private async Task OnReceivedFolderChosen(object? sender, string path)
        {
            var chosen = (path ?? string.Empty).Trim();
            if (chosen.Length == 0) return;
            if (!ReceivedFolderSafety.IsAllowed(chosen, LauncherRuntimeOptions.HasIsolatedQaStorage))
            {
                _settingsView.MarkReceivedFolderSaved(_receivedFolder);
                ShowToast(
                    Loc.T("Main_ToastTitle_Settings"),
                    Loc.T("Settings_ReceivedFolderTemporary"));
                return;
            }
            var resolved = ResolveReceivedFolder(chosen);
            // Fallback reports are cleared before the new folder is queued, so a fallback on the
            // new folder is reported again.
            _receivedFolderFallbackReported.Clear();
            await _receivedFolderSaveCoordinator.Enqueue(resolved);
        }

        /// <summary>
        /// Validates and applies a device rename from Settings. Blank or overlong names only
        /// produce a toast, and an unchanged name only refreshes the view without saving or
        /// pushing.
        /// </summary>
        private void OnDeviceNameSaveRequested(object? sender, string newName)
        {
            var clean = (newName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(clean))
            {
                ShowToast(Loc.T("Main_ToastTitle_Rename"), Loc.T("Main_EnterDeviceName"));
                return;
            }

            if (clean.Length > MaxNameLength)
            {
                ShowToast(Loc.T("Main_ToastTitle_Rename"), Loc.TF("Main_NameTooLong", MaxNameLength));
                return;
            }

            if (string.Equals(_deviceName, clean, StringComparison.Ordinal))
            {
                _settingsView.UpdateDeviceName(clean);
                return;
            }

            // The local name, the label, the device list and the saved settings are updated before
            // the relay push, so the rename shows locally even if the push fails.
            _deviceName = clean;
            ThisDeviceNameTextBlock.Text = DisplayDeviceName;
            RefreshDevicesView();
            SaveSettings();
            _settingsView.UpdateDeviceName(clean);
            // Push to the relay so other clients see the new name.
            _ = PushSelfRenameFromSettingsAsync(clean);

            ShowToast(Loc.T("Main_ToastTitle_Rename"), Loc.TF("Main_DeviceRenamedTo", clean));
        }


        /// <summary>
        /// async void because it handles a view event. It renames the account profile on the server
        /// and refreshes contacts only after the server confirms.
        /// </summary>
        private async void OnProfileNameSaveRequested(object? sender, string newName)
        {
            var clean = (newName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(clean))
            {
                ShowToast(Loc.T("Settings_DisplayName"), Loc.T("Main_EnterDisplayName"));
                return;
            }

            if (clean.Length > MaxNameLength)
            {
                ShowToast(Loc.T("Main_ToastTitle_Rename"), Loc.TF("Main_NameTooLong", MaxNameLength));
                return;
            }

            var serverBase = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
            // The server URL must parse as an absolute URI after trimming a trailing slash. For
            // example "relay.local" without a scheme is refused.
            if (string.IsNullOrWhiteSpace(serverBase) || !Uri.TryCreate(serverBase, UriKind.Absolute, out _))
            {
                ShowToast(Loc.T("Main_ToastTitle_Rename"), Loc.T("Main_ServerUrlInvalid"));
                return;
            }

            var client = BuildAccountNameClient(serverBase, _auth.GetApiTokenForRelay(serverBase));
            var result = await client.RenameProfileAsync(serverBase, clean);
            if (!result.IsSuccess)
            {
                ShowNameChangeFailureToast(result);
                return;
            }

            ShowToast(Loc.T("Main_ToastTitle_Rename"), Loc.TF("Main_ProfileNameSavedTo", clean));
            await RefreshContactsAsync();
        }

        /// <summary>
        /// Returns true only when the server accepted the presence setting and the contact
        /// projection was refreshed afterwards. An invalid URL or a failed call returns false after
        /// a toast.
        /// </summary>
        private async Task<bool> ApplySharePresenceFromSettingsAsync(bool sharePresence)
        {
            var serverBase = (ServerUrlTextBox?.Text ?? string.Empty).Trim().TrimEnd('/');
            if (string.IsNullOrWhiteSpace(serverBase)
                || !Uri.TryCreate(serverBase, UriKind.Absolute, out _))
            {
                ShowToast(Loc.T("Main_ToastTitle_Settings"), Loc.T("Main_ServerUrlInvalid"));
                return false;
            }

            var client = BuildAccountNameClient(serverBase, _auth.GetApiTokenForRelay(serverBase));
            var result = await client.SetPresenceVisibilityAsync(serverBase, sharePresence);
            if (!result.IsSuccess)
            {
                ShowNameChangeFailureToast(result);
                return false;
            }
            await RefreshContactProjectionAsync(false);
            return true;
        }

        /// <summary>
        /// Resolves the presence of an already-projected contact wherever it is currently
        /// shown (contact detail or Transfers). Unknown means unknown, never offline.
        /// </summary>
        private ContactPresence ResolveKnownContactPresence(string? contactUserId)
        {
            // A blank id or a contact missing from the current store both give Unavailable.
            if (string.IsNullOrWhiteSpace(contactUserId))
                return ContactPresence.Unavailable;

            var contact = _contactStore.Current.Contacts.FirstOrDefault(c =>
                string.Equals(c.ContactUserId, contactUserId, StringComparison.Ordinal));
            return contact?.Presence ?? ContactPresence.Unavailable;
        }

        /// <summary>
        /// Returns this account's own display name for the Settings profile row: the owner
        /// display name of a folder this account owns, else the member row for this user,
        /// else a placeholder derived from the user id.
        /// </summary>
        private string ResolveOwnProfileName()
        {
            // A blank configured user id, or a deliberate sign-out, gives an empty name, so no
            // stale identity appears in the profile row.
            var myUserId = GetConfiguredUserId().Trim();
            if (string.IsNullOrWhiteSpace(myUserId) || _signedOutDeliberately)
                return string.Empty;

            // Owner display names equal to the owner's user id or to this user id are skipped, so
            // a raw id is never taken for a display name.
            var ownerFolderName = _contactStore.Current.Folders.FirstOrDefault(f =>
                f.IsOwner
                && !string.IsNullOrWhiteSpace(f.OwnerDisplayName)
                && !string.Equals(f.OwnerDisplayName, f.OwnerUserId, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(f.OwnerDisplayName, myUserId, StringComparison.OrdinalIgnoreCase));
            if (ownerFolderName is not null)
                return ownerFolderName.OwnerDisplayName;

            // The member row is matched case-insensitively on the user id, like the owner check
            // above.
            var self = _memberViewModels.FirstOrDefault(m =>
                string.Equals(m.UserId, myUserId, StringComparison.OrdinalIgnoreCase));
            if (self is not null)
                return self.DisplayName;

            return DerivePlaceholderDisplayName(myUserId);
        }

        /// <summary>
        /// Derives the canned `user-` + 8 hex display name from a user id whose first
        /// 8 characters are lowercase hex. Anything else returns empty.
        /// </summary>
        private static string DerivePlaceholderDisplayName(string userId)
        {
            // Example: "3fa9c01b-77" gives "user-3fa9c01b", while "3FA9C01B-77" gives empty
            // because upper-case hex is not accepted.
            if (userId.Length < 8)
                return string.Empty;
            var head = userId[..8];
            if (!head.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                return string.Empty;
            return "user-" + head;
        }

        /// <summary>
        /// Pushes the resolved own name into Settings, then shows the email-derived-name notice at
        /// most once, because the notice is cleared as soon as it is shown.
        /// </summary>
        private void RefreshOwnProfileName()
        {
            var ownName = ResolveOwnProfileName();
            _settingsView?.UpdateProfileName(ownName);

            // New-account first load: tell the member once when their name was just taken
            // from their account, rather than the row silently changing on its own.
            if (_displayNameChangeNotice is { } notice
                && _accountGeneration.IsCurrent(notice.Generation)
                && DisplayNameChangedByEmail(notice.NameBefore, notice.EmailLocalPart, ownName))
            {
                _displayNameChangeNotice = null;
                ShowToast(Loc.T("Main_ToastTitle_Rename"), Loc.TF("Main_DisplayNameFromEmail", ownName));
            }
        }

        /// <summary>
        /// Whether this identity change is worth saying something about. Only the CANNED
        /// name (user-&lt;hex&gt;) is worth a notice; a name the member chose themselves
        /// must never be called "taken from your account".
        /// </summary>
        internal static bool ShouldNoticeDisplayNameChange(string nameBefore)
            => IsAutoAssignedDisplayName(nameBefore);

        /// <summary>
        /// Whether a name change was the email migration specifically — derived from
        /// the name alone, so a rename made in another window or on another device can
        /// still be reported truthfully.
        /// </summary>
        internal static bool DisplayNameChangedByEmail(string nameBefore, string emailLocalPart, string nameNow)
            => !string.IsNullOrWhiteSpace(nameNow)
               && !string.IsNullOrWhiteSpace(emailLocalPart)
               && string.Equals(nameNow.Trim(), emailLocalPart, StringComparison.OrdinalIgnoreCase)
               && !string.Equals(nameBefore.Trim(), nameNow.Trim(), StringComparison.Ordinal);

        /// <summary>
        /// Just the part of an address BEFORE the @ — never the domain, never the rest.
        /// What the migration copies into the display name, and nothing else.
        /// </summary>
        internal static string EmailLocalPart(string? email)
        {
            var trimmed = (email ?? string.Empty).Trim();
            var at = trimmed.IndexOf('@');
            var localPart = at > 0 ? trimmed[..at] : trimmed;
            // localPart can only be blank when the trimmed input is empty, and in that case this
            // returns empty.
            return string.IsNullOrWhiteSpace(localPart) ? trimmed : localPart;
        }

        /// <summary>Whether a name has the auto-assigned `user-` + 8 hex shape.</summary>
        internal static bool IsAutoAssignedDisplayName(string? name)
        {
            var trimmed = (name ?? string.Empty).Trim();
            // Length 13 is the five-character "user-" prefix plus eight hex digits.
            if (trimmed.Length != 13 || !trimmed.StartsWith("user-", StringComparison.Ordinal))
                return false;
            // Only lower-case hex passes, matching DerivePlaceholderDisplayName. For example
            // "user-0a1b2c3d" passes and "user-0A1B2C3D" does not.
            for (var i = 5; i < 13; i++)
            {
                var ch = trimmed[i];
                if (!((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f')))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// After an account switch, the profile name is refreshed first from the data already held,
        /// then relay usage and, when contacts are enabled, the contact projection are refreshed,
        /// and identity resolution is retried for anything still unresolved.
        /// </summary>
        private void RefreshSettingsIdentityForNewAccount()
        {
            RefreshOwnProfileName();
            RefreshRelayUsageAsync();
            if (FeatureFlags.Contacts)
                RefreshContactProjectionAsync(true);
            RetrySettingsIdentityResolutionAsync();
        }
    }
}
