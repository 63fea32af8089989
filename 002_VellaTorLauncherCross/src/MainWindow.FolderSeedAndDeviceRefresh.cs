/*
 * Hands the signed-in account's session to each sync folder's agent, prepares key-handoff pointers
 * when activation starts, and keeps the Devices page and background transfer polls up to date.
 * SeedFoldersWithSession walks a folder snapshot and probes each root through
 * FolderPathAccessProbe with time bounds. It then uses RootMaterializationPolicy and
 * FolderSessionOwnership to decide whether to write, promote or refuse a session, and queues
 * follow-up refreshes for blocked, recovered or mismatched folders.
 * PrepareStartupFolderKeyHandoffs captures the account generation and start epoch up front and
 * returns a callback that drops work once either goes stale. RefreshDevicesAsync swaps its own
 * CancellationTokenSource into _deviceRefreshCts and cancels the one it replaced. It applies
 * screen state only while that source is still current and the account generation matches.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QRCoder;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using InterAppAuth = VellaTor.Core.Auth;
using Local = VellaTor.Launcher.Cross;
using static VellaTor.Launcher.Cross.State.LauncherState;
#pragma warning disable CS4014

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow : Window,
        IFolderUpdatesActions,
        IIncomingChangeActions
    {
        /// <summary>
        /// Returns false only when a session write ran and did not succeed. Skipped folders,
        /// permission-blocked folders, ownership refusals and exceptions caught inside the loop all
        /// leave the result true. When dispatchUiCallbacks is true, user log lines are posted to
        /// the UI thread with InvokeAsync instead of being appended inline.
        /// </summary>
        private bool SeedFoldersWithSession(
            string accessToken,
            DateTimeOffset accessTokenExpiresAtUtc,
            string refreshToken,
            DateTimeOffset refreshTokenExpiresAtUtc,
            string deviceId,
            bool allowAccountLinkRehome,
            IReadOnlySet<string> accountLinkRehomeFolderIds,
            string serverUrl,
            IReadOnlyList<FolderEntry> folderSnapshot,
            string verifiedUserId,
            IReadOnlySet<string> knownLiveServerFolderIds,
            IReadOnlySet<string> refusedOrRebindingFolderIds,
            bool dispatchUiCallbacks = false)
        {
            // These three lists drive the work after the loop. rejoinRequired leads to recovery
            // surfaces and telemetry. recoveredFolderIds, together with rejoinRequired, leads to
            // the contact-sync owner refresh. permissionBlocked leads to the permission surfaces.
            var rejoinRequired = new List<FolderEntry>();
            var recoveredFolderIds = new List<string>();
            var permissionBlocked = new List<FolderEntry>();
            // Stays true unless a session write ends in failure.
            var envAllOk = true;
            foreach (var folder in folderSnapshot)
            {
                // Entries without an id or a path cannot be probed or matched, so they are skipped
                // without any log.
                if (string.IsNullOrWhiteSpace(folder.FolderId) || string.IsNullOrWhiteSpace(folder.LocalPath))
                {
                    continue;
                }

                // Folders whose path IsInternalVellatorPath accepts never receive a session.
                if (IsInternalVellatorPath(folder.LocalPath))
                {
                    continue;
                }

                // ShouldSkipSessionSeed gets refusedOrRebindingFolderIds. A true result leaves the
                // folder untouched and out of every list.
                if (ShouldSkipSessionSeed(folder, refusedOrRebindingFolderIds))
                {
                    continue;
                }

                // Every disk touch goes through the shared probe with a time bound, here 2
                // seconds. This keeps a hung or permission-gated volume from holding up the rest
                // of the loop. Readability must succeed before anything else is decided.
                var rootAccess = FolderPathAccessProbe.Shared.RunBounded(
                    folder.LocalPath,
                    FolderPathAccessProbe.ProbeDirectoryReadability,
                    TimeSpan.FromSeconds(2),
                    true,
                    "dir-readability",
                    true,
                    true);
                // Stalled or denied roots are collected so the permission surfaces are presented
                // once after the loop rather than once per folder.
                if (rootAccess.IsStalledOrDenied)
                {
                    permissionBlocked.Add(folder);
                    continue;
                }

                // Any other non-success state skips the folder without marking it blocked and
                // without clearing envAllOk.
                if (rootAccess.State != FolderPathProbeState.Succeeded)
                {
                    continue;
                }

                // The readability probe's Value serves as whether the root is present on disk.
                var rootPresent = rootAccess.Value;
                // Decide weighs presence against the folder's RootEstablished and
                // RootMissingParked flags. The two waiting outcomes below skip seeding, and
                // Materialize creates the root before seeding.
                var rootDecision = RootMaterializationPolicy.Decide(
                    rootPresent,
                    folder.RootEstablished,
                    folder.RootMissingParked);
                // Both waiting outcomes skip the folder; they differ only in how loudly the skip
                // is logged.
                if (rootDecision is RootSpawnDecision.StartMissingAwaitingRecovery or RootSpawnDecision.AwaitingUserConfirmation)
                {
                    // When SkipLeavesAgentUnseeded is true, the skip is warned and sent to
                    // telemetry on every pass. Otherwise it is logged at most once per episode.
                    if (RootMaterializationPolicy.SkipLeavesAgentUnseeded(rootDecision))
                    {
                        DiagLog.Warn("AUTH", $"not seeding session into {folder.LocalPath}: its local root is gone and must not be recreated here");
                        Telemetry.CaptureNotice(
                            "Skipped the auth-session seed for a folder whose local root is missing; its agent starts without a session.",
                            "launcher-auth",
                            new[] { "seed-skipped-root-missing" });
                    }
                    else
                    {
                        // Rate-limit per ROOT MISSING EPISODE rather than per wall-clock window.
                        var episodeKey = (_accountGeneration.Capture(), folder.FolderId);
                        var firstEpisode = false;
                        // HashSet.Add returns false for a key already present, so only the first
                        // caller per episode logs. The lock serializes concurrent callers on the
                        // shared set.
                        lock (_parkedSeedLogEpisodes)
                        {
                            firstEpisode = _parkedSeedLogEpisodes.Add(episodeKey);
                        }

                        if (firstEpisode)
                        {
                            DiagLog.Step("AUTH", $"skipping session seed for root-missing-parked folder {folder.LocalPath}");
                        }
                    }
                    continue;
                }

                // Creation runs under the same 2-second bound. A stalled or denied create is
                // treated exactly like a blocked read.
                if (rootDecision == RootSpawnDecision.Materialize)
                {
                    var createRoot = FolderPathAccessProbe.Shared.RunBounded(
                        folder.LocalPath,
                        path =>
                        {
                            Directory.CreateDirectory(path);
                            return true;
                        },
                        TimeSpan.FromSeconds(2),
                        true,
                        "create-dir",
                        true,
                        true);
                    if (createRoot.IsStalledOrDenied)
                    {
                        permissionBlocked.Add(folder);
                        continue;
                    }

                    // A create that fails without stalling is logged and skipped, and envAllOk
                    // stays unchanged.
                    if (createRoot.State != FolderPathProbeState.Succeeded)
                    {
                        DiagLog.Fail("AUTH", "materialize-root", $"could not create sync root {folder.LocalPath}");
                        continue;
                    }
                }

                try
                {
                    // Reads the session file already in the root to learn its owner. A read that
                    // is not stalled or denied but still fails leaves existingOwner null.
                    var sessionRead = FolderPathAccessProbe.Shared.RunBounded(
                        folder.LocalPath,
                        FolderRunnerService.ReadAgentAuthSessionFileFromRoot,
                        TimeSpan.FromSeconds(2),
                        true,
                        "read-agent-session",
                        true,
                        true);
                    if (sessionRead.IsStalledOrDenied)
                    {
                        permissionBlocked.Add(folder);
                        continue;
                    }
                    // Value may be null even on success; the owner is then null as well.
                    var existingOwner = sessionRead.State == FolderPathProbeState.Succeeded
                        ? sessionRead.Value?.OwnerUserId
                        : null;
                    // Trimmed so the lookups in the id sets are not thrown off by surrounding
                    // whitespace.
                    var folderId = (folder.FolderId ?? string.Empty).Trim();
                    // Ownership may be authored on another computer and need not be present in this local
                    // device's roster cache. A server-resolved token binding is account evidence for this
                    // live folder even when the legacy folder-key membership shape is not locally visible.
                    var hasVerifiedMembership = folderId.Length > 0
                        && (knownLiveServerFolderIds.Contains(folderId)
                            || (allowAccountLinkRehome
                                && accountLinkRehomeFolderIds?.Contains(folderId) == true));
                    // Membership counts from the live-server set, or from the rehome set only when
                    // allowAccountLinkRehome is true; a null rehome set counts as no membership.
                    // Only RejoinRequired stops the folder here. ClaimLegacy and
                    // RehomeVerifiedMembership change only the logging, and every other outcome
                    // goes on to the promotion check and the write.
                    var decision = FolderSessionOwnership.Decide(existingOwner, verifiedUserId, hasVerifiedMembership);
                    if (decision == FolderSessionAction.RejoinRequired)
                    {
                        // A refused folder is not added to recoveredFolderIds. It still triggers
                        // the owner-association refresh and the recovery surfaces after the loop.
                        rejoinRequired.Add(folder);
                        DiagLog.Warn(
                            "AUTH",
                            $"not seeding session into {folder.LocalPath}: it belongs to a different account (owner '{Redact(existingOwner)}', current '{Redact(verifiedUserId)}'); rejoin required");
                        continue;
                    }

                    if (folderId.Length > 0)
                    {
                        // Recorded before the write. A folder whose session is later promoted, or
                        // whose write fails, therefore still triggers the owner-association
                        // refresh.
                        recoveredFolderIds.Add(folderId);
                    }

                    if (decision == FolderSessionAction.ClaimLegacy)
                    {
                        DiagLog.Step("AUTH", $"recording account ownership for pre-ownership folder {folder.LocalPath}");
                    }
                    else if (decision == FolderSessionAction.RehomeVerifiedMembership)
                    {
                        DiagLog.Warn(
                            "AUTH",
                            $"server-confirmed membership rehoming live folder {folderId} from owner '{Redact(existingOwner)}' to '{Redact(verifiedUserId)}'");
                    }

                    // A folder whose agent already rotated this session keeps its newer pair (the
                    // account takes it): seeding the older one would hand the agent a spent token.
                    if (sessionRead.State == FolderPathProbeState.Succeeded
                        && _auth.PromoteNewerFolderSession(sessionRead.Value, new AgentAuthSessionFile(
                            accessToken, accessTokenExpiresAtUtc, refreshToken, refreshTokenExpiresAtUtc,
                            deviceId, verifiedUserId, serverUrl)))
                    {
                        // The folder's newer session has been taken by the account. Nothing is
                        // written and envAllOk is unchanged.
                        continue;
                    }

                    // The write is bounded at 25 seconds rather than the 2 used for reads. The
                    // lambda yields true only when WriteAgentAuthSessionToRoot returns without
                    // throwing.
                    var sessionWrite = FolderPathAccessProbe.Shared.RunBounded(
                        folder.LocalPath,
                        root =>
                        {
                            FolderRunnerService.WriteAgentAuthSessionToRoot(
                                root,
                                accessToken,
                                accessTokenExpiresAtUtc,
                                refreshToken,
                                refreshTokenExpiresAtUtc,
                                deviceId,
                                verifiedUserId,
                                serverUrl);
                            return true;
                        },
                        TimeSpan.FromSeconds(25),
                        true,
                        "write-agent-session",
                        true,
                        true);
                    if (sessionWrite.IsStalledOrDenied)
                    {
                        permissionBlocked.Add(folder);
                        continue;
                    }
                    // This is the only place envAllOk turns false: the write ended in a
                    // non-stalled failure state or returned false.
                    if (sessionWrite.State != FolderPathProbeState.Succeeded || !sessionWrite.Value)
                    {
                        envAllOk = false;
                        // Chooses between posting the message to the UI thread, fire-and-forget,
                        // and appending it directly on the current thread.
                        if (dispatchUiCallbacks)
                        {
                            _ = Dispatcher.UIThread.InvokeAsync(() =>
                                AppendUserLog("Could not apply the account session to the current sync folder."));
                        }
                        else
                        {
                            AppendUserLog("Could not apply the account session to the current sync folder.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception from any step in the try (read, ownership decision, promotion
                    // or write) is reported to the user log and diagnostics. It does not clear
                    // envAllOk, and the loop continues with the next folder.
                    if (dispatchUiCallbacks)
                    {
                        _ = Dispatcher.UIThread.InvokeAsync(() =>
                            AppendUserLog("Unexpected session write exception: " + ex.Message));
                    }
                    else
                    {
                        AppendUserLog("Unexpected session write exception: " + ex.Message);
                    }
                    DiagLog.Fail("AUTH", "write-agent-session", "unexpected session write exception", ex);
                }
            }

            // Follow-up work is started through Run and not awaited, so the return value reflects
            // only the session writes.
            if (permissionBlocked.Count > 0)
            {
                Run(PresentSyncPermissionSurfacesAsync);
            }

            if (recoveredFolderIds.Count > 0 || rejoinRequired.Count > 0)
            {
                Run(RefreshContactSyncOwnerAssociationsAsync);
            }

            if (rejoinRequired.Count > 0)
            {
                Run(RefreshAccountRecoverySurfacesAsync);
                // The count is folded into the message; two mismatched folders give "Refused to
                // seed a new session into 2 folder(s)…".
                Telemetry.CaptureNotice(
                    $"Refused to seed a new session into {rejoinRequired.Count} folder(s) owned by a different account; rejoin required.",
                    "account-transition",
                    new[] { "folder-session-owner-mismatch" });
            }

            return envAllOk;
        }

        /// <summary>
        /// Prepare this device's OWN key-handoff pointer as activation starts: startup activation and
        /// retry must not wait for a folder to reach Synced, otherwise a sharer's agent can sit waiting
        /// on a handoff nobody has written. The folders come from the CONFIRMED, activation-current
        /// roster snapshot (the same one StartSyncForCurrentFolderAsync uses).
        /// Returns the completion callback to pass into StartSyncForCurrentFolderAsync and the watcher.
        /// </summary>
        private Action<IReadOnlyList<FolderEntry>> PrepareStartupFolderKeyHandoffs(
            long generation,
            string owner,
            string device,
            string relay,
            long? startEpoch = null,
            Func<FolderEntry, bool> activationBindingCurrent = null)
        {
            // The profile path, Mac binding, custody support, key store, lifecycle token and epoch
            // are captured now. The returned callback then checks against these values rather than
            // whatever holds when it runs.
            var profile = LauncherRuntimeOptions.GetVellaTorPath();
            var sourceBinding = MacOwnKeyBinding.FromSettings(_settingsService.Raw, owner, device);
            var macCustody = MacKeyAccessRecoveryProcess.IsSupported;
            var keys = _folderKeyStore;
            var lifecycle = CaptureFolderE2eLifecycleToken();
            // An explicit startEpoch wins. Otherwise the current start-request epoch is read with
            // Volatile so a value written on another thread is seen.
            var epoch = startEpoch ?? Volatile.Read(ref _agentStartRequestEpoch);
            return snapshot =>
            {
                // The callback does nothing if the account generation has moved on, or if MayWork
                // rejects the captured epoch and lifecycle token when compared with the current
                // ones.
                if (!_accountGeneration.IsCurrent(generation)
                    || !FolderActivationBindingPolicy.MayWork(
                        epoch,
                        _agentStartRequestEpoch,
                        lifecycle,
                        CaptureFolderE2eLifecycleToken()))
                {
                    return;
                }
                // With no activationBindingCurrent, every folder passes. Otherwise only the
                // folders it accepts become pointer candidates.
                var pointerSnapshots = snapshot
                    .Where(folder => activationBindingCurrent?.Invoke(folder) ?? true)
                    .Select(folder => (folder.FolderId, folder.LocalPath))
                    .ToArray();
                // Targets are filtered against the owner using each folder's wrapped-key path
                // under the captured profile.
                var targets = FilterHandoffTargetsForCurrentOwnerBindings(
                    pointerSnapshots,
                    owner,
                    id => keys.WrappedFolderKeyPathForFolder(id, profile));
                foreach (var (folderIdRaw, localPath) in targets)
                {
                    var folderId = (folderIdRaw ?? string.Empty).Trim();
                    // Each surviving target is run alone through the scope filter. It is Current
                    // only if exactly one entry survives, otherwise Mismatched, and both states
                    // still go on to the handoff.
                    var bindingState = FilterHandoffTargetsForOwnerBindingScope(
                        new[] { (folderId, localPath) },
                        owner,
                        id => keys.WrappedFolderKeyPathForFolder(id, profile)).Count == 1
                        ? FolderOwnerBindingState.Current
                        : FolderOwnerBindingState.Mismatched;
                    // While an account-encryption transition is pending, a folder whose
                    // root-upload decision is anything but Apply gets no handoff. Instead, a
                    // pending state reset for this owner is recorded through the Mac account
                    // transition path. The settings lookup matches trimmed folder ids
                    // case-insensitively, and no match yields a null owner.
                    if (LauncherRuntimeOptions.IsAccountEncryptionTransitionPending()
                        && LauncherAccountProfileSemantics.DecideFolderRootUpload(
                            FolderAccountBinding.FromRaw(
                                _settingsService.Raw?.Folders.FirstOrDefault(folder => string.Equals(
                                    folder.FolderId.Trim(),
                                    folderId,
                                    StringComparison.OrdinalIgnoreCase))?.OwnerUserId,
                                owner),
                            _settingsService.Raw?.LauncherSecurityModel) != AccountProfileMutationDecision.Apply)
                    {
                        Run(() => AccountE2eTransitionSafety.RunMacAccountAsync(
                            profile,
                            prepared =>
                            {
                                prepared.Store.RecordPendingStateResetForOwner(folderId, owner);
                                return folderId;
                            }));
                        continue;
                    }
                    // Each handoff runs on its own through Run. WaitAsync stops waiting after 45
                    // seconds by faulting with a timeout, but it does not cancel the underlying
                    // preparation.
                    Run(() => PrepareFolderHandoffWithRecoveryAsync(
                        folderId,
                        localPath,
                        owner,
                        bindingState,
                        device,
                        sourceBinding,
                        macCustody,
                        selectedRelay: relay)
                        .WaitAsync(TimeSpan.FromSeconds(45)));
                }
            };
        }

        /// <summary>
        /// Write an owning Mac's own same-account pointer atomically with its pinned key. On Mac
        /// this routes through the local key custody; other platforms use the ordinary pointer writer.
        /// </summary>
        private void WriteGlobalFolderKeyHandoff(string folderId, VellaTor.Core.Crypto.FolderKey key)
        {
            // On Mac, the write goes only through MacOwnKeyCustody. A missing user id, an invalid
            // binding or a refused write throws instead of falling back to the ordinary writer.
            if (MacKeyAccessRecoveryProcess.IsSupported)
            {
                var owner = _settingsService.Raw?.UserId;
                var sourceBinding = string.IsNullOrWhiteSpace(owner)
                    ? null
                    : MacOwnKeyBinding.FromSettings(_settingsService.Raw, owner, _deviceId);
                if (sourceBinding?.IsValid != true
                    || !MacOwnKeyCustody.TryWriteFolderHandoff(
                        LauncherRuntimeOptions.GetVellaTorPath(),
                        sourceBinding,
                        folderId,
                        key))
                {
                    throw new InvalidOperationException("The verified folder-key handoff is paused by local key custody.");
                }
                return;
            }

            // Off Mac, the key goes straight to the handoff path that FolderRunnerService derives
            // from the folder id.
            VellaTor.Core.Crypto.FolderKeyHandoff.WriteToPath(
                FolderRunnerService.GetFolderKeyHandoffPath(folderId),
                key);
        }

        private static string Redact(string userId)
            => string.IsNullOrWhiteSpace(userId) ? "<none>" : userId.Trim()[..Math.Min(8, userId.Trim().Length)] + "…";

        private void StopClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            StopAgent();
        }

        /// <summary>
        /// Requests a full scan by writing a fullscan.request file into the folder's service
        /// directory, holding the current UTC time in round-trip "O" format. No scan runs here, and
        /// failures are reported to the user log instead of thrown.
        /// </summary>
        private void FullScanClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            var folderPath = GetActiveFolderPath().Trim();
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                AppendUserLog("Sync folder is required.");
                return;
            }

            try
            {
                // The service directory is resolved from the folder path and created if absent, so
                // the request file can always be written into it.
                var folderRoot = VellaTor.Core.Paths.SyncPathSafety.ResolveServiceDirectoryPath(folderPath);
                Directory.CreateDirectory(folderRoot);
                File.WriteAllText(Path.Combine(folderRoot, "fullscan.request"), $"{DateTimeOffset.UtcNow:O}");
                AppendUserLog("Full scan requested.");
            }
            catch (Exception ex)
            {
                AppendUserLog($"Full scan request failed: {ex.Message}");
            }
        }

        private void SchedulePendingFolderSessions()
        {
            // Post queues the retry on the UI thread, so this can be called from any thread and
            // returns at once.
            Dispatcher.UIThread.Post(RetryPendingFolderSessions);
        }

        /// <summary>
        /// A folder is eligible only if it is not paused, not parked for a missing root, has no
        /// access-removal reason, has no root-binding refusal, is not awaiting a rebind, is not in
        /// _tccBlockedFolderPaths and is not blocked by the shared probe. The trimmed paths of
        /// eligible folders are passed along with the current account generation.
        /// </summary>
        private void UpdatePendingFolderSessionEligibility()
        {
            _pendingFolderSessionRecovery?.UpdateEligibility(
                _accountGeneration.Capture(),
                _folders.Where(folder => !folder.Paused
                    && !folder.RootMissingParked
                    && folder.AccessRemovalReason == FolderAccessRemovalReason.None
                    && !HasRootBindingRefusal(folder.FolderId)
                    && !_pendingFolderRebinds.Contains(folder.FolderId)
                    && !_tccBlockedFolderPaths.Contains(folder.LocalPath)
                    && !FolderPathAccessProbe.Shared.IsBlockedByPermissionOrStall(folder.LocalPath))
                    .Select(folder => folder.LocalPath.Trim()));
        }

        private void RetryPendingFolderSessions()
        {
            // Eligibility is refreshed first, so the request that follows works from the current
            // folder state under the same generation.
            UpdatePendingFolderSessionEligibility();
            _pendingFolderSessionRecovery?.Request(_accountGeneration.Capture());
        }

        /// <summary>Start the Devices-page presence poll (idempotent).</summary>
        private void StartDeviceListAutoRefresh()
        {
            // The timer is started only when disabled, so repeated calls never restart it. The
            // one-shot cache seed and a fire-and-forget network refresh run on every call.
            if (!_deviceRefreshTimer.IsEnabled)
            {
                _deviceRefreshTimer.Start();
            }
            SeedDeviceRosterFromCache();
            _ = RefreshDevicesAsync();
        }

        private void ResumeAccountBackgroundServicesAfterJoin()
        {
            // After a join, device polling resumes, and transfer recovery and polling start
            // without being awaited.
            StartDeviceListAutoRefresh();
            _ = RecoverRehomedTransfersAndPollAsync();
        }

        /// <summary>
        /// Runs in order: rehomed-transfer recovery, the incoming-transfer poll, a contact
        /// send-capability refresh, and the contact offer poll. It then starts the clipboard offer
        /// poll and awaits the clipboard sent poll. Finally, on the UI thread, it retires attention
        /// for transfers no longer present anywhere.
        /// </summary>
        private async Task RecoverRehomedTransfersAndPollAsync()
        {
            // Taken before any polling and passed to the retirement step as the snapshot start.
            var snapshotStartedUtc = DateTimeOffset.UtcNow;
            // Captured before the awaits so the final step can tell whether the transfer context
            // changed in the meantime.
            var tickContext = CaptureTransferContext();
            await RecoverRehomedTransfersAsync();
            var incomingComplete = await PollIncomingTransfersAsync();
            await RefreshContactSendCapabilityAsync(
                RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/')),
                false);
            await PollContactOffersAsync();
            // The incoming poll loops while the account holds; the sent poll does not wait for it.
            _ = PollContactClipboardOffersAsync();
            await PollContactClipboardSentAsync();
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Retirement is skipped when the context changed during the awaits. It is also
                // skipped when CanRetireTransferAttention returns false, given whether the
                // incoming poll completed and the refresh states of the contact-offer and
                // clipboard sources.
                if (!IsCurrentTransferContext(tickContext)
                    || !CanRetireTransferAttention(
                        incomingComplete,
                        new TransferSourceRefreshState[]
                        {
                            ContactOfferSourceStateFor(tickContext),
                            ContactClipboardSourceStates.Item2,
                        }))
                {
                    return;
                }

                // Present ids combine transfer view models, incoming transfers, contact offers
                // with clipboard offer rows, and received items for this owner context.
                RetireVanishedTransferAttention(
                    TransfersPresentIds(
                        _transferViewModels.Select(t => t.Id),
                        _incomingTransfers.Select(t => t.Id),
                        _contactOffers.Select(o => o.Id).Concat(_contactClipboardOfferRows.Keys),
                        _receivedStore.ForOwner(tickContext).Select(r => r.Id)),
                    snapshotStartedUtc);
            });
        }

        /// <summary>
        /// Fills the Devices page from the settings cache when nothing is listed yet, so the page
        /// has rows before the network refresh answers.
        /// </summary>
        private void SeedDeviceRosterFromCache()
        {
            if (_deviceRosterSeeded)
            {
                return;
            }

            // The flag is set before the emptiness check, so the seed is never tried again, even
            // when the first call found devices already listed.
            _deviceRosterSeeded = true;
            if (_devices.Count > 0)
            {
                return;
            }

            try
            {
                // Each cache entry becomes an AccountDeviceInfo with LastSeenUtcMs converted from
                // Unix milliseconds. A stored value of 0 or less becomes DateTimeOffset.MinValue.
                // ForDevicesPage then filters against the local device id and the current time.
                var cachedDevices = ManualTransferTargetPolicy.ForDevicesPage(
                    (_settingsService.Raw?.ClipboardDevices ?? new List<ClipboardDeviceCacheEntry>())
                        .Select(device => new AccountDeviceInfo(
                            device.DeviceId,
                            device.DeviceName,
                            device.Platform,
                            device.LastSeenUtcMs > 0
                                ? DateTimeOffset.FromUnixTimeMilliseconds(device.LastSeenUtcMs)
                                : DateTimeOffset.MinValue,
                            false,
                            device.Enabled,
                            false,
                            false,
                            0L,
                            false,
                            null,
                            null,
                            null,
                            false))
                        .ToList(),
                    _deviceCatalog.LocalDeviceId,
                    DateTimeOffset.UtcNow);
                if (cachedDevices.Count == 0)
                {
                    return;
                }

                foreach (var device in cachedDevices)
                {
                    _devices.Add(device);
                }

                // The manual-send view reloads from _manualTransferTargets, then the Devices view
                // repaints and is marked Populated.
                _manualSendView.LoadDevices(_manualTransferTargets);
                RefreshDevicesView();
                _devicesView.SetScreenState(DevicesScreenState.Populated);
            }
            catch (Exception ex)
            {
                // A failure leaves the seed flag set, so the cache is not read again.
                DiagLog.Warn("DEVICES", $"device-roster cache seed skipped: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns early when a refresh is already running or the refresh token is missing or
        /// expired. Without force, it also returns early while the access token has more than ten
        /// minutes left. For example, a token expiring in 15 minutes skips the refresh, while one
        /// expiring in 9 minutes proceeds.
        /// </summary>
        private async Task MaybeRefreshSessionProactivelyAsync(bool force = false)
        {
            if (_proactiveRefreshInFlight)
            {
                return;
            }

            var now = DateTimeOffset.UtcNow;
            var session = _auth.ReadAccountSession();
            if (session is null
                || string.IsNullOrWhiteSpace(session.RefreshToken)
                || session.RefreshTokenExpiresAtUtc <= now)
            {
                return;
            }

            if (!force && session.AccessTokenExpiresAtUtc > now.AddMinutes(10))
            {
                return;
            }

            // The API base is resolved from the server box text with trailing slashes trimmed; an
            // empty result stops the refresh.
            var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                return;
            }

            // The flag is set only after every early return and is cleared in finally, so a thrown
            // refresh cannot leave it stuck.
            _proactiveRefreshInFlight = true;
            try
            {
                if (await _auth.TryRefreshAccountSessionAsync(serverUrl) is not null)
                {
                    DiagLog.Ok("AUTH", "proactive session refresh + fan-out to all folders");
                    return;
                }

                // If the account refresh fails, a still-valid folder session may be promoted back
                // to the account session: one the relay still takes. A session it refuses (a relay
                // may drop one before its stated expiry) is noted as refused and renewed instead.
                var folderSession = await GetOrRefreshAnyFolderAuthSessionAsync(serverUrl);
                if (folderSession is not null
                    && await ProbeRelaySessionAsync(serverUrl, folderSession.AccessToken) == RelaySessionProbe.Refused)
                {
                    AuthTokenService.NoteSessionRefusedByRelay(folderSession.AccessToken);
                    folderSession = await GetOrRefreshAnyFolderAuthSessionAsync(serverUrl);
                }
                // Promotion needs a non-blank access token that is still unexpired at this moment.
                // If any check fails, the account session is left as it was.
                if (folderSession is not null
                    && !string.IsNullOrWhiteSpace(folderSession.AccessToken)
                    && folderSession.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow
                    && _auth.TryPromoteFolderSessionToAccount(folderSession))
                {
                    DiagLog.Ok("AUTH", "proactive session refresh recovered from a folder session");
                }
            }
            finally
            {
                _proactiveRefreshInFlight = false;
            }
        }

        /// <summary>
        /// True only when the window is not closing, no sign-out is underway and the account
        /// generation is unchanged; any one of these blocks a resume.
        /// </summary>
        internal static bool ResumeMayProceed(bool isClosing, bool signOutInProgress, bool sameAccountGeneration)
            => !isClosing && !signOutInProgress && sameAccountGeneration;

        /// <summary>
        /// Appends the message only when ShouldLog allows this state key, and returns whether it
        /// did.
        /// </summary>
        private bool LogDeviceStatusOnce(string stateKey, string message)
        {
            if (!_deviceStatusLog.ShouldLog(stateKey))
            {
                return false;
            }

            AppendUserLog(message);
            return true;
        }

        /// <summary>
        /// Same once-per-state pattern as LogDeviceStatusOnce, backed by the contacts-status log.
        /// </summary>
        private bool LogContactsStatusOnce(string stateKey, string message)
        {
            if (!_contactsStatusLog.ShouldLog(stateKey))
            {
                return false;
            }

            AppendUserLog(message);
            return true;
        }

        /// <summary>
        /// Races the work against a delay, and true means the delay finished first. The work keeps
        /// running either way, and the delay is not cancelled when the work wins.
        /// </summary>
        internal static async Task<bool> DidWatchdogFireAsync(Task work, TimeSpan timeout)
        {
            var watchdog = Task.Delay(timeout);
            return await Task.WhenAny(work, watchdog) == watchdog;
        }

        /// <summary>
        /// When terminalState is given, completion of either the work or terminalState counts as on
        /// time. RefreshDevicesAsync uses this by completing terminalState from the callback it
        /// hands the core. On timeout the token source is cancelled and true is returned.
        /// </summary>
        internal static async Task<bool> CancelOnWatchdogAsync(
            Task work,
            CancellationTokenSource cancellation,
            TimeSpan timeout,
            Task terminalState = null)
        {
            var fired = await DidWatchdogFireAsync(
                terminalState == null ? work : Task.WhenAny(work, terminalState),
                timeout);
            if (fired)
            {
                cancellation.Cancel();
            }

            return fired;
        }

        /// <summary>
        /// Each call installs its own token source in _deviceRefreshCts and cancels the source it
        /// replaced. Only the latest refresh for the current account generation may paint results.
        /// </summary>
        private async Task RefreshDevicesAsync()
        {
            var generation = _accountGeneration.Capture();
            var refreshCts = new CancellationTokenSource();
            var previousRefresh = Interlocked.Exchange(ref _deviceRefreshCts, refreshCts);
            var completionDetached = false;
            try
            {
                // A replaced source that its owner has already disposed is ignored.
                CancelSupersededDeviceRefresh(previousRefresh);
                // RunContinuationsAsynchronously stops the core's callback from running the
                // watchdog's continuation inline on the core's thread.
                var terminalState = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
                var core = RefreshDevicesCoreAsync(generation, refreshCts.Token, () =>
                {
                    terminalState.TrySetResult(null);
                });
                // On timeout, Error is shown only if this refresh still owns the result. The core
                // is then handed to an observer that disposes the source once the core ends.
                if (await CancelOnWatchdogAsync(core, refreshCts, DeviceRefreshWatchdogTimeout, terminalState.Task))
                {
                    if (OwnsDeviceRefreshResult(generation, refreshCts))
                    {
                        Telemetry.CaptureNotice(
                            "device-list refresh did not reach a terminal screen state within "
                                + $"{DeviceRefreshWatchdogTimeout.TotalSeconds:0}s (M09-F03 watchdog)",
                            "launcher",
                            new[] { "device-roster-refresh-watchdog-timeout" });
                        DiagLog.Warn("DEVICES", "device-list refresh watchdog fired — forcing Error state");
                        try
                        {
                            _devicesView.SetScreenState(DevicesScreenState.Error);
                        }
                        catch
                        {
                        }
                    }

                    // completionDetached keeps the finally block from disposing the source while
                    // the detached core may still be using its token.
                    _ = ObserveTimedOutDeviceRefreshAsync(core, refreshCts);
                    completionDetached = true;
                    return;
                }

                // The filter below swallows cancellation only when this refresh's own source was
                // cancelled, by a newer call or by the watchdog.
                await core;
            }
            catch (OperationCanceledException) when (refreshCts.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Any other fault goes to telemetry and diagnostics. The Error state is shown only
                // when this refresh still owns the result.
                Telemetry.CaptureError("device-list refresh faulted unexpectedly", ex);
                DiagLog.Warn("DEVICES", $"device-list refresh faulted: {ex.GetType().Name}: {ex.Message}");
                if (OwnsDeviceRefreshResult(generation, refreshCts))
                {
                    try
                    {
                        _devicesView.SetScreenState(DevicesScreenState.Error);
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                // The presence repaint runs only for a refresh that was not cancelled and still
                // owns its result. A refresh cut off by the watchdog or superseded by a newer call
                // skips it.
                var cancelled = refreshCts.IsCancellationRequested;
                try
                {
                    if (!cancelled && OwnsDeviceRefreshResult(generation, refreshCts))
                    {
                        RefreshPeerPresenceHonesty();
                    }
                }
                catch (Exception ex)
                {
                    DiagLog.Warn("DEVICES", $"peer presence repaint skipped: {ex.GetType().Name}: {ex.Message}");
                }

                if (!completionDetached)
                {
                    // CompareExchange clears the shared field only while it still points at this
                    // source, so a newer refresh's source is never cleared.
                    Interlocked.CompareExchange(ref _deviceRefreshCts, null, refreshCts);
                    refreshCts.Dispose();
                }
            }
        }

        /// <summary>
        /// The shared field is read with Volatile so a source swapped in on another thread is seen.
        /// </summary>
        private bool OwnsDeviceRefreshResult(long generation, CancellationTokenSource refreshCts)
            => ShouldApplyDeviceRefreshResult(
                _accountGeneration.IsCurrent(generation),
                refreshCts,
                Volatile.Read(ref _deviceRefreshCts));

        /// <summary>
        /// With two overlapping refreshes, the first one's source no longer matches the field after
        /// the second call's Exchange. The first therefore gets false even under the same account.
        /// </summary>
        internal static bool ShouldApplyDeviceRefreshResult(
            bool accountIsCurrent,
            CancellationTokenSource refreshOwner,
            CancellationTokenSource currentOwner)
            => accountIsCurrent && refreshOwner != null && ReferenceEquals(refreshOwner, currentOwner);

        internal static void CancelSupersededDeviceRefresh(CancellationTokenSource previousRefresh)
        {
            try
            {
                previousRefresh?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Awaits the timed-out core so its outcome is observed. Cancellation from this source is
        /// ignored and other faults go to telemetry. The finally block clears the shared field if
        /// it still holds this source, then disposes the source.
        /// </summary>
        private async Task ObserveTimedOutDeviceRefreshAsync(Task core, CancellationTokenSource refreshCts)
        {
            try
            {
                await core.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (refreshCts.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                Telemetry.CaptureError("device-list refresh faulted after the watchdog deadline", ex);
            }
            finally
            {
                Interlocked.CompareExchange(ref _deviceRefreshCts, null, refreshCts);
                refreshCts.Dispose();
            }
        }
    }
}
