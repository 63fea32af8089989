/*
 * Resumes folder sync agents on launch through a chain of guarded steps: device identity, session
 * refresh, Mac custody recovery, the remote access listener, token acquisition, cloud folder
 * listing, readability probes and session preparation. The account generation and start epoch are
 * captured once, and StillCurrent re-checks both after each await, so a superseded run returns
 * false instead of acting on stale state. The _startupFolderPreparation and
 * _discoveredFolderStartTask fields are shared with other starts and keep seeding from
 * overlapping. The retry-storage click handler resends a join approval only when its stored
 * request id still matches the pending join request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    // Serialized startup (or discovered-folder) seeding starts resumable agents.
    private async Task<bool> StartFoldersAndResumeAgentsAsync(string passphrase, bool forceSessionRefresh)
    {
        // StillCurrent is false once the account generation changes or another start request bumps
        // _agentStartRequestEpoch, so an older run yields to the newer one.
        var startGeneration = _accountGeneration.Capture();
        var startEpoch = Volatile.Read(ref _agentStartRequestEpoch);
        bool StillCurrent() => IsCurrentAccount(startGeneration) && startEpoch == Volatile.Read(ref _agentStartRequestEpoch);
        if (!StillCurrent() || UploadLedgerStartup.BlocksFolderAgents)
        {
            return false;
        }

        // If a device identity task exists and it completes with false, nothing is started.
        if (_deviceIdentityReadyTask is not null && !await _deviceIdentityReadyTask)
        {
            return false;
        }

        if (!StillCurrent())
        {
            return false;
        }

        await MaybeRefreshSessionProactivelyAsync(forceSessionRefresh);
        if (!StillCurrent())
        {
            return false;
        }

        // A Restarting result from either Mac custody step ends this run with false; any other
        // result lets startup continue.
        if (await TryAutoEnrollKeylessMacDeviceCustodyAsync() == MacKeyRecoveryResult.Restarting)
        {
            return false;
        }

        if (!StillCurrent())
        {
            return false;
        }

        if (await TryAutoMigrateReadableLegacyMacCustodyAsync() == MacKeyRecoveryResult.Restarting)
        {
            return false;
        }

        if (!StillCurrent())
        {
            return false;
        }

        if (_remoteAccessEnabled)
        {
            StartRemoteAccessListener();
        }

        // Readiness is true when remote access is disabled, or when the listener is running after
        // the start attempt; every later success result is ANDed with it.
        var remoteAccessReady = !_remoteAccessEnabled || _remoteAccess.IsRunning;

        // Seeding is skipped when the runner is already running, a start is pending, or no folders
        // are configured; only remote access readiness is reported then.
        if (_folderRunner.IsRunning || _folderRunner.HasPendingStart || _folders.Count == 0)
        {
            return remoteAccessReady;
        }

        // Surrounding spaces and trailing slashes are stripped, so " relay/ " becomes "relay"; a
        // blank box ends the start.
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            return false;
        }

        // Seeding requires the bearer that the agent and cloud writes will use.
        var accessToken = _auth.GetAccountAccessTokenForRelay(
            RelayEndpointResolver.ResolveApiBaseUrl(serverUrl));
        // A fresh token is resolved only when no stored token exists but a live account session
        // does.
        if (string.IsNullOrWhiteSpace(accessToken) && _auth.HasLiveAccountSession())
        {
            accessToken = await _auth.ResolveFreshAccountAccessTokenAsync(
                RelayEndpointResolver.ResolveApiBaseUrl(serverUrl),
                BuildSessionCandidateFolders());
            if (!StillCurrent()) return false;
        }

        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return false;
        }

        // Ask the cloud which of these folders actually exist.
        var listedFolderIds = await LoadAuthoritativeBearerFolderIdsAsync(
            RelayEndpointResolver.ResolveApiBaseUrl(serverUrl),
            accessToken);
        if (!StillCurrent()) return false;
        // A saved token the relay refuses (a relay may drop one before its stated expiry) is noted
        // as refused and the session renewed, and the folders are listed again with the renewed one.
        for (var renewals = 0; listedFolderIds is null && renewals < 2
             && await ProbeRelaySessionAsync(RelayEndpointResolver.ResolveApiBaseUrl(serverUrl), accessToken) == RelaySessionProbe.Refused;
             renewals++)
        {
            AuthTokenService.NoteSessionRefusedByRelay(accessToken);
            var renewed = await _auth.ResolveFreshAccountAccessTokenAsync(
                RelayEndpointResolver.ResolveApiBaseUrl(serverUrl),
                BuildSessionCandidateFolders());
            if (!StillCurrent()) return false;
            if (string.IsNullOrWhiteSpace(renewed) || renewed == accessToken) break;
            accessToken = renewed;
            listedFolderIds = await LoadAuthoritativeBearerFolderIdsAsync(
                RelayEndpointResolver.ResolveApiBaseUrl(serverUrl),
                accessToken);
            if (!StillCurrent()) return false;
        }
        // Null means the listing failed, not that the account has no folders, so absent folders
        // are not treated as deleted.
        if (listedFolderIds is null)
        {
            // Unconfirmed: do not treat folders as missing; keep agents stopped.
            DiagLog.Warn("AUTH", "startup folder membership could not be confirmed; keeping agents stopped until the next refresh");
            return false;
        }

        // Parse failure or a non-positive value falls back to 3 seconds, e.g. "0" or "abc" gives
        // 3.
        if (!int.TryParse(_settingsView.CommittedPollSeconds.Trim(), out var pollSeconds) || pollSeconds <= 0)
        {
            pollSeconds = 3;
        }

        var excludePatterns = _settingsView.CommittedExcludePatterns.Trim();
        // Since && binds tighter than ||, this bails if either the startup preparation or the
        // discovered-folder start is still running, so two seedings never overlap.
        if (_startupFolderPreparation is not null && !_startupFolderPreparation.IsCompleted ||
            _discoveredFolderStartTask is not null && !_discoveredFolderStartTask.IsCompleted)
        {
            return false;
        }

        // Folders lacking an id or local path, or whose path is an internal Vellator path, are
        // never probed or started.
        var candidateFolders = _folders
            .Where(folder => !string.IsNullOrWhiteSpace(folder.FolderId) &&
                !string.IsNullOrWhiteSpace(folder.LocalPath) &&
                !IsInternalVellatorPath(folder.LocalPath))
            .ToArray();
        // Probe on a worker so a stalled protected volume never stalls the UI thread.
        var menuReadability = await Task.WhenAll(candidateFolders
            .Select(folder => folder.LocalPath)
            .Distinct()
            .ToArray()
            .Select(async path =>
                (path, probe: await FolderPathAccessProbe.Shared.RunAsync(
                    path,
                    FolderPathAccessProbe.ProbeDirectoryReadability,
                    TimeSpan.FromSeconds(2),
                    true,
                    "dir-readability",
                    true,
                    true))));
        // Probes are awaited, so the account, epoch and in-flight tasks are checked again before
        // their results are used.
        if (!StillCurrent() ||
            _startupFolderPreparation is not null && !_startupFolderPreparation.IsCompleted ||
            _discoveredFolderStartTask is not null && !_discoveredFolderStartTask.IsCompleted)
        {
            return false;
        }

        // Paths compare case-insensitively on Windows and macOS, so "Docs" and "docs" block the
        // same folder; the Distinct above uses the default ordinal comparer.
        var blockedPaths = new HashSet<string>(
            OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal);
        // Stalled or denied paths are blocked; an available reading clears an earlier block.
        foreach (var (path, probe) in menuReadability)
        {
            if (probe.IsStalledOrDenied)
            {
                blockedPaths.Add(path);
            }
            else if (probe.State == FolderPathProbeState.Available)
            {
                // Only an Available state clears a stored block; other non-stalled states leave an
                // earlier block in place.
                _tccBlockedFolderPaths.Remove(path);
            }
        }

        if (blockedPaths.Count > 0)
        {
            foreach (var folder in _folders.Where(folder => blockedPaths.Contains(folder.LocalPath)))
            {
                ApplyTccFolderPermissionBlocked(folder);
            }
        }

        // Eligibility is refreshed after the blocks are applied, so blocked folders are reflected
        // before seeding.
        UpdatePendingFolderSessionEligibility();
        var foldersToStart = candidateFolders
            .Where(folder => !blockedPaths.Contains(folder.LocalPath))
            .ToArray();
        if (foldersToStart.Length == 0)
        {
            return false;
        }

        var ownerUserId = GetConfiguredUserId();
        var startDeviceId = ResolveAgentLaunchDeviceId();
        // Folder ids confirmed by the cloud listing are handed to preparation as the known set.
        var knownFolderIds = new HashSet<string>(listedFolderIds, StringComparer.Ordinal);
        // The task is stored in the field before it is awaited, so a concurrent call sees it still
        // running and bails at the checks above.
        _startupFolderPreparation = StartupFolderSessionPreparation.PrepareAsync(
            foldersToStart,
            knownFolderIds,
            ownerUserId,
            startDeviceId,
            serverUrl,
            StillCurrent,
            folderId => _folderSessions.Get(folderId) is not null,
            _auth.PrepareStartupFolderSession,
            PrepareStartupFolderKeyHandoffs(
                startGeneration,
                ownerUserId,
                startDeviceId,
                serverUrl,
                startEpoch));

        var preparation = await _startupFolderPreparation;
        if (!StillCurrent())
        {
            return false;
        }

        // Preparation can find further permission-blocked paths; those folders are marked blocked
        // and eligibility is refreshed again.
        if (preparation.PermissionBlocked is { Count: > 0 })
        {
            foreach (var folder in foldersToStart)
            {
                if (preparation.PermissionBlocked.Contains(folder.LocalPath))
                {
                    ApplyTccFolderPermissionBlocked(folder);
                }
            }

            UpdatePendingFolderSessionEligibility();
        }

        // A user stop or a missing session ends here, after the permission blocks above are
        // already applied.
        if (_syncStoppedByUser || preparation.Session is null)
        {
            return false;
        }

        foreach (var folder in foldersToStart)
        {
            // Rejoin paths are parked by folder id and skip the unpark step; the log below counts
            // them as owned by a different account.
            if (preparation.Rejoin.Contains(folder.LocalPath))
            {
                ParkConfirmedGoneFolder(folder.FolderId);
                continue;
            }

            // Only agents with a prepared companion session own a roster entry to clear.
            if (preparation.Ready.ContainsKey((folder.FolderId, folder.LocalPath)))
            {
                UnparkRecoveredFolder(folder.FolderId);
            }
        }

        // Rejoin folders are reported to the user log and telemetry but not seeded.
        if (preparation.Rejoin.Count > 0)
        {
            AppendUserLog(
                $"{preparation.Rejoin.Count} folder(s) belong to a different account and need to be rejoined; they were left untouched.");
            Telemetry.CaptureNotice(
                $"Refused to seed a new session into {preparation.Rejoin.Count} folder(s) owned by a different account; rejoin required.",
                "account-transition",
                new[] { "folder-session-owner-mismatch" });
        }

        // Non-null because a null Session already returned false above.
        var sessionRead = preparation.Session!;

        // The token is non-blank here: the check above returned on blank, and the renewal loop
        // only replaces it with a non-blank value.
        var startResult = await SeedFoldersThenStartAgents(
            serverUrl,
            accessToken!,
            pollSeconds,
            excludePatterns,
            sessionRead,
            false,
            null,
            "startup-resume",
            null,
            prepared: preparation);
        // An accepted start can report zero started when every folder's lock probe is deferred;
        // the running visuals are set either way.
        if (startResult.Accepted)
        {
            if (startResult.Started > 0)
            {
                DiagLog.Ok("AGENT", $"resumed {startResult.Started} agent process(es) on launch (persisted session)");
            }

            if (startResult.Deferred > 0)
            {
                DiagLog.Step("AGENT", $"startup accepted; {startResult.Deferred} folder lock probe(s) pending");
            }

            StopButton.IsEnabled = true;
            SetRunningVisual(true);
            UpdateSyncStatus("pending", "starting");

            // Reconcile what was reported as resumed against what is actually alive.
            var liveCount = _folderRunner.LiveProcessCount;
            // With 3 reported resumed and 2 live, this warns that 1 folder has no owning agent and
            // records a telemetry notice.
            if (liveCount < startResult.Started)
            {
                DiagLog.Warn("AGENT",
                    $"resumed {startResult.Started} agent process(es) but only {liveCount} are alive; " +
                    $"{startResult.Started - liveCount} folder(s) have no owning agent");
                Telemetry.CaptureNotice(
                    $"Agent resume mismatch on launch: reported {startResult.Started} resumed, {liveCount} live. " +
                    $"{startResult.Started - liveCount} folder(s) have no owning agent process.",
                    "agent-lifecycle",
                    new[] { "agent-resume-count-mismatch" });
            }
        }

        // Success needs both an accepted start and ready remote access.
        return startResult.Accepted && remoteAccessReady;
    }


    private async Task JoinGrantRetryStorage_Click()
    {
        // This button exists only while this exact request is blocked on
        // storage access. Never let it approve a replacement response.
        var pendingJoinRequestId = _pendingJoinRequestId;
        // The retry id must be non-empty and match the pending join id ordinally; otherwise the
        // button is hidden and no decision is sent.
        var requestMatches = !string.IsNullOrEmpty(_joinGrantStorageRetryRequestId) &&
            string.Equals(_joinGrantStorageRetryRequestId, pendingJoinRequestId, StringComparison.Ordinal);
        if (!requestMatches)
        {
            ApproveJoinRetryStorageButton.IsVisible = false;
            return;
        }

        // The button is disabled before the await, so a second click cannot send another approval
        // while the first is in flight.
        ApproveJoinRetryStorageButton.IsEnabled = false;
        await DecidePendingJoinAsync(approved: true, retryGrantStorage: true);
    }

}
