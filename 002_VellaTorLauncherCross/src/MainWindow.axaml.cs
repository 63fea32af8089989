using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Threading;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Net.NetworkInformation;
using System.Text.Json;
using Avalonia.Markup.Xaml;
using Color = Avalonia.Media.Color;
using SkiaSharp;
using System.Net.Http;
using QRCoder;
using System.Net;
using System.Net.Http.Json;
using System.Xml.Linq;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
    {
        /// <summary>
        /// Relaunches folder agents that should be running but are not. A folder is skipped when
        /// the supervision policy declines it, when its path is in _tccBlockedFolderPaths, or when
        /// an agent already runs for it, so one pass launches at most one agent per folder.
        /// </summary>
        private void SuperviseMissingFolderAgentsOffline()
        {
            // While closing, signing out, stopped by the user or signed out, no agent may be
            // relaunched, so the pass does nothing.
            if (_isClosing || _signOutInProgress || _syncStoppedByUser || !IsSignedIn)
            {
                return;
            }

            // Exited processes are reaped before the per-folder checks below, which query the
            // runner's state.
            _folderRunner.ReapExitedProcesses();
            // This iterates over a snapshot, so changes to the row collection during the pass do
            // not break the loop.
            var rows = _folderViewModels.ToArray();
            foreach (var vm in rows)
            {
                // A row without a folder id has no agent to supervise.
                if (string.IsNullOrWhiteSpace(vm.FolderId))
                {
                    continue;
                }

                // Folder ids are matched case-insensitively. A row with no live folder still
                // reaches the policy, with "live folder exists" set to false.
                var liveFolder = _folders.FirstOrDefault(f =>
                    string.Equals(f.FolderId, vm.FolderId, StringComparison.OrdinalIgnoreCase));
                // A missing entry leaves restingToken null, which the policy receives as "no
                // cached resting state".
                _folderRestingStates.TryGetValue(vm.FolderId, out var restingToken);
                // The policy is consulted first. The path and running checks only run when it
                // approves.
                if (!ShouldLocallySuperviseAgent(
                    _isClosing,
                    _syncStoppedByUser,
                    liveFolder is not null,
                    liveFolder?.Paused ?? false,
                    _folderRunner.IsPaused(vm.FolderId),
                    _folderRunner.IsAccessParked(vm.FolderId),
                    _folderRunner.IsSubscriptionDisabled(vm.FolderId),
                    liveFolder?.RootMissingParked ?? false,
                    vm.IsRootOverlapBlocked,
                    restingToken)
                    || _tccBlockedFolderPaths.Contains(liveFolder!.LocalPath)
                    || _folderRunner.IsRunningFor(vm.FolderId))
                {
                    continue;
                }

                SuperviseFolderAgent(vm);
            }
        }

        /// <summary>
        /// A null park time means the folder is not parked. Otherwise polling resumes at the park
        /// instant itself. For example, parked until 10:00:00 polls at exactly 10:00:00.
        /// </summary>
        internal static bool ShouldPollFolderNow(DateTimeOffset? parkedUntilUtc, DateTimeOffset nowUtc) =>
            !parkedUntilUtc.HasValue || nowUtc >= parkedUntilUtc.Value;

        // Stable tokens for the persisted decisive resting states; null for states that
        // must never be cached (a live Subscribed/Queued/etc. readout is always live data).
        internal static string? RestingStateToken(FolderSyncState state) => state switch
        {
            FolderSyncState.NoDevices => "no-devices",
            FolderSyncState.NotSyncedHere => "not-synced-here",
            FolderSyncState.NoLongerShared => "no-longer-shared",
            _ => null
        };

        /// <summary>
        /// This is the inverse of RestingStateToken. A null or unrecognised token reads as "no
        /// cached state" rather than failing.
        /// </summary>
        internal static FolderSyncState? RestingStateFromToken(string? token) => token switch
        {
            "no-devices" => FolderSyncState.NoDevices,
            "not-synced-here" => FolderSyncState.NotSyncedHere,
            "no-longer-shared" => FolderSyncState.NoLongerShared,
            _ => null
        };

        /// <summary>
        /// The entries are copied into a new list, so the saved snapshot does not change when the
        /// dictionary is edited later.
        /// </summary>
        internal static List<FolderRestingStateCacheEntry> SnapshotFolderRestingStates(
            IReadOnlyDictionary<string, string> states) =>
            states.Select(kv => new FolderRestingStateCacheEntry(kv.Key, kv.Value)).ToList();

        // v1.9.893: a foreground scope readback (add / revoke / cancel) that sees an empty-subscribers
        // tombstone must not clobber a folder that has real paired peers, otherwise the folder lights
        // "No devices on this folder yet" for the peers' ~30s presence TTL even though they're actively
        // syncing a revive (the rideshare "folder dies on device A after an invite is cancelled" bug).
        // NoDevices is a staleness artifact, not a fact, when we know actual peers exist. If this
        // device's own agent isn't Running, that's NOT evidence about the folder (an idle agent's
        // heartbeat reset, or a recovery that set a token but the agent failed to launch, can both
        // lag the server's 3-hour staleness window on a peer-less folder), so be honest: show
        // AgentNotRunning and let the watchdog recover. When we DO have peers, the synthetic
        // scope-intent report already advertised this expected device set, so two runners are local
        // evidence of a real peer relationship. We deliberately do NOT call GetSelfPresenceAge here:
        // it maxes both subdirs with folder.txt and can read fresh even for a zombie folder.
        internal static FolderSyncState ResolveScopeReadbackState(
            FolderSyncState currentState,
            bool hasSyncPeer,
            bool agentRunning)
        {
            // Only a NoDevices readback on a folder with a known peer is overridden. Every other
            // state passes through unchanged.
            if (currentState != FolderSyncState.NoDevices || !hasSyncPeer)
            {
                return currentState;
            }

            if (!agentRunning)
            {
                return FolderSyncState.AgentNotRunning;
            }

            return FolderSyncState.Connected;
        }

        /// <summary>
        /// Settings are written only when the cached token for the folder actually changes, so
        /// repeated identical states cost no save.
        /// </summary>
        private void PersistFolderRestingStateIfChanged(string? folderId, FolderSyncState state)
        {
            // A blank folder id has no cache slot.
            if (string.IsNullOrWhiteSpace(folderId))
            {
                return;
            }

            var token = RestingStateToken(state);
            var hadEntry = _folderRestingStates.TryGetValue(folderId, out var previous);
            // A non-resting state removes any cached token, so a live readout is never restored
            // from settings later.
            if (token is null)
            {
                // If nothing was cached and nothing is to be cached, there is nothing to save.
                if (!hadEntry)
                {
                    return;
                }

                _folderRestingStates.Remove(folderId);
            }
            else
            {
                // If the same token is already stored (ordinal compare), no save is needed.
                if (hadEntry && string.Equals(previous, token, StringComparison.Ordinal))
                {
                    return;
                }

                _folderRestingStates[folderId] = token;
            }

            SaveSettings();
        }

        /// <summary>
        /// Only Unauthorized counts as signed out. Other outcomes, including Forbidden, do not
        /// paint the signed-out state.
        /// </summary>
        internal static bool IsSignedOutPollOutcome(SubscriptionOutcome outcome)
            => outcome == SubscriptionOutcome.Unauthorized;

        private void ApplySignedOutFolderState(FolderViewModel vm)
        {
            // While the QA visual fixture is active, its painted rows are left untouched.
            if (_qaVisualFixtureActive)
            {
                return;
            }

            // Overlap-blocked and paused rows keep their own presentation instead of the
            // signed-out error.
            if (vm.IsRootOverlapBlocked || vm.IsPaused)
            {
                return;
            }

            ApplyFolderState(vm, FolderSyncState.Error);
            // The sticky flag is set after the Error state is applied and before the diagnosis is
            // painted.
            vm.AttentionIsSticky = true;
            ApplyCanonicalFolderDiagnosis(vm, FolderRowKind.SignedOut);
        }

        /// <summary>
        /// Precedence: a missing root is painted first. Next, a live account session downgrades the
        /// row to Offline. Only when no session is live does the row show signed out.
        /// </summary>
        private void ApplyMissingCredentialFolderState(FolderViewModel vm)
        {
            var liveFolder = _folders.FirstOrDefault(f =>
                string.Equals(f.FolderId, vm.FolderId, StringComparison.OrdinalIgnoreCase));
            if (liveFolder is not null
                && RootMaterializationPolicy.ShouldPaintRootMissingRow(liveFolder.RootMissingParked, vm.IsPaused))
            {
                PaintRootMissing(vm);
                return;
            }

            if (!ShouldShowSignedOutForMissingCredential(_auth.HasLiveAccountSession()))
            {
                ApplyFolderState(vm, FolderSyncState.Offline);
                return;
            }

            ApplySignedOutFolderState(vm);
        }

        // v1.9.470: folder credential absent is not proof the user is signed out. Folder agents use
        // folder.txt; the account client uses account.txt. A single folder's 401 path must not paint
        // Firebase signed-out while the account session is still live.
        internal static bool ShouldShowSignedOutForMissingCredential(bool hasLiveAccountSession)
            => !hasLiveAccountSession;

        /// <summary>
        /// v1.9.740: a healthy server subscription poll is admissible evidence that the sticky
        /// poll-owned latch (<see cref="FolderSyncState.Error"/> from the v1.9.469 cap/blocked-gate
        /// dishonest-negative fix) must release once the evidence flips. Only poll-owned states
        /// retract; propagation/auth/clock/delivery/in-sync states are never reverted here. At
        /// least one authoritative per-folder status report with <see cref="SyncStatusReport.StatusError"/>
        /// empty must have arrived for that folder (an error surfaced through real delivery evidence
        /// is not a stale poll signal), and any still-running agent instance claiming the folder
        /// (e.g. one parked on PollStatus="cap" by another account in this process) disproves the
        /// latch and keeps it painted.
        /// </summary>
        private bool TryRetractPollOwnedFolderLatch(FolderViewModel vm, bool hasSyncPeer)
        {
            // reportedStatus is non-null only when hasFreshReport is true. The null-forgiving use
            // below relies on the reducer never approving a retraction without a report.
            var hasFreshReport = _lastStatusByFolder.TryGetValue(vm.FolderId, out var reportedStatus);
            if (!FolderPresentationReducer.ShouldRetractPollOwnedLatch(
                    vm.SyncState,
                    hasFreshReport,
                    _folderRunner.IsRunningFor(vm.FolderId),
                    hasSyncPeer))
            {
                return false;
            }

            // The latched state is captured before it is overwritten, so the telemetry can name
            // it.
            var clearedState = vm.SyncState;
            // The row is reset to Checking first, so the stored report is applied from a neutral
            // state rather than on top of the latch.
            FolderPresentationReducer.SetState(vm, FolderSyncState.Checking);
            ApplyFolderStatusReport(reportedStatus!, isRelocalize: false, isFreshObservation: false);
            // HashSet.Add returns false for a folder already recorded, so the notice is captured
            // once per folder.
            if (_folderStatusLatchCleared.Add(vm.FolderId))
            {
                Telemetry.CaptureNotice(
                    $"Retracted a stale folder status latch ({clearedState}) after a healthy " +
                    "subscription poll — server reachable, folder shared, this device enabled.",
                    "launcher-sync",
                    "launcher-folder-status-latch-cleared");
            }

            return true;
        }

        // v1.9.886: scope-readback resting states (NoDevices / Connected / InSync) assert "healthy
        // positive evidence" and were the final revive-blackout leak after the v1.9.882-885 fixes —
        // they painted while the managed agent was plainly not Running. A readback resting state is
        // only honest while this device's agent is actually Running; the change-feed poll evidence,
        // watchdog, and run-exit handlers continue from the downgraded state once the agent reports
        // Running again. NotSyncedHere is deliberately left alone: it is a positively-diagnosed
        // server tombstone (revoked row), which is true regardless of the local agent.
        internal static FolderSyncState DowngradeRestingStateWhenNoAgentOwnsFolder(
            FolderSyncState resting,
            bool isPaused,
            bool agentRunning)
        {
            // Example: InSync with the folder not paused and no agent running becomes
            // AgentNotRunning. NotSyncedHere, or any state on a paused folder, is returned
            // unchanged.
            var positiveHealthy = resting is FolderSyncState.Connected
                or FolderSyncState.InSync
                or FolderSyncState.NoDevices;
            if (!positiveHealthy || isPaused || agentRunning)
            {
                return resting;
            }

            return FolderSyncState.AgentNotRunning;
        }

        // Step E (distribution spec §5.7): resolve the Waiting-to-Sync elapsed-time rule. An
        // externally-owned agent counts as engine-active confirmed local activity with zero
        // elapsed time (immediate active treatment — it never waits for any elapsed window);
        // the owned-child path keeps the waiting-first InitialSyncWatchdog rule unchanged.
        internal static InitialSyncOutlook ResolveInitialSyncOutlook(
            bool externallyOwned,
            bool hasProofOfExchange,
            bool anyOtherDeviceOnline,
            TimeSpan connectedFor)
        {
            // An externally owned agent never consults the watchdog, so its elapsed time and peer
            // evidence are ignored.
            return externallyOwned
                ? InitialSyncOutlook.ActivelySyncing
                : InitialSyncWatchdog.Evaluate(
                    hasProofOfExchange,
                    anyOtherDeviceOnline,
                    connectedFor);
        }

        private Task RefreshContactsAsync(string? folderId = null)
            => RefreshContactsAsync(folderId, null);

        private Task RefreshContactsForPendingJoinAsync(string folderId, PendingJoinPollingOwner.Lease pollingLease)
            => RefreshContactsAsync(folderId, pollingLease);

        /// <summary>
        /// The gate serialises contact refreshes. A polling lease ties the refresh to its
        /// pending-join owner and its cancellation.
        /// </summary>
        private async Task RefreshContactsAsync(string? folderId, PendingJoinPollingOwner.Lease? pollingLease)
        {
            if (!FeatureFlags.Contacts) return;
            // The generation is captured before waiting, so a refresh queued behind the gate
            // across an account switch is dropped.
            var generation = _accountGeneration.Capture();
            var ownerCancellation = pollingLease?.Token ?? CancellationToken.None;
            try
            {
                // Only the lease's token can end the wait. A call without a lease waits for the
                // gate unconditionally.
                await _contactsRefreshGate.WaitAsync(ownerCancellation);
            }
            catch (OperationCanceledException) when (ownerCancellation.IsCancellationRequested)
            {
                // Cancellation arrives before the gate is acquired, so this path must return
                // outside the finally that releases it.
                return;
            }
            try
            {
                // Account and lease currency are re-checked after the wait, because either may
                // have changed while queued.
                if (!_accountGeneration.IsCurrent(generation) ||
                    pollingLease is not null && !_pendingJoinPollingOwner.IsCurrent(pollingLease))
                {
                    return;
                }
                await RefreshContactsCoreAsync(folderId, clientOverride: null, pollingLease);
            }
            finally
            {
                _contactsRefreshGate.Release();
            }
        }

        private void PublishAuthoritativeFolderRole(string? folderId, IEnumerable<FolderMemberDto>? members)
        {
            if (string.IsNullOrWhiteSpace(folderId) || string.IsNullOrWhiteSpace(_verifiedUserId))
            {
                return;
            }

            FolderRunnerService.TryPublishAuthoritativeRoleSnapshot(
                FolderRunnerService.GetFolderRoleHandoffPath(folderId),
                folderId,
                _verifiedUserId,
                members);
        }

        private Task RefreshContactsCoreAsync(string? folderId)
            => RefreshContactsCoreAsync(folderId, clientOverride: null);

        /// <summary>
        /// Core of <see cref="RefreshContactsAsync"/>. The 401 branch already retries ONCE after
        /// a successful token refresh; <paramref name="clientOverride"/> exists so a regression
        /// test can pin that single-retry contract with a fake message handler without touching
        /// the real-client construction (per-folder keyring path fan-out included). Production
        /// call sites pass null and get the ordinary account-scoped client.
        /// </summary>
        internal Task RefreshContactsCoreAsync(string? folderId, HttpClient? clientOverride)
            => RefreshContactsCoreAsync(folderId, clientOverride, null);

        private async Task RefreshContactsCoreAsync(
            string? folderId,
            HttpClient? clientOverride,
            PendingJoinPollingOwner.Lease? pollingLease)
        {
            // Each await below is followed by IsCurrent(), so a pass from a previous account or a
            // replaced lease never writes the grids.
            var generation = _accountGeneration.Capture();
            var cancellationToken = pollingLease?.Token ?? CancellationToken.None;
            bool IsCurrent() => _accountGeneration.IsCurrent(generation) &&
                (pollingLease is null || _pendingJoinPollingOwner.IsCurrent(pollingLease));
            if (!IsCurrent()) return;
            // The trailing slash is trimmed so the API paths built below do not get a double
            // slash.
            var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
            var activeFolderId = ResolveContactsFolderContext(folderId, _contactsFolderId, GetActiveFolderId());
            // With no explicit folder, a parked pending folder wins over the active one unless the
            // active one is itself parked. The first parked entry is taken.
            if (string.IsNullOrWhiteSpace(folderId))
            {
                var parkedFolders = PendingFolderStagingStore.All();
                if (parkedFolders.Count > 0 &&
                    !parkedFolders.Any(parked =>
                        string.Equals(parked.FolderId, activeFolderId, StringComparison.OrdinalIgnoreCase)))
                {
                    activeFolderId = parkedFolders[0].FolderId;
                }
            }
            _contactsFolderId = activeFolderId;
            _contactsView.SetFolderContext(string.IsNullOrWhiteSpace(activeFolderId)
                ? null
                : ResolveFolderDisplayLabel(activeFolderId));
            // On a folder change, the grids are emptied so the old folder's rows never show under
            // the new label. The folder stays unmarked as loaded until a roster succeeds.
            if (!string.Equals(_contactsLoadedFolderId, activeFolderId, StringComparison.Ordinal))
            {
                _memberViewModels.Clear();
                _pendingMemberViewModels.Clear();
                _pendingInviteViewModels.Clear();
                _contactsLoadedFolderId = null;
            }
            // v1.9.829: a parked not-yet-admitted invitee has no FolderMembership row, so
            // the roster request reads 403. Park the callout BEFORE the 403 return paths
            // below so the empty grid shows a friendly message instead of a 403 reason.
            var parkedPending = !string.IsNullOrWhiteSpace(activeFolderId) &&
                PendingFolderStagingStore.Get(activeFolderId) is not null;

            // With no usable server URL or no folder, no request is made. The current, possibly
            // just-cleared, lists are re-rendered.
            if (string.IsNullOrWhiteSpace(serverUrl) ||
                !Uri.TryCreate(serverUrl, UriKind.Absolute, out var _) ||
                string.IsNullOrWhiteSpace(activeFolderId))
            {
                _contactsView.LoadMembers(_memberViewModels, _pendingMemberViewModels, _verifiedUserId);
                _contactsView.LoadPendingInvites(_pendingInviteViewModels);
                _contactsView.SetMembershipPending(parkedPending);
                UpdateContactsFolderActionControls(activeFolderId);
                return;
            }

            try
            {
                var apiServerUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
                var membersUrl = $"{apiServerUrl}/folders/{Uri.EscapeDataString(activeFolderId)}/members";
                // Only a client built here is disposed. An override belongs to the caller.
                using var ownedHttp = clientOverride is null
                    ? await _auth.BuildFolderScopedClientAsync(apiServerUrl, cancellationToken, ConfiguredFolderPaths())
                    : null;
                if (!IsCurrent()) return;
                var http = clientOverride ?? ownedHttp!;
                // Either header counts as an attached session.
                if (!http.DefaultRequestHeaders.Contains("X-Api-Token") &&
                    http.DefaultRequestHeaders.Authorization is null)
                {
                    // No session for this folder yet (sign-in still propagating). Server
                    // membership/pending tokens are authoritative when present, so do not
                    // clear a current roster just because this UI pass cannot attach an
                    // account session header.
                    LogContactsStatusOnce(
                        "no-token",
                        "Contacts will load once this device finishes signing in.");
                    _contactsView.LoadMembers(_memberViewModels, _pendingMemberViewModels, _verifiedUserId);
                    _contactsView.LoadPendingInvites(_pendingInviteViewModels);
                    _contactsView.SetMembershipPending(parkedPending);
                    UpdateContactsFolderActionControls(activeFolderId);
                    return;
                }
                var resp = await http.GetAsync(membersUrl, cancellationToken);
                if (!IsCurrent()) return;
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // v1.9.588: retry ONCE (via a rebuilt client that re-reads the freshly written
                    // session token) after a successful refresh. v1.9.841: a single 401 no longer
                    // concludes the session is dead — TryRefreshSessionAsync now reconciles against
                    // an estranged Firebase session instead of wiping it, and the 401's already
                    // invalid access token must not be checked as a positive liveness attempt.
                    var refreshed = await _auth.TryRefreshSessionAsync(apiServerUrl, _auth.ActiveFolderPath);
                    if (!IsCurrent()) return;
                    // The request is retried only when the refresh yields a token. Otherwise the
                    // original 401 falls through to the failure branch.
                    if (refreshed is not null && !string.IsNullOrWhiteSpace(refreshed.AccessToken))
                    {
                        // The first response is disposed before resp is replaced by the retry's.
                        resp.Dispose();
                        using var retryHttp = await _auth.BuildFolderScopedClientAsync(
                            apiServerUrl,
                            cancellationToken,
                            ConfiguredFolderPaths());
                        resp = await retryHttp.GetAsync(membersUrl, cancellationToken);
                        if (!IsCurrent()) return;
                    }
                }
                // On failure, the rows already loaded are kept and only re-rendered.
                if (!resp.IsSuccessStatusCode)
                {
                    if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        LogContactsStatusOnce(
                            "auth-rejected",
                            "Contacts will load once this device finishes signing in.");
                    }
                    else
                    {
                        // The status key includes the numeric code, so different HTTP failures are
                        // logged separately.
                        LogContactsStatusOnce(
                            $"http-{(int)resp.StatusCode}",
                            GetContactsFailureMessage(resp.StatusCode, activeFolderId));
                    }
                    _contactsView.LoadMembers(_memberViewModels, _pendingMemberViewModels, _verifiedUserId);
                    _contactsView.LoadPendingInvites(_pendingInviteViewModels);
                    _contactsView.SetMembershipPending(parkedPending);
                    UpdateContactsFolderActionControls(activeFolderId);
                    return;
                }
                // A success resets the contacts status log before the roster is applied.
                _contactsStatusLog.Reset();
                var payload = await resp.Content.ReadFromJsonAsync<FolderMembersResponse>(
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                    cancellationToken);
                if (!IsCurrent()) return;
                var now = DateTimeOffset.UtcNow;
                // A null payload or missing members list is treated as an empty roster, which
                // empties both grids.
                var rosterMembers = payload?.Members ?? [];
                // v1.9.843: the roster's ownerPending evidence (AccessGrant.Pending stamp or the
                // invitation-origin fallback) decides whether a device that never reached the folder
                // may see the whole roster; without it, keep the established self-visibility guard.
                var rosterPending = rosterMembers.Any(m => m.OwnerPending);
                var active = new List<MemberViewModel>();
                var pendingRows = new List<MemberViewModel>();
                foreach (var member in rosterMembers)
                {
                    var row = MemberViewModel.FromDto(member, now, collectionResetEvidence: rosterPending);
                    if (row.IsPending)
                    {
                        // Pending rows are shown only when the roster carries owner-pending
                        // evidence, or when the row is this user's own.
                        if (rosterPending ||
                            string.Equals(member.UserId, _verifiedUserId, StringComparison.OrdinalIgnoreCase))
                        {
                            pendingRows.Add(row);
                        }
                    }
                    else
                    {
                        active.Add(row);
                    }
                }

                ReplaceAll(_memberViewModels, active);
                ReplaceAll(_pendingMemberViewModels, pendingRows);
                // The folder is marked as loaded only after both grids hold its rows.
                _contactsLoadedFolderId = activeFolderId;

                if (rosterPending)
                {
                    var accountAccessToken = await _auth.ResolveFreshAccountAccessTokenAsync(
                        apiServerUrl,
                        BuildSessionCandidateFolders());
                    if (!IsCurrent()) return;
                    if (!string.IsNullOrWhiteSpace(accountAccessToken))
                    {
                        var invitesPipeline = new InviteService(
                            apiServerUrl,
                            string.Empty,
                            AppendLog);
                        // The ticket is taken before the request, so Complete can reject a listing
                        // that finishes after a newer one.
                        var listingTicket = _outgoingInvitations.Begin(activeFolderId);
                        // Staleness is read before the request, so the failure notice fires only
                        // when data goes from fresh to stale.
                        var listingWasStale = _outgoingInvitations.Read(activeFolderId).Stale;
                        var invitesResult = await invitesPipeline.ListPendingInvitesAsync(
                            activeFolderId,
                            accountAccessToken,
                            cancellationToken);
                        // An account invite (Connect a server's enroll) invites no one to the folder.
                        if (invitesResult.IsSuccess && invitesResult.Value is not null)
                            invitesResult = await FolderInvitationInventory.ResolveAsync(invitesResult.Value, invitesPipeline.GetInvitePreviewAsync, cancellationToken);
                        if (!IsCurrent()) return;
                        if (invitesResult.IsSuccess && invitesResult.Value is not null)
                        {
                            // Complete reports whether the stored invitations changed. The grid is
                            // filled from the store, not from the raw result.
                            var invitations = _outgoingInvitations.Complete(
                                activeFolderId,
                                listingTicket,
                                invitesResult.Value.Invites.Select(PendingInviteViewModel.FromDto).ToArray());
                            ReplaceAll(_pendingInviteViewModels, _outgoingInvitations.Read(activeFolderId).Items);
                            if (invitations)
                            {
                                RenderPendingInvitationSurfaces();
                            }
                        }
                        else if (_outgoingInvitations.Complete(activeFolderId, listingTicket, null))
                        {
                            if (!listingWasStale)
                            {
                                Telemetry.CaptureNotice(
                                    "Outstanding invitations could not be refreshed; last-known data retained",
                                    "folder-access",
                                    "folder-access-invites-list-failed");
                            }
                            RenderPendingInvitationSurfaces();
                        }
                    }
                }
                else
                {
                    // Without owner-pending evidence, no invitations are listed and the grid is
                    // emptied.
                    _pendingInviteViewModels.Clear();
                }

                Telemetry.RecordNetworkRecovery("contacts-refresh");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Stop/account-switch intentionally cancels workers. Their recovery
                // traces must not keep running after the operation is no longer current.
                return;
            }
            catch (Exception ex)
            {
                // A pass that is no longer current logs nothing.
                if (!IsCurrent()) return;
                // Transient network failures are logged under one "network" key and captured as
                // errors. Any other failure is appended to the user log each time.
                if (Telemetry.IsTransientNetworkFailure(ContactsLoadFailedTelemetryMessage, ex))
                {
                    LogContactsStatusOnce("network", ContactsLoadFailureLogLine(ex));
                    Telemetry.CaptureError(ContactsLoadFailedTelemetryMessage, ex);
                }
                else
                {
                    AppendUserLog(ContactsLoadFailureLogLine(ex));
                }
            }
            // Both the success path and a caught exception fall through to this final render.
            if (!IsCurrent()) return;
            _contactsView.LoadMembers(_memberViewModels, _pendingMemberViewModels, _verifiedUserId);
            _contactsView.LoadPendingInvites(_pendingInviteViewModels);
            var preserved = _verifiedUserId;
            UpdateContactsFolderActionControls(activeFolderId);
            // Membership shows as pending if the folder is parked, or if this user appears among
            // the pending rows.
            var membershipPending = parkedPending ||
                (!string.IsNullOrWhiteSpace(preserved) &&
                 _pendingMemberViewModels.Any(pending => string.Equals(pending.UserId, preserved, StringComparison.OrdinalIgnoreCase)));
            _contactsView.SetMembershipPending(membershipPending);
            // Only the stub contact book is synced from the roster. Other implementations are left
            // alone.
            if (ServiceLocator.GetOptional<IContactBook>() is ContactBookStub contactBook)
            {
                contactBook.Sync(_memberViewModels.Concat(_pendingMemberViewModels));
            }

            RefreshOwnProfileName();
        }

        internal static string ContactsLoadFailureLogLine(Exception ex)
        {
            // A transient network failure yields the "last known list" line. Any other failure
            // includes the exception message.
            return Telemetry.IsTransientNetworkFailure(ContactsLoadFailedTelemetryMessage, ex)
                ? "Contacts are temporarily unreachable; showing the last known list."
                : $"Could not load contacts: {ex.Message}";
        }

        internal static string GetContactsFailureMessage(System.Net.HttpStatusCode statusCode, string folderId)
        {
            // 403 gets the access-changed wording. Other codes name the folder and the numeric
            // status, for example "HTTP 500".
            return statusCode == System.Net.HttpStatusCode.Forbidden
                // v1.9.841: "cannot view" falsely blamed administrators; "refresh" containment
                // ticket (docs/CONTAINMENT_TICKET_refresh_reads_plus_blocked.md).
                ? "Folder contacts are unavailable because your access changed."
                : $"Could not load contacts for folder '{folderId}': HTTP {(int)statusCode}";
        }

        // v1.9.259: strict transfer source freshness. Every source has an independent
        // request generation; every shared store/selection write also carries an account/
        // device/server identity captured before the request begins.
        private long BeginTransfersRefresh()
        {
            return _transfersRefreshGeneration.Begin();
        }

        private bool IsCurrentTransfersRefresh(long generation)
        {
            return _transfersRefreshGeneration.IsCurrent(generation);
        }

        /// <summary>
        /// This runs on the UI thread because it reads ServerUrlTextBox. The context bundles
        /// server, owner, device and account generation.
        /// </summary>
        private TransferOperationContext CaptureTransferContext()
        {
            return UiThreadMarshal.Run(() => new TransferOperationContext(
                RelayEndpointResolver.ResolveApiBaseUrl(
                    (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/')),
                ResolveTransferOwnerAccountId(),
                _deviceId ?? string.Empty,
                _accountGeneration.Capture())
            {
                AuthHeaderSource = BuildAuthHeaderValueAsync,
                AuthRefreshSource = RefreshAuthTokenAsync,
                AccountKeySource = TryReadFreshAccountKeyState,
            });
        }

        /// <summary>
        /// The owner is resolved from the verified user id, then the session owner, then the owner
        /// anchor. The result is null when none is set.
        /// </summary>
        private string? ResolveTransferOwnerAccountId()
        {
            if (!string.IsNullOrWhiteSpace(_verifiedUserId))
            {
                return _verifiedUserId.Trim();
            }
            var session = _auth.ReadAccountSession();
            if (!string.IsNullOrWhiteSpace(session?.OwnerUserId))
            {
                return session!.OwnerUserId!.Trim();
            }
            var anchor = _auth.ReadAccountOwnerAnchor();
            return string.IsNullOrWhiteSpace(anchor) ? null : anchor.Trim();
        }

        /// <summary>
        /// A change in server, owner, device or account generation makes the captured context
        /// stale.
        /// </summary>
        private bool IsCurrentTransferContext(TransferOperationContext captured)
            => captured.Matches(CaptureTransferContext());

        /// <summary>
        /// 401 and 403 both map to Unauthenticated. Every other failure maps to Failed.
        /// </summary>
        private static TransferSourceRefreshState ClassifyTransferResponse(HttpStatusCode statusCode)
        {
            return statusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                ? TransferSourceRefreshState.Unauthenticated
                : TransferSourceRefreshState.Failed;
        }

        // v1.9.390: de-stack transfer polling. The three poll loops wake back-to-back and each used
        // to fan out 2-3 source refreshes; every refresh takes the shared transfers lock, so the
        // redundant set_transfers/pending-ops bursts when several loops elapse together are coalesced.
        private Task RefreshAllTransferSourcesAsync()
        {
            var captured = CaptureTransferContext();
            TaskCompletionSource completion;
            lock (_allTransferSourcesRefreshGate)
            {
                // Callers join an in-flight refresh only when it has the same context. A different
                // context starts a new refresh even while one is running.
                if (_allTransferSourcesRefresh is { } active &&
                    active.Task is not null &&
                    !active.Task.IsCompleted &&
                    active.Context.Matches(captured))
                {
                    return active.Task;
                }

                // Continuations run asynchronously, so awaiters are not resumed inline inside
                // TrySetResult.
                completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _allTransferSourcesRefresh = (captured, completion.Task);
            }

            // This is not awaited here. Success or failure reaches callers through the completion
            // task.
            _ = CompleteAllTransferSourcesRefreshAsync(completion);
            return completion.Task;
        }

        private async Task CompleteAllTransferSourcesRefreshAsync(TaskCompletionSource completion)
        {
            try
            {
                await RefreshAllTransferSourcesCoreAsync();
                completion.TrySetResult();
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        }

        private Task RefreshAllTransferSourcesCoreAsync()
            => RunUnderTransfersGateAsync(2, RefreshTransferSourcesPassAsync);

        /// <summary>
        /// Levels below 2 refresh only transfers. Level 2 runs the full source pass.
        /// </summary>
        private Task RefreshTransferSourcesPassAsync(int level)
            => level < 2
                ? RefreshTransfersLockedAsync()
                : RefreshAllTransferSourcesLockedAsync();

        /// <summary>
        /// A context check follows every stage, so a change of account, server or device stops the
        /// remaining stages.
        /// </summary>
        private async Task RefreshAllTransferSourcesLockedAsync()
        {
            if (_isClosing || _signOutInProgress)
            {
                return;
            }

            var context = CaptureTransferContext();
            var contactRequest = await BeginContactTransferRefreshAsync(context);
            if (_isClosing || !IsCurrentTransferContext(context))
            {
                return;
            }

            await RefreshTransfersPassAsync();
            if (_isClosing || !IsCurrentTransferContext(context))
            {
                return;
            }

            var boxLifecycle = CaptureFolderE2eLifecycleToken();
            await RefreshAccountBatchHistoryAsync(boxLifecycle, force: true);
            if (_isClosing || !IsCurrentTransferContext(context))
            {
                return;
            }

            var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(
                (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
            // The projection poll is started without awaiting, and only until the contact store
            // has loaded once.
            if (FeatureFlags.Contacts && !_contactStore.HasEverLoaded)
            {
                // PollContactProjectionAsync owns the token refresh; keep this upload loop cadence.
                _ = PollContactProjectionAsync();
            }
            await RefreshContactSendCapabilityAsync(serverUrl, forceProbe: true);
            if (_isClosing || !IsCurrentTransferContext(context))
            {
                return;
            }

            // If the request begun at the start has been superseded and the source is loading for
            // the current context, a fresh request replaces it before offers are polled.
            var refreshedContext = CaptureTransferContext();
            if (!_contactOfferSource.IsCurrent(contactRequest, refreshedContext) &&
                _contactOfferSource.StateFor(refreshedContext) == TransferSourceRefreshState.Loading)
            {
                contactRequest = _contactOfferSource.Begin(refreshedContext);
            }

            await PollContactOffersCoreAsync(contactRequest);
            if (_isClosing || !IsCurrentTransferContext(context))
            {
                return;
            }

            // The incoming poll loops while the account holds; this pass (under the transfers gate)
            // does not wait for it.
            _ = PollContactClipboardOffersAsync();
            if (_isClosing || !IsCurrentTransferContext(context))
            {
                return;
            }

            // Same lifetime-only fanout: keep sent evidence fresh without making the incoming
            // capsule loops observe a gap, and admit any sent items updated while this runs.
            await PollContactClipboardSentCoreAsync(true);
        }

        private async Task<TransferSourceRequest> BeginContactTransferRefreshAsync(
            TransferOperationContext context)
        {
            if (_isClosing || !IsCurrentTransferContext(context))
            {
                // A default request is returned when the context is already stale.
                return default;
            }

            // The capability state is marked Loading before the owner check.
            _contactCapabilityState = TransferSourceRefreshState.Loading;
            // EnsureTransferSourceOwner must run on the UI thread. When already there, it is
            // called directly instead of through the dispatcher.
            var liveContext = Dispatcher.UIThread.CheckAccess()
                ? EnsureTransferSourceOwner()
                : await Dispatcher.UIThread.InvokeAsync(EnsureTransferSourceOwner);
            // The owner's context must match the captured one, or no request is begun.
            if (_isClosing || !context.Matches(liveContext) || !IsCurrentTransferContext(context))
            {
                return default;
            }

            var request = _contactOfferSource.Begin(context);
            _contactClipboardSentState = TransferSourceRefreshState.Loading;
            _contactClipboardIncomingState = TransferSourceRefreshState.Loading;
            await RefreshTransfersSourceHealthAsync();
            return request;
        }
    }
}
