/*
 * Starts folder sync agents for the signed-in account and drives the main window's open and close.
 * A start request can be merged with a queued one. It is checked against the settings revision,
 * request epoch, account generation and the closing and sign-out flags, then dispatched: session
 * reads run on a pool thread, each ready folder is paired with an admitted session, and processes
 * start only if account, device, key binding and relay still match after every await. Opening
 * resumes a signed-in profile's agents and hooks deep links, routed to auth-link sign-in or invite
 * handling. Closing may be refused or deferred; otherwise it sets the closing flag and tears
 * services down in a fixed order.
 */
using System;
using System.IO.Pipes;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SkiaSharp;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.RemoteAccess;
using VellaTor.Core.Sync;
using OsInformation = System.Runtime.InteropServices.RuntimeInformation;
using WinRegistryKey = Microsoft.Win32.RegistryKey;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Controls;
using System.Threading;
using static VellaTor.Launcher.Cross.Widgets.FolderIconHelper;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow : Window, VellaTor.Launcher.Cross.ViewModels.IFolderUpdatesActions, VellaTor.Launcher.Cross.ViewModels.IIncomingChangeActions
    {
        /// <summary>
        /// Folds a queued start request into a newer one so a single dispatch covers both. If the
        /// account generation, epoch, server URL or settings revision differ, the older request
        /// belongs to a superseded context and the newer one is returned unchanged.
        /// </summary>
        internal static AgentStartRequest MergeAgentStartRequests(AgentStartRequest previous, AgentStartRequest next)
        {
            if (previous.Generation != next.Generation
                || previous.Epoch != next.Epoch
                || previous.ServerUrl != next.ServerUrl
                || previous.SettingsRevision != next.SettingsRevision)
            {
                return next;
            }

            // Picks the request whose rehoming permission applies. When both allow rehoming, the
            // newer one wins. When neither does, the choice has no effect because the newer
            // preferred session is used anyway.
            AgentStartRequest rehomingRequestSource = next.AllowAccountLinkRehome
                ? next
                : previous;
            // A null candidate list means every folder, so a null on either side keeps the merge
            // at the widest scope. Otherwise the lists are unioned and deduplicated by (FolderId,
            // LocalPath); for example [A,B] and [B,C] give [A,B,C].
            var candidates = previous.Candidates == null || next.Candidates == null
                ? null
                : previous.Candidates
                    .Concat(next.Candidates)
                    .DistinctBy(folder => (folder.FolderId, folder.LocalPath))
                    .ToArray();
            // Rehome ids only count from a side that allowed rehoming. A side that did not allow
            // it contributes an empty set even if it carries ids.
            IReadOnlySet<string> previousRehomeIds = previous.AllowAccountLinkRehome
                ? previous.RehomeIds ?? new HashSet<string>()
                : new HashSet<string>();
            IReadOnlySet<string> nextRehomeIds = next.AllowAccountLinkRehome
                ? next.RehomeIds ?? new HashSet<string>()
                : new HashSet<string>();
            // Ordinal comparison, so ids that differ only in case stay separate entries.
            var combinedRehomeIds = new HashSet<string>(
                previousRehomeIds.Concat(nextRehomeIds),
                StringComparer.Ordinal);

            // Prepared is cleared, so the dispatch waits for any running startup folder
            // preparation and initializes key handoffs itself rather than trusting preparation
            // made for either half. Rehoming stays allowed if either request allowed it.
            return next with
            {
                Candidates = candidates,
                Prepared = null,
                AllowAccountLinkRehome = previous.AllowAccountLinkRehome || next.AllowAccountLinkRehome,
                PreferredSession = rehomingRequestSource.AllowAccountLinkRehome
                    ? rehomingRequestSource.PreferredSession
                    : next.PreferredSession,
                RehomeIds = combinedRehomeIds
            };
        }

        /// <summary>
        /// A request stays live only while every condition holds. Saving settings, bumping the
        /// epoch, changing account, closing, signing out or tearing down the account makes it
        /// stale. The dispatch rechecks this after each await.
        /// </summary>
        internal bool IsAgentStartRequestCurrent(AgentStartRequest request)
            => request.SettingsRevision == _settingsSaveRevision
               && request.Epoch == Volatile.Read(ref _agentStartRequestEpoch)
               && _accountGeneration.IsCurrent(request.Generation)
               && !_isClosing
               && !_signOutInProgress
               && !_accountTeardownInProgress;

        /// <summary>
        /// Compares relay addresses after trimming whitespace and trailing slashes, ignoring case;
        /// for example "X/ " and "x" match. Anything still different is passed to the
        /// fallback-endpoint equivalence check, which can treat two distinct spellings of one relay
        /// as the same.
        /// </summary>
        private static bool SameConfiguredRelay(string? currentRaw, string? expected)
        {
            string current = (currentRaw ?? string.Empty).Trim().TrimEnd('/');
            string wanted = (expected ?? string.Empty).Trim().TrimEnd('/');
            return string.Equals(current, wanted, StringComparison.OrdinalIgnoreCase)
                || VellaTor.Core.NetworkFallback.RelayFallbackEndpoints.AreSameRelayEndpoint(current, wanted);
        }

        /// <summary>
        /// Returns the default outcome (nothing started, nothing unseeded) whenever the request
        /// goes stale, the window closes, sign-out begins, sync is stopped by the user or
        /// preparation throws. Only a full pass reports started, deferred and unseeded counts.
        /// </summary>
        private async Task<AgentStartDispatchOutcome> DispatchAgentStartAsync(AgentStartRequest request)
        {
            // Discarded positions of the request are not needed here. The epoch is kept for key
            // handoff preparation.
            var (
                serverUrl,
                _,
                pollSeconds,
                excludes,
                preferredSession,
                allowAccountLinkRehome,
                accountLinkRehomeFolderIds,
                phase,
                candidates,
                prepared,
                _,
                requestEpoch,
                _
            ) = request;

            if (!IsAgentStartRequestCurrent(request))
                return default;
            // A held upload ledger blocks every folder agent. The held kind is logged so the
            // reason appears in diagnostics.
            if (_isClosing || UploadLedgerStartup.BlocksFolderAgents)
            {
                DiagLog.Warn("AGENT",
                    $"{phase}: bundled Agent cannot run ({UploadLedgerStartup.HeldKind}); folder Agents stay stopped");
                return default;
            }
            if (_signOutInProgress)
            {
                DiagLog.Step("AGENT", $"{phase}: signing out; folder Agents stay stopped");
                return default;
            }
            // Without prepared state, any startup folder preparation still running must finish
            // first. The request and the user's stop-sync choice are rechecked after that wait.
            if (prepared is null && _startupFolderPreparation is { IsCompleted: false } preparation)
            {
                await preparation;
                if (!IsAgentStartRequestCurrent(request) || _syncStoppedByUser)
                    return default;
            }
            try
            {
                // Candidates are re-resolved against the live folder list, so folders removed in
                // the meantime drop out and the order follows _folders. Matching uses FolderEntry
                // equality.
                if (candidates is not null)
                {
                    candidates = _folders
                        .Where(folder => candidates.Contains(folder))
                        .ToArray();
                }
                // Generation, lifecycle token, device id and owner id are captured before any
                // await. The later checks compare against these values.
                long generation = _accountGeneration.Capture();
                CancellationToken lifecycle = CaptureFolderE2eLifecycleToken();
                IReadOnlyList<FolderEntry> seedScope = candidates ?? _folders.ToArray();
                var launchDeviceId = ResolveAgentLaunchDeviceId();
                var launchOwnerUserId = GetConfiguredUserId();
                // Fixed copies taken here are all the background work reads of folder lists and id
                // sets. The paused-or-blocked set compares folder ids case-insensitively.
                var seedScopeSnapshot = seedScope.ToArray();
                var liveServerIdsSnapshot = new HashSet<string>(_knownLiveServerFolderIds, StringComparer.Ordinal);
                var seedRefusedSnapshot = CaptureSessionSeedRefusedFolderIds();
                var pausedOrBlockedSnapshot = _folders
                    .Where(folder => folder.Paused || IsCloudFilesPhysicalDehydrationPaused(folder)
                                     || SyncFolderStartBarrier.IsBlockingStatus(folder.Status))
                    .Select(folder => folder.FolderId)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Keep the synchronous session reads off the Avalonia sync context.
                var (intendedSession, seedResult, readyToStart, admittedSessions, tccBlockedFolders) =
                    await Task.Factory.StartNew(() =>
                {
                    // The seed session is chosen first from the preferred session, the account
                    // session or a folder session that fits this relay, device and owner.
                    var intendedSession = ResolveSeedSessionForAgentStartFromSnapshot(
                        preferredSession,
                        serverUrl,
                        seedScopeSnapshot,
                        launchDeviceId,
                        launchOwnerUserId);
                    // The seeder splits the scope into folders ready to start and folders without
                    // a usable current session. Its callback cancels a folder's pending start in
                    // the runner.
                    var seedResult = AgentSessionSeeder.PrepareStartSetOrBlockMissing(
                        _auth,
                        intendedSession,
                        serverUrl,
                        launchDeviceId,
                        seedScopeSnapshot,
                        liveServerIdsSnapshot,
                        f => _folderRunner.CancelPendingStart(f.FolderId),
                        allowAccountLinkRehome,
                        accountLinkRehomeFolderIds,
                        seedRefusedSnapshot,
                        pausedOrBlockedSnapshot);

                    // Read once for the whole loop, so every folder in this pass is judged against
                    // the same live retry session, user id and rehome metadata state.
                    var liveRetrySession = _auth.ReadAgentAuthSession();
                    var currentUserId = _auth.GetConfiguredUserId();
                    var linkRehomeSourcesAuthoritative = _auth.HasCurrentFolderWrapRepairAccountMetadata();
                    var readyToStart = new List<FolderEntry>();
                    var admittedSessions = new Dictionary<(string FolderId, string Path), AgentAuthSessionFile>();
                    var desktopReadyFolders = new List<FolderEntry>();
                    var tccBlockedFolders = new List<FolderEntry>();

                    foreach (var folder in seedResult.Ready)
                    {
                        // Folders whose claimed transferring state forbids an agent are skipped
                        // silently and are not counted as unseeded.
                        if (!ProtectedTransferringState.CanStartAgentForClaimedState(folder.ClaimedTransferringState))
                            continue;
                        AgentAuthSessionFile? folderSession;
                        try
                        {
                            // Reading a folder's own session can be denied or stall, for example
                            // under macOS privacy controls. Such folders are collected and marked
                            // as permission-blocked after the background work returns.
                            folderSession = _auth.ReadAgentAuthSession(folder.LocalPath);
                        }
                        catch (Exception ex) when (FolderHealthProbe.IsDenialOrStall(ex))
                        {
                            tccBlockedFolders.Add(folder);
                            continue;
                        }
                        AgentAuthSessionFile? admitted;
                        // Repair-only is allowed when the admission gate admits the folder or a
                        // live retry grant matches. The compound assignment evaluates its right
                        // side every time, so a matching grant is consumed whenever a live retry
                        // session exists, even if the gate already admitted the folder.
                        var canRepairOnly = FolderRelaunchAdmissionGate.IsAdmittable(
                            folder,
                            _knownLiveServerFolderIds);
                        canRepairOnly |= liveRetrySession is not null
                            && _folderRelaunchGate.ConsumeLiveRetryGrantIfCurrent(
                                folder.FolderId,
                                liveRetrySession.ServerFolderId,
                                liveRetrySession.DeviceId,
                                currentUserId,
                                serverUrl,
                                liveRetrySession.AccessToken);
                        // A desktop-ready folder needs no agent start in this pass. It is reported
                        // as repaired and handed to the poller instead.
                        if (AgentSessionSeeder.IsDesktopReady(
                                _auth,
                                folder,
                                folderSession,
                                liveRetrySession,
                                serverUrl,
                                canRepairOnly))
                        {
                            desktopReadyFolders.Add(folder);
                            continue;
                        }

                        // The repair flag is true only when the live retry session resolves to
                        // exactly this folder's id and path. The folder must also not be an
                        // explicit or hydratable admission, and its last relaunch outcome must
                        // have required session repair.
                        admitted = AgentSessionCurrentness.SelectForStart(
                            _auth,
                            folder,
                            folderSession,
                            serverUrl,
                            liveRetrySession,
                            liveRetrySession is not null
                                && EqualityComparer<(string, string)>.Default.Equals(
                                    (folder.FolderId, folder.LocalPath),
                                    liveRetrySession.ResolvesFolder(folder))
                                && !FolderRelaunchAdmissionGate.IsExplicitOrHydratableAdmission(folder, _knownLiveServerFolderIds)
                                && _folderRelaunchGate.LastKnownOutcome(folder.FolderId)?.RequiresSessionRepair == true,
                            allowAccountLinkRehome,
                            accountLinkRehomeFolderIds,
                            seedRefusedSnapshot,
                            linkRehomeSourcesAuthoritative,
                            canRepairOnly);

                        // No admissible session means the folder is left out of this pass without
                        // being reported as unseeded.
                        if (admitted is null)
                            continue;

                        // The admitted session is keyed by (FolderId, LocalPath) so the final
                        // filter can confirm the server folder id still matches.
                        admittedSessions[(folder.FolderId, folder.LocalPath)] = admitted;
                        readyToStart.Add(folder);
                    }

                    // Repair reports and poller recording happen here on the pool thread, before
                    // any of the later staleness checks.
                    if (desktopReadyFolders.Count > 0)
                    {
                        foreach (var folder in desktopReadyFolders)
                            _folderWatcherRecovery.ReportRepairSucceeded(folder);
                        RecordPollerReadyFolders(desktopReadyFolders);
                    }
                    return (intendedSession, seedResult, (IReadOnlyList<FolderEntry>)readyToStart,
                        admittedSessions, tccBlockedFolders.ToArray());
                }, CancellationToken.None, TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach,
                    TaskScheduler.Default);
                // Everything can change while the background work runs, so all stop conditions are
                // checked again before the results are applied.
                if (!IsAgentStartRequestCurrent(request) || lifecycle.IsCancellationRequested
                    || _isClosing || _signOutInProgress || _syncStoppedByUser)
                {
                    return default;
                }
                // Permission blocks are applied even when no session is found below, so the UI
                // shows them either way.
                foreach (var folder in tccBlockedFolders)
                    ApplyTccFolderPermissionBlocked(folder);
                // Without a verified session for this relay nothing starts. Desktop-ready folders
                // were already handled above.
                if (intendedSession is null)
                {
                    DiagLog.Warn("AUTH", $"{phase}: no session is verified for the requested relay");
                    return default;
                }

                FolderProcessStartOutcome compatibilityStartOutcome = default;
                // Handoffs are always prepared from the captured values, but initialized below
                // only when folders are ready and no prepared state says it was already done.
                var prepareHandoffs = PrepareStartupFolderKeyHandoffs(
                    generation,
                    launchOwnerUserId,
                    launchDeviceId,
                    serverUrl,
                    requestEpoch);
                // The key binding is captured now so a change in the saved settings during the
                // next await can be detected.
                var launchBinding = MacOwnKeyBinding.FromSettings(
                    _settingsService.Raw,
                    launchOwnerUserId,
                    launchDeviceId);
                if (readyToStart.Count > 0)
                {
                    if (prepared?.KeyHandoffsPrepared != true)
                    {
                        // Initialization does blocking work, so it runs as a long-running task on
                        // the default scheduler rather than on the UI context.
                        await Task.Factory.StartNew(() => InitializeStartupFolderKeyHandoffs(prepareHandoffs),
                            CancellationToken.None, TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach, TaskScheduler.Default);
                    }
                    // Last gate before any process launches. A change of account generation,
                    // owner, device id, key binding, configured relay text or device identity
                    // block during the handoff await abandons the start.
                    if (!IsAgentStartRequestCurrent(request) || lifecycle.IsCancellationRequested
                        || _isClosing || _signOutInProgress || _syncStoppedByUser
                        || _deviceIdentityBlocked
                        || !_accountGeneration.IsCurrent(generation)
                        || GetConfiguredUserId() != launchOwnerUserId
                        || ResolveAgentLaunchDeviceId() != launchDeviceId
                        || MacOwnKeyBinding.FromSettings(
                            _settingsService.Raw, launchOwnerUserId, launchDeviceId)
                            != launchBinding
                        || !SameConfiguredRelay(ServerUrlTextBox.Text, serverUrl))
                    {
                        return default;
                    }
                    // Final set in _folders order: ready, admitted, and still carrying the server
                    // folder id of its admitted session (case-insensitive). A folder rebound to
                    // another server folder meanwhile is left out.
                    var folderStartCandidates = _folders
                        .Where(folder => readyToStart.Contains(folder)
                                         && admittedSessions.TryGetValue((folder.FolderId, folder.LocalPath), out var admitted)
                                         && string.Equals(folder.ServerFolderId, admitted.ServerFolderId, StringComparison.OrdinalIgnoreCase))
                        .ToArray();
                    // Processes run with the intended session's access token and the captured
                    // generation. The runner's outcome supplies the started, deferred and
                    // externally owned counts.
                    compatibilityStartOutcome = _folderRunner.StartProcessesWithOutcome(
                        folderStartCandidates,
                        serverUrl,
                        intendedSession.AccessToken,
                        pollSeconds,
                        excludes,
                        launchDeviceId,
                        _deviceName,
                        launchOwnerUserId,
                        string.Empty,
                        AppendUserLog,
                        generation);
                }

                // Each folder without a current session has its pending start cancelled, then is
                // logged and reported. It is counted in the outcome so the caller can retry it.
                foreach (var missing in seedResult.Unseeded)
                {
                    _folderRunner.CancelPendingStart(missing.FolderId);
                    DiagLog.Warn("AUTH", $"{phase}: not starting agent for {missing.LocalPath}; current folder session is unavailable (folder={missing.FolderId}); will retry");
                    Telemetry.CaptureNotice(
                        "Agent was not started because its current folder session was unavailable (" + phase + "); the launcher will retry.",
                        tag: "launcher-auth",
                        extraKeys: new[] { "agent-start-blocked-missing-current-session-" + phase });
                }

                // The unseeded ids are returned alongside the counts so the caller knows exactly
                // which folders to retry.
                return new AgentStartDispatchOutcome(
                    compatibilityStartOutcome.Started,
                    compatibilityStartOutcome.Deferred,
                    compatibilityStartOutcome.ExternallyOwned,
                    seedResult.Unseeded.Count,
                    seedResult.Unseeded.Select(missing => missing.FolderId).ToArray());
            }
            catch (Exception ex)
            {
                // A revocation landing while this preparation is mid-await
                // makes a callee throw, for example a disposed
                // cancellation source. The preparation is abandoned and
                // the sign-out teardown owns the outcome.
                DiagLog.Warn("AGENT", "start preparation deferred: " + ex.GetType().Name);
                // Returning default here leaves the outcome to the sign-out teardown, as the
                // comment above describes.
                return default;
            }
        }

        /// <summary>
        /// Same resolution as the snapshot form, but reads the live folder list, device id and user
        /// id at call time.
        /// </summary>
        private AgentAuthSessionFile? ResolveSeedSessionForAgentStart(
            AgentAuthSessionFile? preferred,
            string serverUrl)
            => ResolveSeedSessionForAgentStartFromSnapshot(
                preferred,
                serverUrl,
                _folders.ToArray(),
                ResolveAgentLaunchDeviceId(),
                GetConfiguredUserId());

        /// <summary>
        /// Tries candidates in a fixed order and returns the first that fits this device, owner and
        /// relay: the preferred session, then the account session, then folder sessions in folder
        /// order. Returns null when none fits.
        /// </summary>
        private AgentAuthSessionFile? ResolveSeedSessionForAgentStartFromSnapshot(
            AgentAuthSessionFile? preferred,
            string serverUrl,
            IReadOnlyList<FolderEntry> folderSnapshot,
            string deviceId,
            string ownerUserId)
        {
            // One timestamp is used for every candidate so they are all judged against the same
            // instant.
            var now = DateTimeOffset.UtcNow;
            if (AgentSessionStartReadiness.IsIntendedCandidate(
                    preferred, deviceId, ownerUserId, now)
                && _auth.SessionAllowsRelay(preferred, serverUrl))
            {
                return preferred;
            }

            var @default = _auth.ReadAccountSession();
            if (AgentSessionStartReadiness.IsIntendedCandidate(@default, deviceId, ownerUserId, now)
                && _auth.SessionAllowsRelay(@default, serverUrl))
            {
                return @default;
            }

            foreach (var entry in folderSnapshot)
            {
                // Entries without a path, or with an internal path, have no readable folder
                // session and are skipped.
                if (string.IsNullOrWhiteSpace(entry.LocalPath))
                    continue;
                if (IsInternalVellatorPath(entry.LocalPath))
                    continue;
                var fp = entry.LocalPath!;
                // Each folder read is bounded to 1.5 seconds. Four stalled folders can therefore
                // add about six seconds, which is why the dispatch calls this on a pool thread.
                var folderSessionOutcome = FolderPathAccessProbe.Shared.RunBounded(
                    fp,
                    p => _auth.ReadAgentAuthSession(p),
                    TimeSpan.FromSeconds(1.5));
                // A stalled, denied or otherwise incomplete probe is treated as having no session
                // for that folder.
                if (folderSessionOutcome.IsStalledOrDenied
                    || folderSessionOutcome.State != BoundedProbeState.Completed)
                {
                    continue;
                }
                var folderSession = folderSessionOutcome.Value;
                // A folder session must also be usable for the current account, a check the
                // preferred and account sessions do not go through.
                if (AgentSessionStartReadiness.IsIntendedCandidate(folderSession, deviceId, ownerUserId, now)
                    && _auth.SessionAllowsRelay(folderSession, serverUrl)
                    && _auth.IsFolderSessionUsableForAccount(folderSession))
                {
                    return folderSession;
                }
            }
            return null;
        }

        protected override void OnOpened(EventArgs e)
        {
            // The base call comes first so the window is open before logging, onboarding and
            // folder rows run.
            base.OnOpened(e);
            var appVersion = AppShell.GetDisplayVersion();
            DiagLog.Ok("STARTUP", $"launcher app version={appVersion}");
            AppendLog($"Pelverel launcher v{appVersion} started.");
            EnsureManagedRemoteDesktopServices();
            ShowOnboardingIfFirstRun();
            // A saved profile's folders are listed at once (Folders page rows), before any agent reports.
            RefreshFolderViewModels();
            // The start's ledger check held uploads: the banner says why and the retry timer checks again.
            if (!AgentProcessFactory.UploadBudgetReady) { RefreshUploadsHeldBanner(); _uploadBudgetRetryTimer.Start(); }
            // A saved signed-in profile resumes its folders' agents now; the upload-budget retry
            // timer keeps trying until they are adopted.
            if (IsSignedIn && !_signedOutDeliberately)
            {
                // The timer starts first, and the handler is then invoked directly so the first
                // resume attempt does not wait a full tick.
                _uploadBudgetRetryTimer.Start();
                OnUploadBudgetRetryTimerElapsed(this, EventArgs.Empty);
                StartDeviceListAutoRefresh();
                // The name, plan card and usage come from the relay, as after a sign-in.
                RefreshSettingsIdentityForNewAccount();
                // The saved session's account participant is resolved and bound, as a sign-in's
                // key pass binds it, so transfers and contact sends find it.
                _ = ResolveOwnDeviceKeyContextAsync();
            }
            // Minimizing pauses the UI-only timers; restoring the window resumes them.
            PropertyChanged += (_, args) =>
            {
                if (args.Property == WindowStateProperty)
                    SetUiTimersActive(WindowState != WindowState.Minimized);
            };
            // Links a second start forwards reach this window from now on (the close unhooks it).
            _inviteUrlHandler ??= OnDeepLinkReceived;
            // Removing before adding keeps a repeat open from subscribing twice. The ??= keeps one
            // delegate instance so the removal matches it.
            App.InviteUrlReceived -= _inviteUrlHandler;
            App.InviteUrlReceived += _inviteUrlHandler;
            // A link that arrived before the window opened is cleared before handling, so it is
            // processed only once.
            if (!string.IsNullOrWhiteSpace(App.PendingInviteUrl))
            {
                var url = App.PendingInviteUrl;
                App.PendingInviteUrl = null;
                HandleDeepLinkUrl(url!);
            }
        }

        /// <summary>
        /// An auth link starts sign-in without waiting; any other link is treated as a possible
        /// invite.
        /// </summary>
        internal void HandleDeepLinkUrl(string url)
        {
            if (AuthLinkParser.TryParse(url, out var authId, out var secret, out var intent))
            {
                _ = CompleteAuthLinkSignInAsync(authId, secret, intent, url);
                return;
            }

            // The returned task is not awaited; the invite opens whenever a pending sign-out
            // settles.
            ShowInviteFromUrlAsync(url);
        }

        /// <summary>
        /// An invite waits for an in-flight sign-out to settle and is dropped if the window began
        /// closing meanwhile.
        /// </summary>
        private async Task ShowInviteFromUrlAsync(string url)
        {
            if (!_signOutCompletion.IsCompleted)
            {
                await AwaitSignOutSettledAsync("invite-link");
                if (_isClosing)
                    return;
            }
            ShowInviteFromUrl(url);
        }

        /// <summary>
        /// Convenience form that discards the link's intent.
        /// </summary>
        internal static bool TryParseAuthLink(string? raw, out string authId, out string secret)
            => AuthLinkParser.TryParse(raw, out authId, out secret);

        /// <summary>
        /// A second paste while a join is in flight is ignored so two joins never run at once.
        /// </summary>
        private void HandleInviteLinkPastedFromSignIn(string rawLink)
        {
            if (_joinInFlight)
            {
                DiagLog.Step("JOIN", "ignored an invite pasted into the sign-in box while a join was still in flight");
                return;
            }
            DiagLog.Step("JOIN", "account-link invite pasted into sign-in box — routing to consume+approval");
            SignInDialogOverlay.IsVisible = false;
            OnboardingOverlay.IsVisible = false;
            // Reset so the new account-link join may try rehoming once again.
            _joinRehomeAttempted = false;
            OpenJoinFolderOverlay(rawLink, isAccountLinkAttempt: true);
            StartGuardedJoinConfirmRun();
        }

        private async Task CompleteAuthLinkSignInAsync(
            string authId,
            string? secret,
            string clientIntent,
            string? rawUrl)
        {
            // A link may arrive while the previous account's sign-out
            // cleanup is still in flight; wait for it to settle first.
            if (!_signOutCompletion.IsCompleted)
            {
                await AwaitSignOutSettledAsync("auth-link");
                if (_isClosing)
                    return;
            }
            // Only links this device asked for, with a matching intent, may sign it in. The notice
            // tag records the refusal.
            if (!VellaTor.Core.Auth.SolicitedAuthLinkTracker.Default.IsSolicited(authId, clientIntent))
            {
                DiagLog.Fail("AUTH", "auth-link", "ignored unsolicited authId=" + authId);
                Telemetry.CaptureNotice(
                    "Auth link ignored: not solicited on this device (possible session-fixation via deep link or single-instance pipe).",
                    tag: "auth-link-unsolicited",
                    extraKeys: new[] { "auth-link-unsolicited" });
                // A link nobody asked for is not taken. While signed out,
                // offer it once as a device link in Join, without signing
                // in on its own.
                if (OnboardingOverlay.IsVisible && !IsSignedIn)
                {
                    // If an invite is already waiting, the sign-in form is left as is and a toast
                    // warns instead. Otherwise the form is offered the link as a device link.
                    bool inviteQueued = !string.IsNullOrWhiteSpace(_pendingInviteUrl);
                    bool prefilled = false;
                    if (!inviteQueued)
                    {
                        SyncSignInViewProps(OnboardingSignInView);
                        prefilled = OnboardingSignInView.ShowUnsolicitedLink(rawUrl);
                    }
                    if (prefilled)
                    {
                        OnboardingSignInTitleText.Text = Loc.T("Main_JoinThisDevice");
                        OnboardingSignInHintText.Text = Loc.T("SignIn_LinkFirstHint");
                    }
                    if (inviteQueued)
                    {
                        ShowToast(Loc.T("Main_ToastTitle_SignIn"), Loc.T("SignIn_Status_LinkFromOutside"));
                    }
                    AppendUserLog(Loc.T("SignIn_Status_LinkFromOutside"));
                    DiagLog.Step("AUTH", prefilled
                        ? "unsolicited auth link while signed out: prefilled Join with a device link, not signed in"
                        : "unsolicited auth link while signed out: warning shown, form left as is");
                    return;
                }
                // Signed in, or outside onboarding: the link is refused with an error in the
                // sign-in dialog, which is opened if hidden.
                const string key = "SignIn_Status_LinkNotRequestedHere";
                string message = Loc.T(key);
                AppendUserLog(message);
                if (!SignInDialogOverlay.IsVisible)
                    OpenSignInDialog();
                SignInDialogView.SetStatus(message, isError: true);
                ShowToast(Loc.T("Main_ToastTitle_SignIn"), message);
                return;
            }
            AppendUserLog("Auth link received — signing this device in…");
            DiagLog.Step("AUTH", $"auth-link deep link authId={authId}");
            // During onboarding the link completes in the onboarding view and the dialog path
            // below is skipped.
            if (OnboardingOverlay.IsVisible)
            {
                SyncSignInViewProps(OnboardingSignInView);
                await OnboardingSignInView.CompleteWithLinkAsync(authId, secret, method: "link");
                return;
            }
            SyncSignInViewProps(SignInDialogView);
            SignInDialogView.Reset();
            // The dialog adds the email to the existing account only when the title key chosen for
            // this state is the add-email one.
            SignInDialogView.AddsEmailToSignedInAccount = EmailAuthDialogTitleKey(HasRecoverableAccountSession(), IsEmailBound)
                == "Main_AddEmail";
            var ok = await SignInDialogView.CompleteWithLinkAsync(authId, secret, method: "link");
            // The result is a nullable bool. True shows a success toast, false reopens the dialog
            // with the skip option where allowed, and null changes nothing.
            if (ok == true)
            {
                ShowToast(Loc.T("Main_ToastTitle_SignIn"), Loc.T("Main_DeviceConnected"));
            }
            else if (ok == false)
            {
                ShowSignInDialogSkip(ShouldOfferContinueWithoutEmail(HasRecoverableAccountSession(), IsEmailBound));
                SignInDialogOverlay.IsVisible = true;
            }
        }

        private void ShowInviteFromUrl(string url)
        {
            // Links that do not parse as invites are dropped without a message.
            if (!InviteService.TryParseInviteLink(url, out var parsed) || parsed is null)
                return;
            // During onboarding with no token the invite is stashed to open after sign-in. It is
            // stored without auto-submit and without an owner id.
            if (OnboardingOverlay.IsVisible && string.IsNullOrWhiteSpace(_settingsView.CurrentToken))
            {
                _pendingInviteUrl = url;
                _pendingInviteAutoSubmit = false;
                _pendingInviteOwnerUserId = null;
                AppendUserLog("Invite link received — will open after you sign in.");
                DiagLog.Step("INVITE", "stashed pending invite (onboarding in progress)");
                return;
            }
            OnboardingOverlay.IsVisible = false;
            AppendUserLog("Opened invite link from deep link.");
            OpenJoinFolderOverlay(url);
        }

        // Pause UI-only polling timers while the window is minimized; the
        // sync agent and folder watchers keep running in the background.
        private void SetUiTimersActive(bool active)
        {
            // Gates resume before the timers start, and a flush runs at once so logs queued while
            // minimized appear without waiting a tick.
            if (active)
            {
                _logFlushGate.Resume();
                _transferUiGate.Resume();
                if (!_logFlushTimer.IsEnabled)
                    _logFlushTimer.Start();
                if (!_transferUiTimer.IsEnabled)
                    _transferUiTimer.Start();
                FlushPendingLogs();
            }
            else
            {
                // Gates are suspended alongside stopping the timers, so requests made while
                // minimized do not restart them.
                _logFlushGate.Suspend();
                _transferUiGate.Suspend();
                _logFlushTimer.Stop();
                _transferUiTimer.Stop();
            }
        }

        /// <summary>
        /// True when user logs, diagnostic logs or buffered agent lines are waiting to be shown.
        /// </summary>
        private bool HasPendingLogWork()
            => !_pendingLogEntries.IsEmpty
               || !_pendingDiagnosticLogEntries.IsEmpty
               || _agentUiBoundaryProbe.Snapshot.BufferedLineCount > 0;

        /// <summary>
        /// True when telemetry needs a transfer tick or a manual upload is being tracked.
        /// </summary>
        private bool HasPendingTransferUiWork()
            => _telemetry.NeedsTransferUiTick || _manualUploads.Count > 0;

        private void RequestLogFlush()
        {
            // The timer starts only when the gate accepts the request, so repeated requests start
            // it at most once until it is idle again.
            if (_logFlushGate.Request())
                StartTimerOnUiThread(_logFlushTimer);
        }

        internal void RequestTransferUiTick()
        {
            if (_transferUiGate.Request())
                StartTimerOnUiThread(_transferUiTimer);
        }

        /// <summary>
        /// Starts a timer from any thread. Off the UI thread the start is posted, and closing is
        /// rechecked inside the post because the window may close before it runs.
        /// </summary>
        private void StartTimerOnUiThread(DispatcherTimer timer)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                if (!_isClosing && !timer.IsEnabled)
                    timer.Start();
                return;
            }
            Dispatcher.UIThread.Post(() =>
            {
                if (!_isClosing && !timer.IsEnabled)
                    timer.Start();
            });
        }

        /// <summary>
        /// Read volatilely because AdvanceFolderE2eLifecycle swaps the source from other code
        /// paths.
        /// </summary>
        private CancellationToken CaptureFolderE2eLifecycleToken()
            => Volatile.Read(ref _folderE2eLifecycleCts).Token;

        /// <summary>
        /// Moves to a new lifecycle. The batch send is fenced and the foreground operation id
        /// cleared, then a new source is swapped in and the old one cancelled. Tokens captured
        /// earlier end; later captures get the fresh token.
        /// </summary>
        private void AdvanceFolderE2eLifecycle()
        {
            // Poison every detached send or receive that is mid-envelope.
            _desktopBatchSend?.Fence();
            _foregroundBatchOperationId = null;
            var replacement = new CancellationTokenSource();
            Interlocked.Exchange(ref _folderE2eLifecycleCts, replacement).Cancel();
        }

        /// <summary>
        /// Cancels the current source without replacing it, so any later capture also sees a
        /// cancelled token.
        /// </summary>
        private void CancelFolderE2eLifecycle()
            => Volatile.Read(ref _folderE2eLifecycleCts).Cancel();

        // ── Window lifecycle ──────────────────────────────────────────────────
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            // A close arriving while clipboard persistence for an earlier close is still running
            // is refused outright.
            if (_clipboardClosePersistence.InProgress)
            {
                e.Cancel = true;
                return;
            }
            // A pending, in-flight or unresolved custody restart blocks closing unless the exit
            // was approved.
            if (_macCustodyPendingGeneration is not null
                || _macCustodyPendingRestart is not null
                || _macCustodyRestartInFlight
                || _macCustodyRestartUnresolved)
            {
                if (!_macCustodyExitApproved)
                {
                    e.Cancel = true;
                    // Cancel is set again after the base call raises the closing handlers, so no
                    // handler can let this close through.
                    base.OnClosing(e);
                    e.Cancel = true;
                    return;
                }
            }
            // On the pass after teardown only join polling is cancelled before the base close; the
            // services were already stopped.
            if (_isClosing)   // second call from Close() programmatically — allow through
            {
                _pendingJoinPollingOwner.Cancel();
                base.OnClosing(e);
                return;
            }
            // Keep the settings surface interactive while an immediate setting
            // is already in flight. Never guess with a sleep or busy-loop on
            // the Avalonia thread; retry only after the task observes success
            // or failure.
            var pendingImmediateSettingChange = _settingsView.PendingImmediateSettingChange;
            // An immediate setting still saving defers the close. The flag ensures only one
            // deferred close is scheduled however many closes arrive.
            if (!pendingImmediateSettingChange.IsCompleted)
            {
                e.Cancel = true;
                base.OnClosing(e);
                e.Cancel = true;
                if (!_closeDeferredForImmediateSettings)
                {
                    _closeDeferredForImmediateSettings = true;
                    _ = CloseAfterImmediateSettingsSettleAsync(pendingImmediateSettingChange);
                }
                return;
            }
            // Admission runs the clipboard persistence. If it cannot be admitted, the close is
            // refused and the user is asked to retry.
            if (!_clipboardClosePersistence.TryAdmitClose(() => _persistClipboardForClose(this)))
            {
                e.Cancel = true;
                ShowToast(Loc.T("Settings_Quit"), Loc.T("Main_ClipboardQuitRetry"));
                return;
            }
            // Set before teardown so currency checks, timer starts and deferred closes see the
            // window as closing from here on.
            _isClosing = true;
            FolderKeyStore.UiDeferredClearCompleted -= OnUiDeferredKeyClearCompleted;
            CancelFirstRunMintRetry("window closing");
            // A quit during the first-run mint must not drop a confirmed
            // verification. Persist it so a relaunch can pick it up.
            if (_heldFirstRunMint is { } heldFirstRunMint && !IsSignedIn && !VerifyInFlight())
            {
                PersistVerifiedProfileSession(
                    _auth,
                    heldFirstRunMint.Outcome,
                    heldFirstRunMint.OwnerUserId);
            }
            _accountSessionUiProbe.Close();
            CloseAgentUiAdmission();
            CancelContactOfferActionsForContextChange();
            _contactOfferActionGate.Dispose();
            _backupNudgeDataProbe.Close();
            _auth.SessionFanOutPending -= SchedulePendingFolderSessions;
            DisposeBatchSend();
            DisposeContactBatchReceive();
            _pendingFolderSessionRecovery?.Dispose();
            _batchTransferPolling.Dispose();
            _folderKeyMaintenanceCts.Cancel();
            CancelFolderE2eLifecycle();
            // Refuse a late registration response before its continuation may
            // touch folders or settings during the drain and disposal below.
            _deviceE2ePublication.Close();
            _pendingJoinPollingOwner.Cancel();
            // Bumping the generation makes received-folder work begun earlier treat itself as
            // stale.
            Interlocked.Increment(ref _receivedFolderLifecycleGeneration);
            _receivedFolderSaveCoordinator?.AdvanceLifecycle();
            // Queued settings writes finish before coordinators, agents and the runner are stopped
            // below.
            DrainSettingsWritesForLifecycle();
            CancelSendFanOut();
            _fileSendCoordinator.Close();
            ResetManualUploadProgress();
            ResetShareUploadUi();
            _shareLinkCoordinator.Close();
            CancelTargetedClipboardOperation();
            _targetedClipboardSendCts?.Dispose();
            _logFlushTimer.Stop();
            _transferUiTimer.Stop();
            _deviceRefreshTimer.Stop();
            _relayHealthTimer.Stop();
            CancelPendingCheckoutPoll(true);
            _uploadBudgetRetryTimer.Stop();
            NetworkChange.NetworkAddressChanged -= _networkAddressChangedHandler;
            _syncCheck?.StopParticipation();
            _syncCheck?.StopAutomaticRounds();
            App.InviteUrlReceived -= _inviteUrlHandler;
            _clipboardSync.Dispose();
            _contactClipboardLifecycleCts.Cancel();
            // Release the identity process slot held for this device.
            _deviceIdentityLease?.Dispose();
            _updateChecker?.Dispose();
            // Agents stop before the folder runner closes and before remote access and remote
            // desktop are torn down.
            StopAgent();
            _folderRunner.Close();
            _remoteAccess?.StopAllTunnels();
            _remoteAccess?.Stop();
            _sharedFolderBrowse.Stop();
            StopManagedRemoteDesktopTarget();
            _managedRemoteDesktopSession?.Disconnect();
            DisposeManagedRemoteDesktop();
            // The base close runs last, after every service has been stopped or disposed.
            base.OnClosing(e);
        }

        /// <summary>
        /// Waits for the deferred setting change and closes whether it succeeded or threw. The flag
        /// resets first so the new close is judged afresh by OnClosing.
        /// </summary>
        private async Task CloseAfterImmediateSettingsSettleAsync(Task pendingImmediateSettingChange)
        {
            try
            {
                await pendingImmediateSettingChange;
            }
            catch (Exception ex)
            {
                DiagLog.Fail("SETTINGS", "close-after-immediate-setting",
                    "setting change did not settle cleanly", ex);
            }
            finally
            {
                _closeDeferredForImmediateSettings = false;
                if (!_isClosing)
                    Close();
            }
        }

        /// <summary>
        /// Does nothing unless the settings service can drain writes. Otherwise it blocks the
        /// calling thread until queued writes complete, because OnClosing cannot await.
        /// </summary>
        private void DrainSettingsWritesForLifecycle()
        {
            if (_settingsService is not ISettingsWriteBarrier barrier)
                return;
            // OnClosing remains synchronous; wait here for queued writes.
            barrier.DrainWritesAsync().GetAwaiter().GetResult();
        }
    }
}
