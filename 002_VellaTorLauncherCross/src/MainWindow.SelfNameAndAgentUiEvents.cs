/*
 * Pushes this device's new name to the server, keeps the active folder id in line with the
 * server's folder list, restarts the folder agent after a reconcile, and turns agent UI events
 * into folder status, logs and telemetry. Server calls get tokens through delegates and re-check
 * that the account is still current after every await, so results for a signed-out or switched
 * account are dropped. The folder reconcile edits the shared _folders list in place, saves
 * settings, then restarts agents, and succeeds only if the edited slot still holds the new id.
 * ConsumeAgentUiEvent gates each event on account generation, the folder's configured path, the
 * stop state and the run tracked in _agentUiRuns before it changes any state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Core.Diagnostics;
using SyncPanel = VellaTor.Launcher.Cross.Controls.DeviceListHomePresenter;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Builds the client from four delegates plus AppendLog: a fresh account token, a bearer client
    /// factory, a legacy X-Api-Token client factory, and a session refresh. When isCurrent is given
    /// and returns false, each delegate yields null, so a client built for a retired account issues
    /// no more requests; a null isCurrent lets every delegate proceed.
    /// </summary>
    private AccountNameClient BuildAccountNameClient(string apiServerUrl, string legacyToken, Func<bool>? isCurrent = null)
        => new(
            async () =>
            {
                // The comparison is true only when a callback exists and returns false; with no
                // callback the null result is not equal to false.
                if (isCurrent?.Invoke() == false)
                {
                    return null;
                }

                var token = await _auth.ResolveFreshAccountAccessTokenAsync(apiServerUrl,
                    BuildSessionCandidateFolders());
                // Checked again after the await because the account can change while the token is
                // being resolved.
                return isCurrent?.Invoke() == false ? null : token;
            },
            (token, timeout) => _auth.BuildBearerClient(token, timeout),
            () =>
            {
                if (isCurrent?.Invoke() == false)
                {
                    return null!;
                }

                // The legacy client is built only while the stored relay token still equals the
                // legacyToken captured when the client was built (ordinal compare); a blank or
                // changed token yields null.
                var token = _auth.GetApiTokenForRelay(apiServerUrl);
                if (string.IsNullOrWhiteSpace(token) || !string.Equals(legacyToken, token, StringComparison.Ordinal))
                {
                    return null!;
                }

                // Legacy requests get an 8 second timeout and carry the token in the X-Api-Token
                // header, not as a bearer token.
                var client = ClientVersionInfo.CreateGuardedClient();
                client.Timeout = TimeSpan.FromSeconds(8);
                client.DefaultRequestHeaders.Add("X-Api-Token", token);
                return client;
            },
            AppendLog,
            async () =>
            {
                if (isCurrent?.Invoke() == false)
                {
                    return null;
                }

                // The refresh result is used only if the account is still current; a failed
                // refresh or a null session yields null.
                var session = await _auth.TryRefreshAccountSessionAsync(apiServerUrl);
                return isCurrent?.Invoke() == false ? null : session?.AccessToken;
            });

    /// <summary>
    /// Sends the rename and tracks it in _pendingSelfRename until the server accepts it. Any
    /// failure other than an unavailable session leaves the name pending and tells the user it was
    /// saved locally and is syncing. Exceptions go to telemetry and are not rethrown, so the
    /// settings flow continues.
    /// </summary>
    private async Task PushSelfRenameFromSettingsAsync(string newName)
    {
        try
        {
            var base_ = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
            if (string.IsNullOrWhiteSpace(base_) || !Uri.TryCreate(base_, UriKind.Absolute, out _))
            {
                return;
            }

            // Set before the request, so the pending name is on record even if the call throws.
            _pendingSelfRename = newName;
            // The legacy token is looked up under the API base URL derived from the server URL,
            // while the rename is sent to base_ itself. No isCurrent guard is passed, so every
            // delegate proceeds.
            var client = BuildAccountNameClient(base_,
                _auth.GetApiTokenForRelay(RelayEndpointResolver.ResolveApiBaseUrl(base_)));
            var result = await client.RenameDeviceAsync(base_, _deviceId, newName);
            if (result.IsSuccess)
            {
                _pendingSelfRename = null;
                return;
            }

            // Only a missing account session gets the specific failure toast, since retrying later
            // cannot help until the user signs in again.
            if (result.Outcome == NameChangeOutcome.AccountSessionUnavailable)
            {
                ShowNameChangeFailureToast(result);
                return;
            }

            ShowToast(Loc.T("Main_ToastTitle_Rename"), Loc.T("Main_SavedLocallySyncing"));
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("settings device rename could not be pushed to the server", ex);
        }
    }

    /// <summary>
    /// Surfaces a toast for a name change that did not go through.
    /// </summary>
    private void ShowNameChangeFailureToast(NameChangeResult result)
    {
        // Each known outcome maps to its own message; any other outcome falls back to the generic
        // text with FailureReason, or an empty string when there is none.
        var text = result.Outcome switch
        {
            NameChangeOutcome.NameRequired => Loc.T("Main_EnterDeviceName"),
            NameChangeOutcome.NameTooLong => Loc.TF("Main_NameTooLong",
                MaxNameLength),
            NameChangeOutcome.InvalidServerUrl => Loc.T("Main_ServerUrlInvalid"),
            NameChangeOutcome.TargetMissing => Loc.T("Main_DeviceIdMissing"),
            NameChangeOutcome.AccountSessionUnavailable => Loc.T("Main_SignInAgainToRename"),
            NameChangeOutcome.HttpFailure => Loc.TF("Main_FailedSaveNameHttp",
                result.StatusCode),
            _ => Loc.TF("Main_FailedToSaveName", result.FailureReason ?? string.Empty),
        };

        ShowToast(Loc.T("Main_ToastTitle_Rename"), text);
    }

    /// <summary>
    /// Resolves the local path for an account folder through the starter folder placement;
    /// when the placement was relocated, reports the folder that was left behind.
    /// </summary>
    private string FallbackLocalPathForAccountFolder(string folderId)
    {
        // Placement is resolved against the default folder and the currently parked folder ids.
        var placement = StarterFolderPlacement.Resolve(LauncherHelpers.GetDefaultFolder(), ParkedFolderIds(), folderId);
        if (placement.Relocated)
        {
            // Relocation is reported under the FOLDERS category with both the folder left behind
            // and the new path.
            ReportPreviousAccountFolderLeftUnsynced("FOLDERS", placement.LeftBehindPath, placement.LeftBehindFolderId, placement.FolderPath);
        }

        return placement.FolderPath;
    }

    /// <summary>
    /// Queries the server only while the active id is the "default-folder" placeholder; a real id
    /// is returned unchanged. Every failure path, including a missing relay session, a missing user
    /// id, an HTTP error or an exception, returns the current id, so the caller can try again on
    /// the next poll.
    /// </summary>
    private async Task<string> ResolveFolderIdForDeviceListAsync(string serverUrl)
    {
        var current = GetActiveFolderId();
        if (!string.Equals(current, "default-folder", StringComparison.Ordinal))
        {
            return current;
        }

        // The stored API token is used only when the stored session allows relay for this server;
        // otherwise the empty key ends the lookup.
        var apiKey = _auth.StoredSessionAllowsRelay(serverUrl) ? _auth.ApiToken : string.Empty;
        var userId = GetConfiguredUserId().Trim();
        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(userId))
        {
            return current;
        }

        try
        {
            using var http = _auth.BuildBootstrapApiClient(TimeSpan.FromSeconds(8), serverUrl);
            // The user id is escaped so characters such as '&' or spaces cannot change the query.
            var response = await http.GetAsync($"{serverUrl}/folders?userId={Uri.EscapeDataString(userId)}");
            if (!response.IsSuccessStatusCode)
            {
                return current;
            }

            var folders = await response.Content.ReadFromJsonAsync<List<FolderListItem>>(new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? [];
            // Folders marked for pending removal are excluded so a folder the user is removing
            // cannot become active again.
            var serverFolders = ExcludePendingFolderRemovalIds(folders.Select(folder => folder.FolderId ?? string.Empty), PendingFolderRemovalIds());
            // Only the first remaining id is taken; if it is blank, the current id is returned.
            var resolved = serverFolders.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(resolved))
            {
                return resolved;
            }
        }
        catch (Exception exception)
        {
            // Transient network errors are logged as a retry on the next poll; other errors are
            // logged with their message.
            AppendLog(IsTransientNetworkError(exception)
                ? "Folder list lookup timed out; retrying on the next poll."
                : "FolderId resolve failed: " + exception.Message);
        }

        return current;
    }

    /// <summary>
    /// Returns the live folder id that replaced the active folder, or null when nothing changed,
    /// the account moved on, or the folder was parked. The early exits cover an unknown active
    /// folder, the placeholder id and a blank token.
    /// </summary>
    private async Task<string?> TryReconcileActiveFolderAsync(string apiServerUrl, string accessToken, CancellationToken cancellationToken = default)
    {
        var current = GetActiveFolderId();
        var currentEntry = _folders.FirstOrDefault(folder => string.Equals(folder.FolderId, current, StringComparison.Ordinal));
        if (currentEntry is null || current == "default-folder" || string.IsNullOrWhiteSpace(accessToken))
        {
            return null;
        }

        // The generation and the relay token are captured before the first await so later checks
        // can tell whether the account changed.
        var generation = _accountGeneration.Capture();
        var owner = CaptureTransferContext();
        var expectedToken = _auth.GetAccountAccessTokenForRelay(apiServerUrl);
        // A token that is no longer the stored relay token means the caller is working for a stale
        // session.
        if (!string.Equals(expectedToken, accessToken, StringComparison.Ordinal)) return null;

        // Checked after every await; a sign-out or token swap in the meantime discards the
        // reconcile.
        bool AccountCurrent() => _accountGeneration.IsCurrent(generation) && string.Equals(_auth.GetAccountAccessTokenForRelay(apiServerUrl), accessToken, StringComparison.Ordinal);
        if (!AccountCurrent()) return null;

        IReadOnlyList<FolderListItem> serverItems;
        try
        {
            using var http = CreateRelayClient(accessToken, RelayRequestTimeout);
            using var response = await http.GetAsync($"{apiServerUrl}/folders", cancellationToken);
            if (!AccountCurrent()) return null;
            if (!response.IsSuccessStatusCode) return null;
            serverItems = await response.Content.ReadFromJsonAsync<List<FolderListItem>>(new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }, cancellationToken) ?? [];
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested && (IsTransientNetworkError(ex) || ex is JsonException))
        {
            return null;
        }

        if (!AccountCurrent()) return null;

        // A folder received from another device or discovered automatically counts as received.
        var currentIsReceived = currentEntry.Received || currentEntry.AutoDiscovered;
        // Server folders are filtered before reconciling: a received active folder never switches
        // to an auto-discovered one, and folders with a practically idle owner, a stale
        // LastSeenAt, or a pending removal are dropped.
        var serverFolders = ExcludePendingFolderRemovalIds(serverItems
            .Where(folder => (!currentIsReceived || !folder.AutoDiscovered) && !folder.OwnerPracticallyIdle && IsFolderPickupCurrent(folder.LastSeenAt))
            .Select(folder => folder.FolderId ?? string.Empty), PendingFolderRemovalIds());
        // Matches on both id and local path, so another entry with the same id under a different
        // path is not the one edited.
        var currentIndex = _folders.FindIndex(f => f.MatchesFolderAndPath(current, currentEntry.LocalPath));
        // The reconciler decides between parking for lost access, switching to a live folder, or
        // doing nothing.
        var reconcile = SyncPanel.ReconcileActiveFolderOnAccessDenied(current, serverFolders, currentIsReceived);
        if (reconcile.Action == ActiveFolderReconcileAction.ParkNoAccess)
        {
            ParkAccessRevokedFolder(current);
            return null;
        }

        if (reconcile.Action != ActiveFolderReconcileAction.SwitchToLiveFolder || string.IsNullOrWhiteSpace(reconcile.NewFolderId))
        {
            return null;
        }

        var resolved = reconcile.NewFolderId!;
        // True only while the account is current and the slot captured at currentIndex still holds
        // the re-pointed folder id and the original local path, so a list that was reordered or
        // edited during an await makes it false.
        bool TargetCurrent() => AccountCurrent() && currentIndex >= 0 && currentIndex < _folders.Count &&
            string.Equals(_folders[currentIndex].FolderId, resolved, StringComparison.Ordinal) &&
            string.Equals(_folders[currentIndex].LocalPath, currentEntry.LocalPath, StringComparison.Ordinal);
        // True when the replacement id is already mapped by another entry; re-pointing the active
        // entry would then create a duplicate, so the stale entry is removed instead.
        var canRemoveStaleMapping =
            !string.Equals(current, resolved, StringComparison.Ordinal) &&
            _folders.Any(folder => !string.Equals(folder.FolderId, current, StringComparison.Ordinal) &&
                string.Equals(folder.FolderId, resolved, StringComparison.Ordinal)) &&
            currentIndex >= 0;
        // The removal intent is persisted before the list is changed; if that fails the reconcile
        // stops and reports it, leaving the list as it was.
        if (canRemoveStaleMapping && !_folderRemovalPersistence.MarkPending(current))
        {
            ReportFolderRemovalIntentPersistenceFailure(current); return null;
        }
        // After removal the old id's process and runtime state are cleared and pending removals
        // persisted; the kept mapping already runs under its own path, so no restart is done here.
        if (canRemoveStaleMapping && FolderMappingReconciler.RemoveStaleMappingWhenReplacementExists(_folders, current, resolved))
        {
            _folderRunner.StopProcessForFolder(current);
            _folderRunner.ClearFolderRuntimeState(current);
            RefreshFolderViewModels();
            await PersistPendingFolderRemovalsAsync();
            if (!AccountCurrent()) return null;
            DiagLog.Warn(
                "DEVICES",
                $"active folder '{current}' is gone from the server; removed its stale local mapping and kept the existing mapping for '{resolved}'");
            AppendUserLog("A deleted folder was removed from this device; your remaining folder kept its original local location.");
            return resolved;
        }

        // The entry is re-pointed in place with a record copy, keeping its local path and other
        // settings.
        if (currentIndex >= 0)
        {
            _folders[currentIndex] = _folders[currentIndex] with { FolderId = resolved };
        }
        else
        {
            // With no local entry there is nothing to rebind, so only the polled id changes.
            DiagLog.Warn(
                "DEVICES",
                $"active folder '{current}' is gone from the server and is not a configured folder here; re-polling on '{resolved}' without re-binding any local folder");
            return resolved;
        }

        // Settings are saved before the restart so a restarted agent and a later launch both see
        // the new id.
        SaveSettings();
        RefreshFolderViewModels();
        DiagLog.Warn(
            "DEVICES",
            $"active folder '{current}' is gone from the server; re-pointed to live folder '{resolved}' and re-polling");
        AppendUserLog("This device's folder was replaced on the server — reconnected to your current folder.");

        var reboundEntry = _folders[currentIndex];
        // TargetCurrent guards the restart, and the id is returned only if the slot still holds it
        // once the restart finishes.
        await RestartAgentAfterFolderReconcileAsync(apiServerUrl, current, resolved, TargetCurrent);
        return TargetCurrent() ? resolved : null;
    }

    /// <summary>
    /// Restarts only when the runner is running or has a start pending. The server URL comes from
    /// the text box, or from apiServerUrl when that is blank. A bootstrap session token is used
    /// only when no relay token is stored. The old folder's process is stopped before agents are
    /// seeded and started, and the result is logged as started, deferred, or not started with a
    /// reason.
    /// </summary>
    private async Task RestartAgentAfterFolderReconcileAsync(
        string apiServerUrl,
        string oldFolderId,
        string newFolderId,
        Func<bool> isCurrent)
    {
        if (!isCurrent()) return;
        if (!_folderRunner.IsRunning && !_folderRunner.HasPendingStart)
        {
            return;
        }

        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            serverUrl = (apiServerUrl ?? string.Empty).Trim().TrimEnd('/');
        }

        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            return;
        }

        var token = _auth.GetApiTokenForRelay(RelayEndpointResolver.ResolveApiBaseUrl(serverUrl));
        var bootstrap = await EnsureBootstrapSessionAsync(serverUrl);
        // Checked after the bootstrap await so a retired account does not start agents.
        if (!isCurrent()) return;
        if (bootstrap is not null && !string.IsNullOrWhiteSpace(bootstrap.AccessToken) && string.IsNullOrWhiteSpace(token))
        {
            token = bootstrap.AccessToken.Trim();
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        // A blank, non-numeric or non-positive poll value such as "0" or "abc" falls back to 3
        // seconds.
        if (!int.TryParse(_settingsView.CommittedPollSeconds.Trim(), out var pollSeconds) || pollSeconds <= 0)
        {
            pollSeconds = 3;
        }

        var excludePatterns = _settingsView.CommittedExcludePatterns.Trim();
        // Stopped first so no process keeps running under the retired folder id while the new one
        // starts.
        _folderRunner.StopProcessForFolder(oldFolderId);
        var start = await SeedFoldersThenStartAgents(
            serverUrl,
            token,
            pollSeconds,
            excludePatterns,
            bootstrap,
            false,
            null,
            "folder-reconcile",
            null,
            null);
        if (start.Started > 0)
        {
            DiagLog.Step("AGENT", $"restarted agent for reconciled folder '{newFolderId}' (was '{oldFolderId}')");
        }
        else if (start.Deferred > 0)
        {
            DiagLog.Step("AGENT", "reconciled folder '" + newFolderId + "' accepted; lock probe pending");
        }
        else
        {
            // With nothing started or deferred, the known reasons a folder is skipped are gathered
            // to tell an expected skip from a real failure.
            var folder = _folders.FirstOrDefault(f => string.Equals(f.FolderId, newFolderId, StringComparison.Ordinal));
            var reason = DescribeFolderWithoutAgentByDesign(new FolderNoAgentState(
                FolderListed: folder is not null,
                Paused: folder?.Paused == true || _folderRunner.IsPaused(newFolderId),
                RootMissingParked: folder?.RootMissingParked == true,
                AccessRemoved: folder is not null && folder.AccessRemovalReason != FolderAccessRemovalReason.None,
                AccessParked: _folderRunner.IsAccessParked(newFolderId),
                SubscriptionDisabled: _folderRunner.IsSubscriptionDisabled(newFolderId),
                RootBindingRefused: HasRootBindingRefusal(newFolderId),
                PendingRebind: _pendingFolderRebinds.Contains(newFolderId),
                AlreadyRunning: _folderRunner.IsRunningFor(newFolderId),
                ExternallyOwned: _folderRunner.IsExternallyOwnedFor(newFolderId),
                Unseeded: WasUnseededInDispatch(start, newFolderId)));
            // A known reason is logged as a normal step; no reason is logged as a failure, since
            // the folder was eligible.
            if (reason is not null)
            {
                DiagLog.Step("AGENT", $"folder-reconcile: no agent started for '{newFolderId}' ({reason})");
            }
            else
            {
                DiagLog.Fail(
                    "AGENT",
                    "folder-reconcile",
                    "no agent process spawned for '" + newFolderId + "' although it is eligible (no pause, park, denial or other owner); the start request was retired or the spawn did not run");
            }
        }
    }

    /// <summary>
    /// Flags DescribeFolderWithoutAgentByDesign checks in its own order; the first true flag gives
    /// the reason.
    /// </summary>
    internal readonly record struct FolderNoAgentState(
        bool FolderListed,
        bool Paused,
        bool RootMissingParked,
        bool AccessRemoved,
        bool AccessParked,
        bool SubscriptionDisabled,
        bool RootBindingRefused,
        bool PendingRebind,
        bool AlreadyRunning,
        bool ExternallyOwned,
        bool Unseeded);

    /// <summary>
    /// A folder that is missing from the dispatch result because the launcher
    /// declined to run it is an expected state rather than a failure — but
    /// only when the launcher knows that specific reason. An unidentifiable
    /// exclusion returns null and stays a reported failure.
    /// </summary>
    internal static string? DescribeFolderWithoutAgentByDesign(FolderNoAgentState s)
    {
        // Order matters: a folder that is both paused and already running reports "folder is
        // paused", and a folder missing from the list reports that regardless of other flags.
        if (!s.FolderListed) return "folder no longer in the list";
        if (s.Paused) return "folder is paused";
        if (s.RootMissingParked) return "folder root is missing; parked";
        if (s.AccessRemoved) return "access to the folder was removed";
        if (s.AccessParked) return "access is parked by the relay";
        if (s.SubscriptionDisabled) return "folder sync is not included in the plan";
        if (s.RootBindingRefused) return "folder root binding was refused";
        if (s.PendingRebind) return "folder is waiting for a root rebind";
        if (s.AlreadyRunning) return "an agent is already running for it";
        if (s.ExternallyOwned) return "another Pelverel process owns it";
        if (s.Unseeded) return "its folder session is not ready; start will retry";
        return null;
    }

    /// <summary>
    /// AppendLog and AppendAgentLog differ only in the flag passed to AppendLogCore and whether
    /// friendly text is passed.
    /// </summary>
    private void AppendLog(string text)
    {
        AppendLogCore(text, true, null);
    }

    private void AppendAgentLog(string text, string? friendly = null)
    {
        AppendLogCore(text, false, friendly);
    }

    /// <summary>
    /// Returns null for a blank id, an unknown folder or a blank display name, so the humanizer
    /// gets no empty name.
    /// </summary>
    private string? FolderDisplayNameForLog(string? folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId)) return null;
        var name = _folders.FirstOrDefault(f =>
            string.Equals(f.FolderId, folderId, StringComparison.Ordinal))?.DisplayName;
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    /// <summary>
    /// Runs at once on the UI thread, otherwise posts; _isClosing is checked again when the post
    /// runs because the window may start closing in between.
    /// </summary>
    private void RunOnAgentUiThread(Action action)
    {
        if (_isClosing) return;
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(() => { if (!_isClosing) action(); });
    }

    /// <summary>
    /// Clears the admission gate, pending log queues, run tracking, boundary probe and saved
    /// pre-gap statuses together, so no earlier agent observation carries over.
    /// </summary>
    private void CloseAgentUiAdmission()
    {
        _agentUiAdmission?.Reset(true);
        _pendingLogEntries.Clear(true);
        _pendingDiagnosticLogEntries.Clear(true);
        _agentUiRuns.Clear();
        _agentUiBoundaryProbe.Clear();
        _agentUiStatusOrderingBeforeGap.Clear();
    }

    /// <summary>
    /// When no admission gate exists, long.MaxValue is used as the overflow sequence.
    /// </summary>
    private void OnAgentUiControlOverflow()
        => OnAgentUiObservationOverflow(_agentUiAdmission?.OverflowSequence ?? long.MaxValue);

    /// <summary>
    /// Marks every configured folder's run as overflowed at the current time and paints each one
    /// incomplete, since lost observations can touch any folder.
    /// </summary>
    private void OnAgentUiObservationOverflow(long overflowSequence)
    {
        if (_isClosing) return;
        _agentUiRuns.Overflow(DateTimeOffset.UtcNow, _folders.Select(folder => folder.FolderId), overflowSequence);
        foreach (var folder in _folders) PaintAgentObservationIncomplete(folder.FolderId);
        AppendUserLog("Agent UI lifecycle observations exceeded their bounded reserve; folder status and transfer accounting are incomplete. Restart syncing to establish a fresh observation stream.");
    }

    /// <summary>
    /// Clears what the launcher knew about the folder's live status; the last status is moved to
    /// _agentUiStatusOrderingBeforeGap rather than dropped so ordering can still be checked across
    /// the gap.
    /// </summary>
    private void PaintAgentObservationIncomplete(string folderId)
    {
        _telemetry.NoteFolderIdle(folderId);
        InvalidateSyncCheckProof(folderId);
        if (_lastStatusByFolder.Remove(folderId, out var observedStatus))
        {
            _agentUiStatusOrderingBeforeGap[folderId] = observedStatus;
        }
        _lastStatusReceivedUtcByFolder.Remove(folderId);
        var folder = _folderViewModels.FirstOrDefault(f => f.FolderId == folderId);
        if (folder is null)
        {
            return;
        }

        // Marking the folder structured stops later non-critical raw log lines from repainting its
        // status in ConsumeAgentUiEvent.
        _structuredFolders.Add(folderId);
        // Partial evidence must not repaint a restraining device fact back to
        // "error"; the agent's own explanation is the accurate signal there.
        var restraining = FolderPresentationReducer.IsDeviceFactRestingState(folder.SyncState);
        // Folders whose access ended or whose root overlaps another are left as they are;
        // otherwise the error state is made sticky so it does not clear by itself.
        if (!restraining && !folder.AccessEnded && !folder.IsRootOverlapBlocked)
        {
            ApplyFolderState(folder, FolderSyncState.Error);
            folder.AttentionIsSticky = true;
        }
        RefreshStructuredSyncStatus();
    }

    /// <summary>
    /// The id is matched case-insensitively, but the path ordinally after trimming trailing
    /// separators, so "C:\Sync\" matches "C:\Sync" while an agent bound to an older path of the
    /// same id does not count.
    /// </summary>
    private bool IsCurrentAgentFolder(VellaTor.Launcher.Cross.Services.AgentUiEvent item)
    {
        var folder = _folders.FirstOrDefault(f => string.Equals(f.FolderId, item.FolderId, StringComparison.OrdinalIgnoreCase));
        if (folder is not null)
        {
            return string.Equals(
                folder.LocalPath?.TrimEnd('\\', '/'),
                item.SourcePath.TrimEnd('\\', '/'),
                StringComparison.Ordinal);
        }
        return false;
    }

    /// <summary>
    /// Events from a closing window or a retired account are only recorded by the probe. After
    /// that, AllStopped, Started, Exited and Rejected each have their own branch, then status
    /// reports, then other lines; every change requires the configured folder path and a source
    /// that was not stopped.
    /// </summary>
    private void ConsumeAgentUiEvent(VellaTor.Launcher.Cross.Services.AgentUiEvent item)
    {
        if (_isClosing || !_accountGeneration.IsCurrent(item.AccountGeneration))
        {
            _agentUiBoundaryProbe.Observe(item, "consume", _isClosing ? "closing" : "account-retired",
                _accountGeneration.IsCurrent(item.AccountGeneration));
            return;
        }
        if (item.Kind == VellaTor.Launcher.Cross.Services.AgentUiEventKind.AllStopped)
        {
            HandleAgentUiAllStopped(item.Manual);
            return;
        }
        var currentFolder = IsCurrentAgentFolder(item);
        var stoppedSource = _agentUiAdmission?.IsStoppedSource(item) == true;
        if (item.Kind == VellaTor.Launcher.Cross.Services.AgentUiEventKind.Started)
        {
            // Short-circuit order means _agentUiRuns.Start is called only when the folder and
            // source pass; Start can still reject the run.
            var started = currentFolder && !stoppedSource && _agentUiRuns.Start(item);
            ObserveAgentUiConsume(item, started ? "started" : "start-rejected", currentFolder, stoppedSource);
            if (started)
            {
                _folderScans.RunStarted(item.FolderId, item.RunId);
                _agentUiAdmission?.ReleaseStopAfterNewRun(item);
                // The stopping flag is cleared only when the user has not stopped sync, so a user
                // stop stays in force.
                if (!_syncStoppedByUser) _syncStopping = false;
                _telemetry.NoteFolderIdle(item.FolderId);
            }
            return;
        }
        if (item.Kind == VellaTor.Launcher.Cross.Services.AgentUiEventKind.Exited)
        {
            // An exit counts only for the tracked run; an unmatched exit for a folder no longer
            // configured drops its run tracking so nothing stale remains.
            if (currentFolder && _agentUiRuns.Exit(item))
            {
                _folderScans.RunExited(item.FolderId, item.RunId);
                HandleFolderProcessExited(item.FolderId, _folderRunner.IsRunningFor(item.FolderId));
            }
            else if (!IsFolderConfigured(item.FolderId)) _agentUiRuns.Forget(item.FolderId);
            return;
        }
        if (item.Kind == VellaTor.Launcher.Cross.Services.AgentUiEventKind.Rejected)
        {
            if (item.Revoked)
            {
                AppendAgentLog("[sync][AUTH] Device was revoked");
            }
            if (!_accountGeneration.IsCurrent(item.AccountGeneration)) return;
            // A truncated binding from a live source marks every folder overflowed, because the
            // lost part cannot be tied to one folder.
            if (item.BindingTruncated && !stoppedSource) OnAgentUiObservationOverflow(long.MaxValue);
            if (currentFolder && !stoppedSource && _agentUiRuns.IsLive(item))
            {
                // The run is marked incomplete; the second argument is true only when the binding
                // was not truncated.
                _agentUiRuns.MarkIncomplete(item, !item.BindingTruncated);
                ObserveAgentUiConsume(item, "rejected-marked-incomplete", currentFolder, stoppedSource);
                PaintAgentObservationIncomplete(item.FolderId);
                // A rejected line still carries a live truth the folder must surface.
                if (CriticalSignalOf(item) != FolderStatusSignal.None)
                {
                    // Root missing and disk full get their own labels; any other critical signal
                    // is shown with the cloud placeholder label.
                    var label = CriticalSignalOf(item) switch
                    {
                        FolderStatusSignal.RootMissing => "[sync][REMOVED]",
                        FolderStatusSignal.DiskFull => "[sync][DISKFULL]",
                        _ => "[sync][CLOUD-PLACEHOLDER]"
                    };
                    UpdateFolderVmStatusAt(label, item.FolderId, item.ObservedUtc);
                }
            }
            // The rejected line is still written to the agent log in every case.
            AppendAgentLog(item.Line);
            return;
        }
        if (SyncStatusReport.TryParse(item.Line, out var report))
        {
            // The report's folder id must match the event's folder id, ignoring case, so a report
            // cannot update another folder.
            var reportFolderMatches = string.Equals(report.FolderId, item.FolderId, StringComparison.OrdinalIgnoreCase);
            var accepted = currentFolder && !stoppedSource && reportFolderMatches &&
                _agentUiRuns.CanAcceptStatus(item, report);
            ObserveAgentUiConsume(item, accepted ? "status-accepted" : "status-rejected", currentFolder, stoppedSource,
                reportFolderMatches);
            if (accepted)
            {
                ApplyFolderStatusReportCoreAt(report, false, true, item.ObservedUtc, item);
            }
            else if (currentFolder && !stoppedSource && reportFolderMatches)
            {
                // A report from an otherwise valid source that the run tracker refused is counted
                // toward the repeated rejection notice.
                NoteAgentStatusRejected(item);
            }
            return;
        }
        ObserveAgentUiConsume(item, "non-status", currentFolder, stoppedSource);
        // Returns when the inbound file observer took the line; the flag tells it whether the line
        // belongs to a known current run.
        if (ObserveInboundFile(item, currentFolder && !stoppedSource && _agentUiRuns.IsKnownCurrentRun(item))) return;
        // Per-file SYNC audit lines are diagnostic, not user commentary.
        if (IsPerFileSyncAuditLine(item.Line)) return;
        // Error stream lines get an "ERR: " prefix in the log.
        var display = item.Kind == VellaTor.Launcher.Cross.Services.AgentUiEventKind.Error ? "ERR: " + item.Line : item.Line;
        // Output lines are humanized from the source line, with the folder's display name.
        AppendAgentLog(display, item.Kind == VellaTor.Launcher.Cross.Services.AgentUiEventKind.Output
            ? SyncActivityFormatter.TryHumanize(item.Line, FolderDisplayNameForLog(item.FolderId))
            : null);
        // A root binding refusal is applied only for output from the known current run, and not
        // when that run's refusal was already retired; if the run has no status yet, the
        // structured status is invalidated first.
        if (_accountGeneration.IsCurrent(item.AccountGeneration) && currentFolder && !stoppedSource &&
            item.Kind == VellaTor.Launcher.Cross.Services.AgentUiEventKind.Output &&
            _agentUiRuns.IsKnownCurrentRun(item) &&
            _rootBindingRetiredRefusalRuns.GetValueOrDefault(item.FolderId) != item.RunId &&
            string.Equals(item.Line, RootBindingRefusedLine, StringComparison.Ordinal))
        {
            if (!_agentUiRuns.HasCurrentRunStatus(item.FolderId)) InvalidateStructuredFolderStatus(item.FolderId);
            ApplyRootBindingLine(item.FolderId, item.Line);
            return;
        }
        // Past this point only lines from a complete run of the current folder feed telemetry,
        // scans and status.
        if (!_accountGeneration.IsCurrent(item.AccountGeneration) || !currentFolder || stoppedSource || !_agentUiRuns.IsComplete(item)) return;
        if (item.Kind == VellaTor.Launcher.Cross.Services.AgentUiEventKind.Output)
        {
            // Counter identity is trusted only while the run is not arithmetic-suspect.
            _telemetry.ProcessAgentLogLineAt(item.Line, item.FolderId, item.ObservedUtc,
                !_agentUiRuns.IsArithmeticSuspect(item));
            ObserveFolderScan(item);
            if (IsRelayAcceptedUploadLine(item.Line)) NoteRelayProgress(item.ObservedUtc);
        }
        // The safe root binding result is applied only while the run is live.
        if (item.Kind == VellaTor.Launcher.Cross.Services.AgentUiEventKind.Output && _agentUiRuns.IsLive(item) &&
            string.Equals(item.Line, "[sync][ROOT-BINDING] result=safe", StringComparison.Ordinal))
        {
            ApplyRootBindingLine(item.FolderId, item.Line);
            return;
        }
        // A folder that already carries the agent's structured STATUS is driven by that
        // protocol; its presentation reducer owns the final state and the raw log
        // text must not also steer it. This keeps [sync][...] lines presentation only,
        // save a critical one (root removed, disk full), a live truth no STATUS carries.
        if (!_structuredFolders.Contains(item.FolderId) || CriticalSignalOf(item) != FolderStatusSignal.None)
        {
            UpdateFolderVmStatusAt(item.Line, item.FolderId, item.ObservedUtc);
        }
    }

    /// <summary>
    /// Reports once, when the consecutive rejection count reaches exactly 5; counts of 4 or 6
    /// report nothing. The telemetry tag tells whether the folder needs a new run to restore its
    /// identity.
    /// </summary>
    private void NoteAgentStatusRejected(VellaTor.Launcher.Cross.Services.AgentUiEvent item)
    {
        var rejectionCount = _agentUiRuns.NoteStatusRejected(item);
        if (rejectionCount != 5) return;
        var identityUnknown = _agentUiRuns.NeedsNewRun(item.FolderId);
        DiagLog.Warn("AGENT-UI", $"live agent STATUS rejected {rejectionCount} times in a row; needs-new-run={identityUnknown}");
        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
            $"The launcher refused {rejectionCount} consecutive STATUS reports from a live agent; " +
            $"the folder shows no confirmed status while it syncs (needs-new-run={identityUnknown}).",
            "agent-ui",
            new[]
            {
                identityUnknown ? "launcher-agent-status-rejected-lifecycle" : "launcher-agent-status-rejected"
            });
    }

    /// <summary>
    /// Records the consume result with a snapshot of the folder's current run id, liveness and
    /// incompleteness taken when the event was handled.
    /// </summary>
    private void ObserveAgentUiConsume(VellaTor.Launcher.Cross.Services.AgentUiEvent item, string result, bool currentFolder, bool stoppedSource,
        bool? reportFolderMatches = null) => _agentUiBoundaryProbe.Observe(item, "consume", result, true,
            null, currentFolder, stoppedSource, _agentUiRuns.CurrentRunId(item.FolderId),
            _agentUiRuns.IsLive(item), _agentUiRuns.IsIncomplete(item.FolderId),
            reportFolderMatches);
}
