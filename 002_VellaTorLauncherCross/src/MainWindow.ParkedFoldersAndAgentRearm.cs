/*
 * Keeps synced folders safe when their local root or their access goes away, and keeps each
 * folder's sync agent and the remote-access listener running. Root probes feed ReconcileRootFlags,
 * which notes when a root first goes missing in _rootMissingSinceUtc and parks the folder only
 * after RootMaterializationPolicy allows it. Access revocation and a voluntary leave both go
 * through ParkConfirmedGoneFolder, but they paint different attention rows, and a recorded leave
 * wins over a later revoke. Agent restarts from periodic supervision, the exit re-arm loop and
 * deferred starts pass eligibility and supervisor checks before calling
 * StartAgentsForDiscoveredFolders. A missing token sends the start down an async path that checks
 * the account generation and start epoch again. State such as _folders is changed on the UI
 * thread, and background work posts back through Dispatcher.UIThread.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Parks a folder whose established root went missing. It sets and persists RootMissingParked,
    /// stops the folder's agent and paints the attention row. Blank ids and folders this device is
    /// excluded from return at once, so an excluded folder is neither flagged nor stopped here.
    /// </summary>
    private void ParkRootMissingFolder(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId) || IsFolderExcludedFromThisDevice(folderId))
        {
            return;
        }

        int index = _folders.FindIndex(folder => string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        // The flag change, SaveSettings, log and telemetry happen only on the first transition. A
        // repeat call for an already-parked entry, or for an id not in _folders, skips them but
        // still stops the agent and may repaint.
        if (index >= 0 && !_folders[index].RootMissingParked)
        {
            _folders[index] = _folders[index] with { RootMissingParked = true };
            SaveSettings();
            DiagLog.Warn(
                "FOLDER",
                $"local root for folder {folderId} was deleted outside the app; parked — " +
                "it will not be recreated or re-downloaded until the user re-adds it");
            Telemetry.CaptureNotice(
                "A synced folder's local root was deleted outside the app; the folder was parked instead of being silently recreated and re-downloaded.",
                "launcher-sync",
                new[] { "launcher-root-missing-parked" });
        }

        // Stop the folder's agent off the UI thread.
        var runner = _folderRunner;
        // The runner is copied into a local before Task.Run, so the worker stops the agent on the
        // instance that was current at park time. Exceptions are swallowed because the discarded
        // task has no observer.
        _ = Task.Run(() =>
        {
            try
            {
                runner.StopProcessForFolder(folderId);
            }
            catch
            {
                // Never crash this worker.
            }
        });

        FolderViewModel? folder = _folderViewModels.FirstOrDefault(model =>
            string.Equals(model.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        // True is passed here whether or not the entry was found. The policy then decides from the
        // row's paused state whether the root-missing paint applies.
        if (folder is not null && RootMaterializationPolicy.ShouldPaintRootMissingRow(
                true,
                folder.IsPaused))
        {
            PaintRootMissing(folder);
        }
    }

    /// <summary>
    /// Parks a folder after the server reports that its owner revoked access. A leave already
    /// recorded for the folder takes priority and is replayed instead, so the row keeps its leave
    /// presentation.
    /// </summary>
    private void ParkAccessRevokedFolder(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }

        if (_folders.Any(folder => string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase) &&
            folder.AccessRemovalReason == FolderAccessRemovalReason.LeftByCurrentUser))
        {
            // A server "gone" can arrive after Leave has already retained the row.
            // It must not cancel the user's voluntary-access stop or replay Recover.
            ParkFolderLeftByCurrentUser(folderId);
            return;
        }

        // This is read before ParkConfirmedGoneFolder runs. A repeated revoke for a folder already
        // in the gone map still parks and repaints, but skips the diagnostic log, user log line
        // and telemetry.
        bool alreadyConfirmed = _folderGoneParkedUntilUtc.ContainsKey(folderId);
        ParkConfirmedGoneFolder(folderId);

        FolderViewModel? folder = _folderViewModels.FirstOrDefault(model =>
            string.Equals(model.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        if (folder is not null)
        {
            PaintAccessRevoked(folder);
        }

        if (alreadyConfirmed)
        {
            return;
        }

        DiagLog.Warn(
            "DEVICES",
            $"access to shared folder '{folderId}' was revoked by its owner; parked — " +
            "its local path is NOT re-pointed at any folder of this account");
        AppendUserLog(Loc.T("Main_LogShareAccessRevoked"));
        Telemetry.CaptureNotice(
            "A shared folder's access was revoked by its owner; the folder was parked with its original binding instead of being re-pointed at this account's own folder.",
            "launcher-sync",
            new[] { "launcher-share-access-revoked" });
    }

    /// <summary>
    /// Records that the current user left a shared folder. It marks the entry LeftByCurrentUser,
    /// clears Paused, drops the stored resting state, parks it as gone and paints the leave row.
    /// Settings are saved only when the entry or the resting-state map actually changed.
    /// </summary>
    private void ParkFolderLeftByCurrentUser(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }

        int entryIndex = _folders.FindIndex(folder => string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        bool alreadyLeftLocally = entryIndex >= 0 &&
            _folders[entryIndex].AccessRemovalReason == FolderAccessRemovalReason.LeftByCurrentUser;
        // The resting state is removed even when the entry was already marked as left. A
        // successful removal alone is enough to trigger a save.
        bool restingStateChanged = _folderRestingStates.Remove(folderId);
        if (entryIndex >= 0 && !alreadyLeftLocally)
        {
            _folders[entryIndex] = _folders[entryIndex] with
            {
                AccessRemovalReason = FolderAccessRemovalReason.LeftByCurrentUser,
                // Leave is itself a definitive local stop. Do not leave a stale
                // in-flight Pause/Resume flag from the click-to-settle interval
                // to hide the retained row's Recover action.
                Paused = false,
            };
        }
        if ((entryIndex >= 0 && !alreadyLeftLocally) || restingStateChanged)
        {
            SaveSettings();
        }

        // This is captured before ParkConfirmedGoneFolder. Together with alreadyLeftLocally it
        // decides whether this call is a pure repeat whose notices should be suppressed.
        bool alreadyConfirmedGone = _folderGoneParkedUntilUtc.ContainsKey(folderId);
        // Leaving daemon entitlement is still a confirmed "gone" fact for stopping
        // generic watchers; the subsequent access-left paint takes precedence
        // over the gone resting state and pins the distinct attention row.
        ParkConfirmedGoneFolder(folderId);

        FolderViewModel? folder = _folderViewModels.FirstOrDefault(folder => string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        if (folder is not null)
        {
            PaintAccessLeft(folder);
        }
        // Both flags must have been true before this call to stay silent. For example, a first
        // leave, or a leave for a folder the gone sweep had not parked, still logs and sends
        // telemetry.
        if (alreadyLeftLocally && alreadyConfirmedGone)
        {
            return;
        }

        AppendUserLog(Loc.T("Main_LogFolderLeft"));
        Telemetry.CaptureNotice(
            "The current member left a shared folder; syncing stopped and local files were retained.",
            "launcher-sync",
            new[] { "launcher-share-left-by-current-user" });
    }

    /// <summary>
    /// Undoes a recorded access removal. Unknown ids and entries whose reason is already None
    /// return without touching the runner or saving. Otherwise the reason is reset, the runner is
    /// told the folder is no longer access-parked, and settings are saved.
    /// </summary>
    private void ClearFolderAccessRemovalReason(string folderId)
    {
        int index = _folders.FindIndex(folder => string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        if (index < 0 || _folders[index].AccessRemovalReason == FolderAccessRemovalReason.None)
        {
            return;
        }
        _folders[index] = _folders[index] with { AccessRemovalReason = FolderAccessRemovalReason.None };
        _folderRunner.SetAccessParked(folderId, false);
        SaveSettings();
    }

    /// <summary>
    /// Paints a revoked share inside one deferred-notification batch. The sync state is Error, but
    /// the diagnosis is overridden with the localized revoked reason and a NoLongerShared action
    /// state. The row stays sticky rather than being blanked.
    /// </summary>
    private void PaintAccessRevoked(FolderViewModel vm)
    {
        using (vm.DeferNotifications())
        {
            // The folder is still on disk. That is a real fact the user must be
            // able to see here, not a reason to blank the card.
            vm.IsOwner = false;
            vm.IsShared = true;
            DisableStaleFolderAccess(vm);
            FolderPresentationReducer.SetState(vm, FolderSyncState.Error);
            vm.StatusColor = "#FFB347";
            vm.AttentionIsSticky = true;
            ApplyCanonicalFolderDiagnosis(
                vm,
                FolderRowKind.RestingUnchanged,
                overrideMessage: null,
                overrideReason: Loc.T("Dash_Attention_AccessRevoked"),
                overrideActionState: FolderSyncState.NoLongerShared,
                localCondition: FolderStatusLocalCondition.AccessRevoked);
        }
    }

    /// <summary>
    /// Paints a folder the user left. Unlike the revoked paint, the state itself is NoLongerShared
    /// and no reason or action override is given. The VoluntaryLeave local condition alone lets the
    /// diagnosis tell the two cases apart.
    /// </summary>
    private void PaintAccessLeft(FolderViewModel vm)
    {
        using (vm.DeferNotifications())
        {
            // Voluntary access removal is not a permissions problem, so do
            // not borrow the "ask the owner" contract. The only safe action
            // is to recover the folder's saved setup.
            vm.IsOwner = false;
            vm.IsShared = true;
            DisableStaleFolderAccess(vm);
            FolderPresentationReducer.SetState(vm, FolderSyncState.NoLongerShared);
            vm.StatusColor = "#FFB347";
            vm.AttentionIsSticky = true;
            ApplyCanonicalFolderDiagnosis(
                vm,
                FolderRowKind.RestingUnchanged,
                overrideMessage: null,
                overrideReason: null,
                overrideActionState: null,
                localCondition: FolderStatusLocalCondition.VoluntaryLeave);
        }
    }

    /// <summary>
    /// Excluded folders are handed to TryPaintExcludedFolder, and when it reports that it painted
    /// them, the root-missing paint is skipped.
    /// </summary>
    private void PaintRootMissing(FolderViewModel vm)
    {
        if (TryPaintExcludedFolder(vm))
        {
            return;
        }
        using (vm.DeferNotifications())
        {
            FolderPresentationReducer.SetState(vm, FolderSyncState.Error);
            vm.StatusColor = "#FFB347";
            vm.AttentionIsSticky = true;
            ApplyCanonicalFolderDiagnosis(
                vm,
                FolderRowKind.RootMissing,
                overrideMessage: null,
                overrideReason: null,
                overrideActionState: null,
                localCondition: FolderStatusLocalCondition.None);
        }
    }

    /// <summary>
    /// Decides whether this device has opted out of syncing the folder. A subscription snapshot
    /// entry for this device's id wins, and Enabled false means excluded. Without such an entry, it
    /// falls back to the runner's subscription-disabled flag or a stored resting-state token that
    /// maps to NotSyncedHere.
    /// </summary>
    private bool IsFolderExcludedFromThisDevice(string folderId)
    {
        _folderSubscriptionSnapshots.TryGetValue(folderId, out FolderSubscriptions? subscriptions);
        FolderSubDevice? device = subscriptions?.Devices.FirstOrDefault(device =>
            string.Equals(device.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase));
        // Decide this device's own bit from its own fresh server entry, or else from
        // the runner's disabled flag and the persisted resting state.
        return device is not null
            ? !device.Enabled
            : _folderRunner.IsSubscriptionDisabled(folderId) ||
                (_folderRestingStates.TryGetValue(folderId, out var restingState) &&
                    RestingStateFromToken(restingState).GetValueOrDefault() == FolderSyncState.NotSyncedHere);
    }

    /// <summary>
    /// Synchronous variant that checks every configured root with Directory.Exists on the calling
    /// thread.
    /// </summary>
    private void ReconcileRootFlags()
    {
        ReconcileRootFlags(observedRoots: null);
    }

    /// <summary>
    /// Probes each distinct configured root concurrently, then applies the results through
    /// ReconcileRootFlags on the UI thread. Each probe has a two-second timeout whose result counts
    /// as readable, so a slow disk does not start a missing-root clock.
    /// </summary>
    private async Task ReconcileRootFlagsAsync()
    {
        // The account generation is captured before any await. Probe results started under one
        // account are then dropped if the account changed before they finish.
        long generation = _accountGeneration.Capture();
        Func<string[]> collectPaths = () =>
            _folders
                .Where(folder => !string.IsNullOrWhiteSpace(folder.LocalPath) &&
                    !IsInternalVellatorPath(folder.LocalPath))
                .Select(folder => folder.LocalPath)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        // _folders is only read on the UI thread. The collector runs directly when already there
        // and is marshalled otherwise.
        string[] pathsWithContent = Dispatcher.UIThread.CheckAccess()
            ? collectPaths()
            : await Dispatcher.UIThread.InvokeAsync(collectPaths);
        if (pathsWithContent.Length == 0 || _isClosing || !_accountGeneration.IsCurrent(generation))
        {
            return;
        }

        (string Path, FolderPathProbeOutcome<bool> Outcome)[] results = await Task.WhenAll(
            pathsWithContent.Select(async path => (
                path,
                await FolderPathAccessProbe.Shared.RunAsync(
                    path,
                    FolderPathAccessProbe.ProbeDirectoryReadability,
                    timeout: TimeSpan.FromSeconds(2),
                    timeoutResult: true,
                    reason: "dir-readability")
                    .ConfigureAwait(false)))).ConfigureAwait(false);
        // Closing and the generation are checked again here because the probes awaited in between.
        // Either may have changed while the disks were being read.
        Action applyResults = () =>
        {
            if (_isClosing || !_accountGeneration.IsCurrent(generation))
            {
                return;
            }
            // Only probed paths are keys here. ReconcileRootFlags skips any folder whose path is
            // absent, such as one added while the probes ran.
            var observedRoots = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach ((string path, FolderPathProbeOutcome<bool> outcome) in results)
            {
                observedRoots[path] = outcome.Result;
            }
            // Reconcile roots against the probe results instead of letting the
            // single-path API start another blocking read from the UI thread.
            ReconcileRootFlags(observedRoots);
        };
        if (Dispatcher.UIThread.CheckAccess())
        {
            applyResults();
        }
        else
        {
            await Dispatcher.UIThread.InvokeAsync(applyResults);
        }
    }

    /// <summary>
    /// Compares each folder's root presence with its flags. For an established, unparked folder, a
    /// missing root starts a clock on the first pass, and on later passes the policy may park it.
    /// For any other folder, a present root marks it established and unparked. Flag changes are
    /// saved once, and parking runs after the loop.
    /// </summary>
    private void ReconcileRootFlags(IReadOnlyDictionary<string, bool>? observedRoots)
    {
        var changed = false;
        DateTimeOffset nowUtc = DateTimeOffset.UtcNow;
        List<string>? parkNow = null;
        for (var index = 0; index < _folders.Count; index++)
        {
            FolderEntry folder = _folders[index];
            if (string.IsNullOrWhiteSpace(folder.LocalPath) || IsInternalVellatorPath(folder.LocalPath))
            {
                continue;
            }

            // With probe results, unprobed folders keep their current flags and clock. Without
            // them, every folder is checked on disk.
            if (observedRoots is not null && !observedRoots.ContainsKey(folder.LocalPath))
            {
                continue;
            }

            bool rootExists = observedRoots is null
                ? Directory.Exists(folder.LocalPath)
                : observedRoots[folder.LocalPath];

            if (rootExists)
            {
                // Seeing the root again cancels any pending grace, so a later vanish starts a
                // fresh clock.
                _rootMissingSinceUtc.Remove(folder.FolderId);
            }

            if (folder.RootEstablished && !folder.RootMissingParked)
            {
                if (!rootExists)
                {
                    // The first missing observation only records the time. Parking needs a later
                    // pass, where the elapsed time is measured against this stamp. For example,
                    // missing first at 10:00 and still missing at 10:02 gives two minutes to
                    // ShouldParkMissingRoot.
                    if (!_rootMissingSinceUtc.TryGetValue(folder.FolderId, out DateTimeOffset missingSince))
                    {
                        _rootMissingSinceUtc[folder.FolderId] = nowUtc;
                    }
                    else if (RootMaterializationPolicy.ShouldParkMissingRoot(
                        RootMaterializationPolicy.Decide(rootExists, folder.RootEstablished, folder.RootMissingParked),
                        nowUtc - missingSince,
                        folder.AccessRemovalReason != FolderAccessRemovalReason.None,
                        IsFolderExcludedFromThisDevice(folder.FolderId)))
                    {
                        (parkNow ??= new List<string>()).Add(folder.FolderId);
                    }
                }
            }
            else if (rootExists)
            {
                // A parked root that reappears is logged as recovered. A root never established
                // before is simply marked established on its first sighting.
                if (folder.RootMissingParked)
                {
                    DiagLog.Ok("FOLDER", $"local root for folder {folder.FolderId} is back on disk; resuming normal supervision");
                }

                // This one assignment both establishes a new root and unparks a returned one.
                // changed then ensures a single SaveSettings after the loop.
                _folders[index] = folder with { RootEstablished = true, RootMissingParked = false };
                changed = true;
            }
        }

        if (changed)
        {
            SaveSettings();
        }

        // Park only after the grace period elapsed across consecutive probes; a probe
        // that sees the root again cancels the pending grace, so the folder is not
        // stopped by a transient vanish.
        if (parkNow is null)
        {
            return;
        }

        // Each folder's grace stamp is removed before parking, so if the root later returns and
        // vanishes again, timing restarts from zero. Off the UI thread, parking is posted and
        // skipped if the window began closing by then.
        foreach (string folderId in parkNow)
        {
            _rootMissingSinceUtc.Remove(folderId);
            if (Dispatcher.UIThread.CheckAccess())
            {
                ParkRootMissingFolder(folderId);
            }
            else
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (!_isClosing)
                    {
                        ParkRootMissingFolder(folderId);
                    }
                });
            }
        }
    }

    /// <summary>
    /// Resumes a folder that the gone sweep parked and that is now reachable. Only ids actually
    /// removed from _folderGoneParkedUntilUtc continue. The gone-notice gate is re-armed so a
    /// future loss can notify again, and the runner's access-park flag is cleared.
    /// </summary>
    private void UnparkRecoveredFolder(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }

        // Only an entry the gone sweep actually parked restarts supervision: a fresh
        // admission already has its own subscription and its own agent decision path.
        if (!_folderGoneParkedUntilUtc.TryRemove(folderId, out _))
        {
            return;
        }

        _folderGoneNoticeGate.Rearm(folderId);
        _folderRunner.SetAccessParked(folderId, false);
        DiagLog.Ok("FOLDER", $"folder {folderId} is reachable again; resuming its agent and normal polling");
    }

    /// <summary>
    /// Periodic check for one row's agent. Blocked identity and paths listed in
    /// _tccBlockedFolderPaths are skipped. A running agent resets the supervisor. A missing agent
    /// invalidates the row's status, waits out startup work, then asks the supervisor whether to
    /// notify and whether to restart with a token for the current server.
    /// </summary>
    private void SuperviseFolderAgent(FolderViewModel vm)
    {
        if (_deviceIdentityBlocked)
        {
            // A fresh agent started here would use a rejected device identity.
            return;
        }
        FolderEntry? folderEntry = _folders.FirstOrDefault(f =>
            string.Equals(f.FolderId, vm.FolderId, StringComparison.OrdinalIgnoreCase));
        if (folderEntry is not null && _tccBlockedFolderPaths.Contains(folderEntry.LocalPath))
        {
            return;
        }
        if (_folderRunner.IsRunningFor(vm.FolderId))
        {
            // Reporting a running agent resets the supervisor's missing-time clock for this
            // folder.
            _agentSupervisor.Evaluate(vm.FolderId, agentRunning: true, now: DateTimeOffset.UtcNow);
            return;
        }

        // Status is invalidated before the startup check, so the row reflects the missing agent
        // even when the restart is deferred.
        InvalidateStructuredFolderStatus(vm.FolderId);
        RefreshStructuredSyncStatus();

        // Startup ownership can delay watchers and new admissions. A missing agent in the
        // same interval is a scheduler artifact, not a crash. [FOLDER-STARTUP-LIFECYCLE-OWNERSHIP]
        if ((_discoveredFolderStartTask is not null && !_discoveredFolderStartTask.IsCompleted) ||
            (_startupFolderPreparation is not null && !_startupFolderPreparation.IsCompleted))
        {
            return;
        }

        AgentSupervisorDecision decision = _agentSupervisor.Evaluate(
            vm.FolderId,
            agentRunning: false,
            now: DateTimeOffset.UtcNow);
        // Telemetry is suppressed while the user has stopped sync. The restart decision below is
        // still reached and refused separately.
        if (decision.ShouldNotify && !_syncStoppedByUser)
        {
            Telemetry.CaptureNotice(
                $"Folder has had no agent process for {decision.MissingFor.TotalMinutes:0} min despite {decision.Attempt} re-arm attempt(s), while the server reports it shared and this device enabled.",
                "launcher-sync",
                new[] { "launcher-agent-not-running" });
        }
        if (decision.Action != AgentSupervisorAction.Restart)
        {
            return;
        }
        // A sync stopped by the user must not be re-armed by this decision engine.
        if (ColdStartRefusedByUserStop(!_folderRunner.IsRunning, _syncStoppedByUser))
        {
            DiagLog.Step(
                "AGENT",
                $"folder {vm.FolderId} has no owning agent; not re-arming — sync is stopped");
            return;
        }
        const string Service = "AGENT";
        DiagLog.Step(Service, $"folder {vm.FolderId} has no owning agent -> re-arm attempt {decision.Attempt}");
        // With a server URL, the token is the relay-specific account token. With none, it falls
        // back to the stored session's access token.
        string apiServerUrl = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        string? sessionToken = string.IsNullOrWhiteSpace(apiServerUrl)
            ? _auth.ReadAccountSession()?.AccessToken
            : _auth.GetAccountAccessTokenForRelay(apiServerUrl);
        // Without a token, a live session and a URL send the start down the async fresh-token
        // path. Otherwise the attempt is only logged.
        if (string.IsNullOrWhiteSpace(sessionToken))
        {
            if (_auth.HasLiveAccountSession() && !string.IsNullOrWhiteSpace(apiServerUrl))
            {
                QueueSingleFolderAgentStartWithFreshSession(vm.FolderId, apiServerUrl);
            }
            else
            {
                DiagLog.Warn("AGENT", $"cannot re-arm folder {vm.FolderId}: this device has no account session");
            }
            return;
        }

        StartAgentsForDiscoveredFolders(sessionToken, vm.FolderId);
    }

    /// <summary>
    /// Restart loop for an agent that exited: first attempt after 2s, then every 5s.
    /// </summary>
    private void QueueFolderAgentRearm(string folderId)
    {
        // Adding to _agentRearmLoops keeps one loop per folder. A second exit report while a loop
        // is active returns here.
        if (_isClosing || string.IsNullOrWhiteSpace(folderId) || !_agentRearmLoops.Add(folderId))
        {
            return;
        }

        _ = RearmExitedFolderLoopAsync(folderId);
    }

    /// <summary>
    /// Polls TryRearmExitedFolder on the UI thread until it returns false or the window closes. The
    /// first check is after two seconds and later ones every five, for example at about 2s, 7s and
    /// 12s after the exit.
    /// </summary>
    private async Task RearmExitedFolderLoopAsync(string folderId)
    {
        TimeSpan delay = TimeSpan.FromSeconds(2);
        try
        {
            while (!_isClosing)
            {
                await Task.Delay(delay);
                if (_isClosing)
                {
                    return;
                }

                bool wantsRearm = await Dispatcher.UIThread.InvokeAsync(() => TryRearmExitedFolder(folderId));
                if (!wantsRearm)
                {
                    return;
                }
                delay = TimeSpan.FromSeconds(5);
            }
        }
        catch (Exception exception) when (exception is TaskCanceledException or ObjectDisposedException)
        {
            // Window teardown.
        }
        finally
        {
            // The folder leaves the loop set so a future exit can start a new loop. Removal is
            // done on the UI thread because the continuation may resume elsewhere. It is skipped
            // once closing.
            if (!_isClosing)
            {
                if (Dispatcher.UIThread.CheckAccess())
                {
                    _agentRearmLoops.Remove(folderId);
                }
                else
                {
                    Dispatcher.UIThread.Post(() => _agentRearmLoops.Remove(folderId));
                }
            }
        }
    }

    /// <summary>
    /// Restart of an exited agent, gated on the stored resting state.
    /// Returns whether the decision engine still wants a re-arm attempt.
    /// </summary>
    private bool TryRearmExitedFolder(string folderId)
    {
        if (_deviceIdentityBlocked || HasRootBindingRefusal(folderId))
        {
            return false;
        }
        FolderEntry? folder = _folders.FirstOrDefault(folder => string.Equals(
            folder.FolderId,
            folderId,
            StringComparison.OrdinalIgnoreCase));
        FolderViewModel? rowModel = _folderViewModels.FirstOrDefault(vm => string.Equals(
            vm.FolderId,
            folderId,
            StringComparison.OrdinalIgnoreCase));
        // A folder with no stored resting state yields null here, which the eligibility check
        // treats as eligible.
        _folderRestingStates.TryGetValue(folderId, out string? restingState);
        // Evaluate the FULL eligibility gate BEFORE deciding the agent is running:
        // a paused/excluded folder must not look benignly running while forever suppressed.
        if (!ShouldLocallySuperviseAgent(
            isClosing: _isClosing,
            syncStoppedByUser: _syncStoppedByUser,
            folderConfigured: folder is not null,
            entryPaused: folder?.Paused ?? false,
            runnerPaused: _folderRunner.IsPaused(folderId),
            accessParked: _folderRunner.IsAccessParked(folderId),
            subscriptionDisabled: _folderRunner.IsSubscriptionDisabled(folderId),
            rootMissingParked: folder?.RootMissingParked ?? false,
            rootOverlapBlocked: rowModel?.IsRootOverlapBlocked ?? false,
            restingState: restingState))
        {
            // Forgetting drops the supervisor's attempt history, so if the folder becomes eligible
            // again it starts with a fresh count.
            _agentSupervisor.Forget(folderId);
            return false;
        }
        if (_folderRunner.IsRunningFor(folderId))
        {
            // A genuinely running, eligible agent means the missing-process diagnosis
            // was stale; resetting the decision clock is exactly right here.
            _agentSupervisor.Evaluate(folderId, agentRunning: true, now: DateTimeOffset.UtcNow);
            return false;
        }

        // Clear the cached status of this folder so it is judged against fresh status.
        _structuredFolders.Remove(folderId);
        _lastStatusByFolder.Remove(folderId);
        _agentUiStatusOrderingBeforeGap.Remove(folderId);
        _statusEnvelopeStateByFolder.Remove(folderId);
        _lastFolderRowKindByFolder.Remove(folderId);
        _lastLegacyStatusByFolder.Remove(folderId);
        _lastStatusReceivedUtcByFolder.Remove(folderId);
        RefreshStructuredSyncStatus();

        AgentSupervisorDecision decision = _agentSupervisor.Evaluate(
            folderId,
            agentRunning: false,
            now: DateTimeOffset.UtcNow);
        if (decision.ShouldNotify)
        {
            Telemetry.CaptureNotice(
                $"Folder has had no agent process for {decision.MissingFor.TotalMinutes:0} min despite {decision.Attempt} local re-arm attempt(s).",
                "launcher-sync",
                new[] { "launcher-local-agent-not-running" });
        }

        // A decision other than Restart means "ask again shortly", not "stop retrying";
        // only Restart re-arms.
        if (decision.Action == AgentSupervisorAction.Restart)
        {
            const string Service = "AGENT";
            DiagLog.Step(Service, $"folder {folderId} exited -> local re-arm attempt {decision.Attempt}");
            StartSingleFolderAgent(folderId, "local re-arm");
        }
        return true;
    }

    /// <summary>
    /// Starts a folder's deferred agent when none is running and the folder
    /// still passes the local supervision gate.
    /// </summary>
    private void StartDeferredFolderAgent(string folderId)
    {
        if (_deviceIdentityBlocked || HasRootBindingRefusal(folderId))
        {
            return;
        }

        if (_folderRunner.IsRunningFor(folderId))
        {
            return;
        }

        FolderEntry? folder = _folders.FirstOrDefault(folder => string.Equals(
            folder.FolderId,
            folderId,
            StringComparison.OrdinalIgnoreCase));
        FolderViewModel? rowModel = _folderViewModels.FirstOrDefault(vm => string.Equals(
            vm.FolderId,
            folderId,
            StringComparison.OrdinalIgnoreCase));
        _folderRestingStates.TryGetValue(folderId, out string? wakeRestingState);
        if (!ShouldLocallySuperviseAgent(
            isClosing: _isClosing,
            syncStoppedByUser: _syncStoppedByUser,
            folderConfigured: folder is not null,
            entryPaused: folder?.Paused ?? false,
            runnerPaused: _folderRunner.IsPaused(folderId),
            accessParked: _folderRunner.IsAccessParked(folderId),
            subscriptionDisabled: _folderRunner.IsSubscriptionDisabled(folderId),
            rootMissingParked: folder?.RootMissingParked ?? false,
            rootOverlapBlocked: rowModel?.IsRootOverlapBlocked ?? false,
            restingState: wakeRestingState))
        {
            return;
        }

        DiagLog.Step(
            "AGENT",
            $"folder {folderId} lock probe clear -> starting deferred agent");
        StartSingleFolderAgent(folderId, "deferred start");
    }

    /// <summary>
    /// Pure predicate shared by the supervisor, deferred start, and crash-backoff paths:
    /// does one folder still deserve this device's own local sync loop? Account sweeps
    /// prove only the account is active: selection, peer transfers, access/root
    /// ownership, and a persisted local server-stop must all remain explicit.
    /// </summary>
    internal static bool ShouldLocallySuperviseAgent(
        bool isClosing,
        bool syncStoppedByUser,
        bool folderConfigured,
        bool entryPaused,
        bool runnerPaused,
        bool accessParked,
        bool subscriptionDisabled,
        bool rootMissingParked,
        bool rootOverlapBlocked,
        string? restingState)
    {
        if (isClosing || syncStoppedByUser || !folderConfigured ||
            entryPaused || runnerPaused || accessParked ||
            subscriptionDisabled || rootMissingParked || rootOverlapBlocked)
        {
            return false;
        }

        return restingState is not "not-synced-here" and not "no-longer-shared";
    }

    /// <summary>
    /// Starts one folder's agent through StartAgentsForDiscoveredFolders. It refuses while the
    /// identity is blocked, when the entry has any access removal reason, or when the server box is
    /// empty. Without a relay token but with a live session, it defers to the fresh-token path.
    /// </summary>
    private void StartSingleFolderAgent(string folderId, string label = "local re-arm")
    {
        if (_deviceIdentityBlocked)
        {
            // Never start a sync agent with the device identity that just became
            // invalid; the re-registration re-arms agents once the new identity lands.
            return;
        }
        if (_folders.Any(folder => string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase) &&
            folder.AccessRemovalReason != FolderAccessRemovalReason.None))
        {
            return;
        }
        string? serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            return;
        }

        string apiServerUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
        string? sessionToken = _auth.GetAccountAccessTokenForRelay(apiServerUrl);
        if (string.IsNullOrWhiteSpace(sessionToken))
        {
            if (_auth.HasLiveAccountSession())
            {
                QueueSingleFolderAgentStartWithFreshSession(folderId, apiServerUrl);
            }
            return;
        }

        if (!int.TryParse(_settingsView.CommittedPollSeconds.Trim(), out int pollSeconds) || pollSeconds <= 0)
        {
            pollSeconds = 3;
        }

        StartAgentsForDiscoveredFolders(sessionToken, folderId);
    }

    /// <summary>
    /// _pendingSingleFolderAgentRefreshes keeps one token refresh per folder in flight. The
    /// generation and start epoch are captured now, so the async result can be discarded if either
    /// moves on.
    /// </summary>
    private void QueueSingleFolderAgentStartWithFreshSession(string folderId, string apiServerUrl)
    {
        if (_isClosing ||
            _signOutInProgress ||
            _syncStoppedByUser ||
            !_pendingSingleFolderAgentRefreshes.Add(folderId))
        {
            return;
        }

        long generation = _accountGeneration.Capture();
        long epoch = Volatile.Read(ref _agentStartRequestEpoch);
        _ = ResolveSingleFolderAgentStartAsync(folderId, apiServerUrl, generation, epoch);
    }

    /// <summary>
    /// Waits for a fresh token, then starts the agent only if the window is open, no sign-out or
    /// user stop happened, the account generation is unchanged and no newer start request bumped
    /// the epoch. Failures log only the exception type. The pending mark is always removed so a
    /// later request can retry.
    /// </summary>
    private async Task ResolveSingleFolderAgentStartAsync(
        string folderId,
        string apiServerUrl,
        long generation,
        long startEpoch)
    {
        try
        {
            string? freshToken = await _auth.ResolveFreshAccountAccessTokenAsync(
                apiServerUrl,
                BuildSessionCandidateFolders());
            if (_isClosing ||
                _signOutInProgress ||
                _syncStoppedByUser ||
                !_accountGeneration.IsCurrent(generation) ||
                startEpoch != Volatile.Read(ref _agentStartRequestEpoch) ||
                string.IsNullOrWhiteSpace(freshToken))
            {
                return;
            }
            StartAgentsForDiscoveredFolders(freshToken, folderId);
        }
        catch (Exception exception)
        {
            DiagLog.Warn("AGENT", $"single-folder token recovery failed: {exception.GetType().Name}");
        }
        finally
        {
            _pendingSingleFolderAgentRefreshes.Remove(folderId);
        }
    }

    /// <summary>
    /// The exit callback may arrive off the UI thread. Restart supervision is posted and re-checks
    /// closing, sign-out and the remote-access setting at run time.
    /// </summary>
    private void OnRemoteAccessListenerExitedUnexpectedly(
        RemoteBrowseListenerStatus status)
    {
        if (_isClosing)
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (_isClosing || _signOutInProgress || !_remoteAccessEnabled)
            {
                return;
            }

            SuperviseRemoteAccessListener();
        });
    }

    /// <summary>
    /// Keeps the shared-folder browse service running while signed in with browse allowed and
    /// folders configured. Any blocker stops it, including enabled remote access, which excludes
    /// it. A missing URL or token returns without stopping, so a later pass can retry.
    /// </summary>
    private void SuperviseSharedFolderBrowse()
    {
        // These due-checks run on every pass, before any early return.
        RefreshFolderBrowsePlainIfDue();
        RestateFoldersOffIfDue();

        if (_isClosing ||
            _signOutInProgress ||
            !IsSignedIn ||
            _remoteAccessEnabled ||
            !_allowSharedFolderBrowse ||
            _folders.Count == 0 ||
            _syncStoppedByUser ||
            UploadLedgerStartup.BlocksFolderAgents)
        {
            _sharedFolderBrowse.Stop();
            return;
        }

        string serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim();
        if (serverUrl.Length == 0)
        {
            return;
        }

        string? serverToken = _auth.GetAccountAccessTokenForRelay(
            RelayEndpointResolver.ResolveApiBaseUrl(serverUrl));
        if (string.IsNullOrWhiteSpace(serverToken))
        {
            // No usable token right now (transient): do NOT stop; a later pass retries.
            return;
        }

        _sharedFolderBrowse.Ensure(
            serverUrl,
            _deviceId,
            serverToken,
            _auth.AccountSessionPath,
            message => LogRemoteAccess(message));
    }

    /// <summary>
    /// Applies the agent supervisor pattern to the remote-access listener under the key
    /// "remote-listen". When remote access is off or the user is signed out, its history is
    /// forgotten. A running listener resets the clock. A start in flight or blocked by the upload
    /// ledger returns before evaluation, so no restart attempt is counted.
    /// </summary>
    private void SuperviseRemoteAccessListener()
    {
        if (_isClosing ||
            _signOutInProgress ||
            !IsSignedIn ||
            !_remoteAccessEnabled)
        {
            _remoteAccessSupervisor.Forget("remote-listen");
            return;
        }

        if (_remoteAccess.IsRunning)
        {
            _remoteAccessSupervisor.Evaluate(
                "remote-listen",
                agentRunning: true,
                now: DateTimeOffset.UtcNow);
            return;
        }

        if (_remoteAccess.IsStartInFlight ||
            UploadLedgerStartup.BlocksFolderAgents)
        {
            return;
        }

        AgentSupervisorDecision decision = _remoteAccessSupervisor.Evaluate(
            "remote-listen",
            agentRunning: false,
            now: DateTimeOffset.UtcNow);
        if (decision.ShouldNotify)
        {
            LogRemoteAccess(
                "Remote access listener stopped unexpectedly; attempting automatic recovery.");
            Telemetry.CaptureNotice(
                $"Remote access listener remained stopped for {decision.MissingFor.TotalMinutes:0} min despite {decision.Attempt} restart attempt(s).",
                "remote-access",
                ["remote-listen-not-running"]);
        }

        if (decision.Action == AgentSupervisorAction.Restart)
        {
            const string service = "REMOTE";
            DiagLog.Step(service, $"supervising remote-listen -> restart attempt {decision.Attempt}");
            StartRemoteAccessListener(forceRestart: true);
        }
    }
}
