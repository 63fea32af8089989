/*
 * Decides whether this device's relay should be shown as down, repaints the sidebar and folder
 * banners from one set of facts, keeps the local device name in step with the server, and polls
 * folder membership and subscriptions. Relay-down evidence combines the relay path status, fresh
 * per-folder status reports, the last account poll and the last observed upload progress. Folder
 * polling and clipboard readiness capture an account generation before they start. After each
 * await they re-check that generation, so results from a signed-out or switched account are
 * dropped. Parked folders share _folderGoneParkedUntilUtc with the polling pass, which skips them
 * until their recheck time passes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Core.Sync;
using VellaTor.Core.Localization;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Builds the evidence for IsThisDeviceRelayDown from current state and hands it to the static
    /// rule, so the rule itself stays testable without the window.
    /// </summary>
    private bool ThisDeviceRelayDownEvidence(DateTimeOffset now)
    {
        var context = CaptureDevicePresentationContext();
        var accountPoll = _deviceReachability.Read(context, now);
        // Keeps only reports received no later than now and no older than
        // DeviceReachabilityEvidence.Freshness. A report exactly Freshness old still counts. Null
        // statuses are dropped here, so the indexer in Select always finds a value.
        var reports = _folderViewModels
            .Where(vm => _lastStatusReceivedUtcByFolder.TryGetValue(vm.FolderId, out var receivedUtc)
                         && receivedUtc <= now
                         && now - receivedUtc <= DeviceReachabilityEvidence.Freshness
                         && _lastStatusByFolder.GetValueOrDefault(vm.FolderId) is not null)
            .Select(vm => new ReceivedSyncStatus(_lastStatusByFolder[vm.FolderId],
                _lastStatusReceivedUtcByFolder[vm.FolderId]))
            .ToArray();
        // The poll's observation time is passed only when that poll succeeded; a failed or missing
        // poll contributes no answered-at time.
        return IsThisDeviceRelayDown(_lastRelayPathStatus, _relayUnreachableProbeStartedUtc, reports, accountPoll,
            accountPoll == DeviceCatalogRefreshResult.Ok ? _deviceReachability.ObservedAtUtc : null,
            _lastRelayProgressUtc);
    }

    /// <summary>
    /// Down when the instantaneous test says so, or when the sidebar has shown unreachable since
    /// some time and nothing has answered since then. Example: unreachable since 10:00 with relay
    /// progress at 10:02 means the second branch is false.
    /// </summary>
    internal static bool IsThisDeviceRelayDown(NetworkPathStatus relayPath,
        DateTimeOffset? sidebarUnreachableSinceUtc, IReadOnlyCollection<ReceivedSyncStatus> reports,
        DeviceCatalogRefreshResult? accountPoll, DateTimeOffset? accountPollOkAtUtc, DateTimeOffset? relayProgressUtc)
        => IsThisDeviceRelayDown(relayPath,
            reports.Select(r => r.Report).ToArray(), accountPoll)
           || (sidebarUnreachableSinceUtc is { } since
               && !HasRelayAnsweredSince(since, reports, accountPoll, accountPollOkAtUtc, relayProgressUtc));

    /// <summary>
    /// Three signals count as an answer at or after since: a successful account poll, recorded
    /// relay progress, or a folder report that is idle, verified and cause-free with
    /// LastVerifiedUtc at or after since. A null timestamp makes its comparison false.
    /// </summary>
    internal static bool HasRelayAnsweredSince(DateTimeOffset since, IReadOnlyCollection<ReceivedSyncStatus> reports,
        DeviceCatalogRefreshResult? accountPoll, DateTimeOffset? accountPollOkAtUtc, DateTimeOffset? relayProgressUtc)
        => (accountPoll == DeviceCatalogRefreshResult.Ok && accountPollOkAtUtc >= since)
           || relayProgressUtc >= since
           || reports.Any(r => r.Report is { Cause: SyncCause.None, Phase: SyncPhase.Idle, Verified: true } report
                               && report.LastVerifiedUtc >= since);

    /// <summary>
    /// True only when upload counters move forward within one agent instance. Example: previous
    /// Uploading with 3 files and 100 bytes, report Uploading with 3 files and 150 bytes gives
    /// true. The same counters give false.
    /// </summary>
    internal static bool ShowsRelayProgress(SyncStatusReport previous, SyncStatusReport report)
    {
        if (report.Cause != SyncCause.None)
        {
            return false;
        }
        // Counters from a different agent instance start over, so comparing them with the previous
        // report would mean nothing.
        if (previous is not null
            && !string.Equals(previous.AgentInstanceId, report.AgentInstanceId, StringComparison.Ordinal))
        {
            return false;
        }
        // A first report, or one that follows a non-upload phase, counts when it shows any nonzero
        // file or byte count.
        return report.Phase == SyncPhase.Uploading
               && (report.FilesDone > 0 || report.BytesDone > 0)
               && (previous is null
                   || previous.Phase != SyncPhase.Uploading
                   || report.FilesDone > previous.FilesDone
                   || report.BytesDone > previous.BytesDone);
    }

    internal static bool IsRelayAcceptedUploadLine(string line)
        => RelayAcceptedUploadLine.IsMatch(line);

    /// <summary>
    /// Keeps _lastRelayProgressUtc from moving backward; an equal or older observation is ignored
    /// and triggers no repaint.
    /// </summary>
    private void NoteRelayProgress(DateTimeOffset observedUtc)
    {
        if (_lastRelayProgressUtc is { } seen && seen >= observedUtc)
        {
            return;
        }

        _lastRelayProgressUtc = observedUtc;
        // A repaint matters only while the unreachable probe is running. Post queues it on the UI
        // thread, so callers on any thread can report progress.
        if (_relayUnreachableProbeStartedUtc is not null)
        {
            Dispatcher.UIThread.Post(UpdateThisDeviceCoherence);
        }
    }

    /// <summary>
    /// Names the two sidebar detail keys that the UI treats as the relay being unreachable.
    /// </summary>
    internal static bool PresentsRelayUnreachable(string detailKey)
        => detailKey is "Shell_VellaTorUnreachable" or "Shell_NoInternet";

    /// <summary>
    /// Instantaneous test: an unhealthy relay path, or folder reports plus the account poll showing
    /// the device server unreachable.
    /// </summary>
    internal static bool IsThisDeviceRelayDown(NetworkPathStatus relayPath,
        IReadOnlyCollection<SyncStatusReport> reports,
        DeviceCatalogRefreshResult? accountPoll)
        => relayPath is NetworkPathStatus.RelayUnhealthy
           || IsDeviceServerUnreachable(reports, accountPoll);

    // The single coherence pass: sidebar status line and the per-folder
    // "Not syncing" banner repaint together from the same current facts.
    private void UpdateThisDeviceCoherence()
    {
        // Each control may still be null while the window is being built, so each repaint is
        // guarded separately.
        if (ConnectionBadge is not null)
        {
            UpdateConnectionBadge();
        }
        if (NotSyncingBanner is not null)
        {
            RefreshDeviceSyncBanner();
        }

        if (_devicesView is null)
        {
            return;
        }

        // Every folder's state goes through CoherenceStateFor first, so held changes and queued
        // uploads shape the summary the same way each time.
        var states = _folderViewModels
            .Select(f => CoherenceStateFor(f.SyncState, _heldLocalChangesByFolder.ContainsKey(f.FolderId),
                _lastStatusByFolder.GetValueOrDefault(f.FolderId)))
            .ToList();
        // A transient identity block is reported as the server being
        // unreachable, not as a blocked identity.
        var summary = DeviceStatusSummary.FromFolderStates(states,
          IsDeviceIdentityBlocked && !IsDeviceIdentityBlockTransient,
          CurrentDeviceServerUnreachable() || IsDeviceIdentityBlockTransient)
            .WithKeyStoreUnavailable(KeyStoreUnavailableShown);
        _devicesView.SetThisDeviceCoherence(summary);
    }

    /// <summary>
    /// Held local changes turn InSync or NoDevices into Error, so the summary never claims
    /// everything is synced. That check runs first. Example: NoDevices with held changes stays
    /// Error even with queued uploads. Without held changes, a NoDevices report caused by
    /// NoRecipients with 2 queued uploads becomes Idle.
    /// </summary>
    internal static FolderSyncState CoherenceStateFor(FolderSyncState state, bool heldLocalChanges,
        SyncStatusReport report)
    {
        if ((state is FolderSyncState.InSync or FolderSyncState.NoDevices) && heldLocalChanges)
        {
            return FolderSyncState.Error;
        }
        if (state == FolderSyncState.NoDevices && report is not null
            && report.Cause == SyncCause.NoRecipients && report.QueuedUploads > 0)
        {
            return FolderSyncState.Idle;
        }
        return state;
    }

    private void ClearDeviceRoster()
    {
        // While the QA send-roster fixture is active, the roster is left as loaded.
        if (_qaSendRosterFixture)
        {
            return;
        }
        // Every roster copy is emptied together: devices, manual send targets, send combo items
        // and signature, and clipboard peers. The views are then refreshed with the roster marked
        // unknown.
        _thisDeviceOnline = false;
        _devices.Clear();
        _manualTransferTargets.Clear();
        _manualSendView.LoadDevices(_manualTransferTargets);
        SendTargetDeviceComboBox.Items.Clear();
        _sendTargetDeviceSignature = string.Empty;
        _clipboardDevices.Clear();
        _clipboardSelfDeviceId = string.Empty;
        SetAccountRosterKnown(false);
        UpdateClipboardDevicesVisibility();
        RefreshDevicesView();
    }

    /// <summary>Wins-over-OS display precedence; pure rule in
    /// <see cref="LauncherHelpers.ResolveDefaultDeviceName"/>.</summary>
    private string DisplayDeviceName => LauncherHelpers.ResolveDefaultDeviceName(
        _deviceName,
        Environment.MachineName,
        LauncherRuntimeOptions.IsIsolatedProfile,
        Environment.GetEnvironmentVariable("VELLATOR_DEVICE_NAME"));

    /// <summary>
    /// A stored name is returned trimmed. Otherwise the resolved display name is published and
    /// saved, and the value just stored is returned.
    /// </summary>
    private string EnsureLocalDeviceName()
    {
        if (!string.IsNullOrWhiteSpace(_deviceName))
        {
            return _deviceName.Trim();
        }

        PublishLocalDeviceName(DisplayDeviceName);
        SaveSettings();
        return _deviceName;
    }

    private void PublishLocalDeviceName(string name)
    {
        _deviceName = name;
        ThisDeviceNameTextBlock.Text = name;
        _settingsView?.UpdateDeviceName(name);
    }

    /// <summary>
    /// A null or blank server name is ignored. An ordinal match with the current name also returns
    /// early, so no redundant save or log line happens.
    /// </summary>
    private void AdoptServerSelfName(string serverName)
    {
        var adopted = (serverName ?? string.Empty).Trim();
        if (adopted.Length == 0
            || string.Equals(adopted, _deviceName, StringComparison.Ordinal))
        {
            return;
        }

        DiagLog.Step("AUTH", $"adopting server device name '{adopted}' (was '{_deviceName}')");
        PublishLocalDeviceName(adopted);
        SaveSettings();
    }

    /// <summary>Resolves a signed-in OWNER's self-name disagreement per
    /// <see cref="LauncherHelpers.ResolveSelfNameAction"/>: clear a confirmed
    /// rename, retry a pending one, or adopt the server's name — never a
    /// silent unconditional adopt over a local value the user changed.</summary>
    private async Task ReconcileSelfNameAsync(string serverName, Func<bool>? isCurrent = null)
    {
        // A null isCurrent means no caller check; only an explicit false aborts.
        if (isCurrent?.Invoke() == false)
        {
            return;
        }
        // An action without a case here does nothing.
        switch (LauncherHelpers.ResolveSelfNameAction(serverName, _deviceName, _pendingSelfRename))
        {
            case LauncherHelpers.SelfNameAction.ClearPending:
                DiagLog.Ok("AUTH", $"server confirmed self-rename '{_pendingSelfRename}'");
                _pendingSelfRename = null;
                return;
            case LauncherHelpers.SelfNameAction.Adopt:
                AdoptServerSelfName(serverName);
                return;
            case LauncherHelpers.SelfNameAction.RetryRename:
                await RetrySelfRenameAsync(isCurrent);
                return;
        }
    }

    private async Task RetrySelfRenameAsync(Func<bool>? isCurrent = null)
    {
        // StillCurrent needs both the caller's check and an unchanged transfer context. It runs
        // before and after the request, so a result that arrives after a context change is
        // discarded.
        var confirmation = CaptureTransferContext();
        bool StillCurrent() => isCurrent?.Invoke() != false && IsCurrentTransferContext(confirmation);
        if (!StillCurrent())
        {
            return;
        }
        var pending = _pendingSelfRename;
        if (string.IsNullOrWhiteSpace(pending))
        {
            return;
        }
        // The URL is trimmed, with trailing slashes removed. A blank or non-absolute URL returns
        // early and keeps the pending rename for a later retry.
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');

        NameChangeResult result;
        if (string.IsNullOrWhiteSpace(serverUrl)
            || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            return;
        }

        // StillCurrent is also given to the client along with the relay token.
        var client = BuildAccountNameClient(serverUrl,
            _auth.GetApiTokenForRelay(RelayEndpointResolver.ResolveApiBaseUrl(serverUrl)),
            StillCurrent);
        result = await client.RenameDeviceAsync(serverUrl, _deviceId, pending);
        if (!StillCurrent())
        {
            return;
        }

        if (result.IsSuccess)
        {
            _pendingSelfRename = null;
            DiagLog.Ok("AUTH", $"pending self-rename '{pending}' reached the server");
            return;
        }

        // Final rejections are NameTaken, NameInvalid, or an HTTP status from 400 to 499 other
        // than 401. Example: 409 clears the pending name and logs it. A 401 or 503 falls through
        // and keeps it.
        var definitiveRejection = result.Outcome is NameChangeOutcome.NameTaken or NameChangeOutcome.NameInvalid
            || (result.Outcome == NameChangeOutcome.HttpFailure
                && result.StatusCode is >= 400 and < 500
                && result.StatusCode != 401);
        if (definitiveRejection)
        {
            _pendingSelfRename = null;
            AppendUserLog(
                $"The server rejected the device name \"{pending}\" (HTTP {result.StatusCode}); keeping the server's name.");
            return;
        }

        // Transient (network / 401 / 5xx): keep _pendingSelfRename so the next
        // poll retries.
    }

    /// <summary>
    /// Posts a desktop notification card for every account device that the
    /// notification tracker reports as newly seen in this roster snapshot, then
    /// refreshes own-device grants and clipboard peer readiness.
    /// </summary>
    private void NotifyNewAccountDevices(IReadOnlyList<AccountDeviceInfo> accountDevices)
    {
        // Key by the signed-in owner; _verifiedUserId is only a fallback for
        // when no account session is loaded yet.
        var ownerUserId = _auth.ReadAccountSession()?.OwnerUserId;
        // The verified user id is used when the session has no owner id.
        if (string.IsNullOrWhiteSpace(ownerUserId))
        {
            ownerUserId = _verifiedUserId;
        }
        // With no owner at all, no notification or readiness work runs.
        if (string.IsNullOrWhiteSpace(ownerUserId))
        {
            return;
        }

        // Live devices are keyed by id, ignoring case. Revoked devices and devices without an id
        // take no part in new-device detection.
        var liveById = accountDevices
            .Where(device => !device.IsRevoked && !string.IsNullOrWhiteSpace(device.DeviceId))
            .ToDictionary(device => device.DeviceId, device => device, StringComparer.OrdinalIgnoreCase);
        // The tracker receives the owner, the live ids and this device's id, and returns the ids
        // it treats as new for this snapshot.
        var newIds = _accountDeviceNotifications.Observe(ownerUserId, liveById.Keys, _deviceId);
        foreach (var deviceId in newIds)
        {
            if (!liveById.TryGetValue(deviceId, out var device))
            {
                continue;
            }

            // A blank device name falls back to the id in the notification text.
            var deviceName = string.IsNullOrWhiteSpace(device.DeviceName) ? deviceId : device.DeviceName;
            DiagLog.Step("AUTH", $"device_added noticed device={deviceId}");
            var (title, body) = BuildDeviceAddedNotificationCopy(deviceName);
            var (activityMarkup, activityPlain) = BuildDeviceAddedActivityLog(title, body);
            // The same text goes to the Activity log and to the desktop card.
            AppendLogCore(activityMarkup, reportTelemetry: true, friendly: activityPlain);
            ShowNotificationCard(NotificationCategory.Attention, title, body);
        }
        // Grant import and grant checks run on every roster snapshot, whether or not any device is
        // new.
        TriggerAutoOwnDeviceGrantImportFromRosterIfNeeded(accountDevices);
        TriggerAutoOwnDeviceGrantsFromRosterIfNeeded(accountDevices);
        // A peer is not ready when it is another active, non-agent device that published an E2E
        // key but is not yet clipboard-ready. Peers with no key are not counted.
        var notReadyPeers = accountDevices
            .Where(d => !d.IsRevoked && !d.IsThisDevice && !d.IsServerAgent
                        && !string.IsNullOrWhiteSpace(d.E2ePublicKey) && !d.ClipboardE2eReady)
            .ToList();
        var hasNotReadyPeers = notReadyPeers.Count > 0;
        _clipboardSync.NotePeerClipboardReadinessRoster(
            ClipboardSyncService.PeerClipboardNotReadyKey(notReadyPeers
                .Select(d => (d.DeviceId, d.E2ePublicKey))),
            newIds.Count > 0);
        // Clipboard sync is woken only when a device is new or a peer is still not ready. The
        // readiness task is not awaited.
        if (!_isClosing && !Volatile.Read(ref _signOutInProgress)
            && ((newIds.Count > 0) || hasNotReadyPeers))
        {
            _clipboardSync.NotifyAccountDevicesChanged();
            _ = EnsureManualClipboardPeerReadinessAsync(false);
        }
    }

    /// <summary>
    /// The generation is captured before the first await. After each await, the method stops on
    /// closing, sign-out or an account change.
    /// </summary>
    private async Task EnsureManualClipboardPeerReadinessAsync(bool force)
    {
        if (_isClosing || Volatile.Read(ref _signOutInProgress))
        {
            return;
        }

        var generation = _accountGeneration.Capture();
        var publishedPeerKeys = await _clipboardSync.EnsurePeerClipboardReadinessAsync(force);
        // The roster is refreshed only when the readiness step reports published peer keys.
        if (!publishedPeerKeys || _isClosing || Volatile.Read(ref _signOutInProgress)
            || !_accountGeneration.IsCurrent(generation))
        {
            return;
        }
        await RefreshDevicesAsync();

        // A peer may publish its key a few seconds after first appearing; one
        // bounded second roster refresh closes that first-join window.
        await Task.Delay(3500);
        if (_isClosing || Volatile.Read(ref _signOutInProgress) || !_accountGeneration.IsCurrent(generation))
        {
            return;
        }
        // The second refresh happens only if a clipboard-enabled target is still not ready after
        // the delay.
        if (_manualTransferTargets.Any(d => d.ClipboardEnabled && !d.ClipboardE2eReady))
        {
            await RefreshDevicesAsync();
        }
    }

    /// <summary>
    /// Title and body come from localization, with the device name in the body.
    /// </summary>
    private static (string Title, string Body) BuildDeviceAddedNotificationCopy(string deviceName)
        => (Loc.T("Main_DeviceAdded_Title"), Loc.TF("Main_DeviceAdded_Body", deviceName));

    /// <summary>(user)-prefixed Activity line mirroring what the desktop toast
    /// shows, so an automatic desktop event is always visible inside the app.</summary>
    private static (string Markup, string Plain) BuildDeviceAddedActivityLog(string title, string body)
        => ("(user) [device_added] " + title + ": " + body, "(user) " + title + ": " + body);

    /// <summary>
    /// Runs through _folderMembersRefreshGate. When devicesRefreshed is given, it is awaited only
    /// before the subscription pass, so the members pass does not wait for it.
    /// </summary>
    private Task CheckFolderMembersAsync(Task? devicesRefreshed = null)
        => _folderMembersRefreshGate.RunAsync(() => CheckFolderMembersCoreAsync(devicesRefreshed));

    /// <summary>
    /// Two passes over the same folders: member rosters first, then subscriptions. Pending folder
    /// removals are persisted at the start and at the end. The account generation is checked after
    /// every await, and any change abandons the rest.
    /// </summary>
    private async Task CheckFolderMembersCoreAsync(Task? devicesRefreshed)
    {
        await PersistPendingFolderRemovalsOnUiThreadAsync();
        var generation = _accountGeneration.Capture();
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl)
            || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            return;
        }

        var apiBase = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
        await ReconcileRootFlagsAsync();
        if (!_accountGeneration.IsCurrent(generation))
        {
            return;
        }
        var nowUtc = DateTimeOffset.UtcNow;
        // Folders parked until a later time are skipped. Both passes use this snapshot, even if
        // the live list changes during the awaits.
        var foldersToPoll = _folderViewModels.ToList()
          .Where(folder => !(_folderGoneParkedUntilUtc.TryGetValue(folder.FolderId, out var until) && until > nowUtc))
          .ToList();
        // Credentials are resolved once for both passes. Failures log only the exception type, and
        // the folder is left out of the dictionary.
        var folderTokens = await ResolveAvailableFolderCredentialsAsync(
          foldersToPoll.Select(folder => folder.FolderId),
          folderId => _auth.ResolveFolderApiTokenAsync(folderId),
          static (folderId, ex) =>
            DiagLog.Warn("FOLDER-AUTH", $"credential resolution failed folder={folderId}: {ex.GetType().Name}"));
        if (!_accountGeneration.IsCurrent(generation))
        {
            return;
        }
        var activeCollaboratorByFolder = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in foldersToPoll)
        {
            activeCollaboratorByFolder[folder.FolderId] = folder.IsShared;
        }
        foreach (var vm in foldersToPoll)
        {
            try
            {
                // A folder without a token shows a member-count failure and is skipped.
                if (!folderTokens.TryGetValue(vm.FolderId, out var folderToken))
                {
                    await Dispatcher.UIThread.InvokeAsync(() => ApplyMemberCountFailure(vm));
                    if (!_accountGeneration.IsCurrent(generation))
                    {
                        return;
                    }
                    continue;
                }

                // Each members request gets its own bearer client with a 10-second timeout.
                using var http = _auth.BuildBearerClient(folderToken, TimeSpan.FromSeconds(10));
                var response = await http.GetAsync($"{apiBase}/folders/{vm.FolderId}/members");
                if (!_accountGeneration.IsCurrent(generation))
                {
                    return;
                }
                if (response.IsSuccessStatusCode)
                {
                    var dto = await response.Content.ReadFromJsonAsync<FolderMembersResponse>(
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (!_accountGeneration.IsCurrent(generation))
                    {
                        return;
                    }
                    var members = dto?.Members ?? [];
                    // Members whose status is pending, in any letter case, are left out of the
                    // active count.
                    var hasActiveCollaborator = FolderSharedness.FromActiveMemberRoster(members.Count(member =>
                        !string.Equals(member.Status, "pending", StringComparison.OrdinalIgnoreCase)));
                    activeCollaboratorByFolder[vm.FolderId] = hasActiveCollaborator;
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        vm.HasActiveCollaborator = hasActiveCollaborator;
                        ApplyMembersTooltip(vm, members);
                        RefreshDeviceSyncBanner();
                    });
                    if (!_accountGeneration.IsCurrent(generation))
                    {
                        return;
                    }
                    // The authoritative role is published after the UI update and another
                    // generation check.
                    PublishAuthoritativeFolderRole(vm.FolderId, members);
                }
                else
                {
                    // The relay no longer has this account in the folder (its owner removed it): the
                    // folder is parked and its agent stopped.
                    var refusal = await response.Content.ReadAsStringAsync();
                    // Only a refusal that FolderAccessEnded recognizes parks a folder, and
                    // projection-only folders are never parked. Other failures just move on to the
                    // next folder.
                    if (!vm.IsProjectionOnly && FolderAccessEnded(response.StatusCode, refusal))
                        await Dispatcher.UIThread.InvokeAsync(() => ParkAccessRevokedFolder(vm.FolderId));
                    continue;
                }
            }
            catch (Exception ex)
            {
                // An exception affects only its folder; the last known roster is kept and the loop
                // continues.
                DiagLog.Warn("FOLDER-MEMBERS", $"members refresh failed folder={vm.FolderId}: {ex.GetType().Name}; keeping last known roster");
            }
        }

        if (devicesRefreshed is not null)
        {
            // Waiting here lets the online map below read the caller's refreshed device lists.
            await devicesRefreshed;
            if (!_accountGeneration.IsCurrent(generation))
            {
                return;
            }
        }
        // Catalog entries go in first, then _devices overwrites the same id. Example: catalog
        // offline and _devices online gives online.
        var onlineById = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var device in _deviceCatalog.Devices.ToList())
        {
            if (!string.IsNullOrWhiteSpace(device.DeviceId))
            {
                onlineById[device.DeviceId] = device.IsOnline;
            }
        }

        foreach (var device in _devices.ToList())
        {
            if (!string.IsNullOrWhiteSpace(device.DeviceId))
            {
                onlineById[device.DeviceId] = device.IsOnline;
            }
        }

        foreach (var vm in foldersToPoll)
        {
            // The second pass repeats the missing-token failure, this time for the folder count.
            if (!folderTokens.TryGetValue(vm.FolderId, out var folderToken))
            {
                await Dispatcher.UIThread.InvokeAsync(() => ApplyFolderCountFailure(vm));
                if (!_accountGeneration.IsCurrent(generation))
                {
                    return;
                }
                continue;
            }
            var (subscriptionOutcome, subs, errorCode) = await new FolderSubscriptionClient(apiBase)
                .GetSubscriptionsWithErrorAsync(folderToken, vm.FolderId);
            if (!_accountGeneration.IsCurrent(generation))
            {
                return;
            }
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // An outcome that cannot drive selection shows a count failure. The
                // offline-recipient state is published either way.
                if (!FolderOfflineRecipientPolicy.CanDriveSelection(subscriptionOutcome))
                {
                    ApplyFolderCountFailure(vm);
                }
                else
                {
                    ApplyFolderSubscriptionState(vm, subs, onlineById);
                }
                PublishFolderOfflineRecipientState(vm, subscriptionOutcome, errorCode);
                // A receive park error, if the policy returns one, is passed to the transfer
                // coordinator.
                if (FolderOfflineRecipientPolicy.ReceiveParkError(subscriptionOutcome, errorCode) is { } parkError)
                {
                    TransferCoordinator.NotePendingTransferBlocked(parkError);
                }
                RefreshDeviceSyncBanner();
            });
            if (!_accountGeneration.IsCurrent(generation))
            {
                return;
            }
        }
        await PersistPendingFolderRemovalsOnUiThreadAsync();
    }

    /// <summary>
    /// Ids are resolved one at a time. Blank ids and case-insensitive duplicates are skipped;
    /// example: "A", "a" and " " give one call, for "A". A throwing resolver is reported and
    /// skipped. A blank token is left out.
    /// </summary>
    internal static async Task<IReadOnlyDictionary<string, string>> ResolveAvailableFolderCredentialsAsync(
        IEnumerable<string> folderIds,
        Func<string, Task<string>> resolve,
        Action<string, Exception>? resolutionFailed = null)
    {
        var resolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folderId in folderIds.Where(id => !string.IsNullOrWhiteSpace(id))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string? token;
            try
            {
                token = await resolve(folderId);
            }
            catch (Exception ex)
            {
                resolutionFailed?.Invoke(folderId, ex);
                continue;
            }
            if (!string.IsNullOrWhiteSpace(token))
            {
                resolved[folderId] = token;
            }
        }

        return resolved;
    }

    /// <summary>A members read the relay refuses because this account is no longer in the folder.</summary>
    internal static bool FolderAccessEnded(System.Net.HttpStatusCode status, string? body) =>
        status == System.Net.HttpStatusCode.Forbidden && body is not null
        && (body.Contains("not_a_member", StringComparison.Ordinal) || body.Contains("folder_access_denied", StringComparison.Ordinal));

    /// <summary>
    /// The recheck deadline makes the members poll skip this folder until then. The runner is
    /// marked parked right away, and its process is stopped on the thread pool. The runner is
    /// copied to a local first, so the background stop uses the runner from park time. Stop
    /// failures are swallowed.
    /// </summary>
    private void ParkConfirmedGoneFolder(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return;
        }

        _folderGoneParkedUntilUtc[folderId] = DateTimeOffset.UtcNow + FolderGoneRecheckInterval;
        _folderRunner.SetAccessParked(folderId, true);
        var runner = _folderRunner;
        Task.Run(() =>
        {
            try
            {
                runner.StopProcessForFolder(folderId);
            }
            catch
            {
                // Best effort.
            }
        });
    }
}
