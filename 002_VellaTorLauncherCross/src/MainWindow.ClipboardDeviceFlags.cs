/*
 * Handles several main-window jobs: dismissing a revoked join request, writing per-device
 * clipboard-sharing flags to the account server, caching and showing the clipboard device roster,
 * refreshing peer presence text, migrating stored sync folders and resetting settings to defaults.
 * A flag change from a roster toggle or the master switch goes through
 * PushDeviceClipboardFlagAsync, which takes a ticket from _clipboardFlagWrites and runs at most
 * one write per device at a time. The core write then either completes the ticket or rolls the UI
 * back to the coordinator's latest confirmed value, and starts a newer queued write if one exists.
 * A failed switch-off of this device stays in effect locally through _clipboardSelfDisablePending,
 * which later self writes obey. _clipboardReconciling is set while code changes toggles itself, so
 * those changes are not sent back to the server.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using VellaTor.Core.Sync;
using VellaTor.Core.Devices;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross
{
    public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
    {
        /// <summary>
        /// Drops the pending join request and clears the recorded join-grant recovery
        /// action, so a later join request always starts from a reset recovery state.
        /// </summary>
        private void ClearPendingJoinDecision()
        {
            // The recovery action is reset before the ids and credentials are cleared, so no
            // pending field is left set after this returns.
            ResetJoinGrantRecoveryAction();
            _pendingJoinRequestId = null;
            _pendingJoinApprovalRequest = null;
            _pendingJoinApprovalFingerprint = null;
            _pendingJoinApprovalAccessToken = null;
            _pendingJoinApprovalApiServerUrl = null;
        }

        /// <summary>
        /// A request that was already on screen was refused because its device was removed
        /// from the account while it was briefly still listed — dismiss it and tell the user
        /// why, rather than showing a bare "error" with no clear next step.
        /// </summary>
        internal void DismissRevokedRequesterRequest(string requestId, string joiningDeviceName)
        {
            // Only the request currently in the approval overlay closes the overlay and re-enables
            // its buttons; a request that was only queued is just dropped from the list below.
            if (string.Equals(_pendingJoinRequestId, requestId, StringComparison.Ordinal))
            {
                ApproveJoinOverlay.IsVisible = false;
                ClearPendingJoinDecision();
                ApproveJoinStatusText.Text = string.Empty;
                ApproveJoinAllowButton.IsEnabled = true;
                ApproveJoinDenyButton.IsEnabled = true;
            }

            // The list is rebuilt rather than changed in place. A matching id is dropped whether
            // or not it was on screen, and a missing id leaves the list as it was.
            _pendingJoinRequests = _pendingJoinRequests
                .Where(r => !string.Equals(r.JoinRequestId, requestId, StringComparison.Ordinal))
                .ToList();
            // Forgetting the id keeps the auto-show bookkeeping matched to the shortened list.
            _autoShownJoinRequestIds.Remove(requestId);
            UpdateJoinRequestBanner();

            DiagLog.Warn("JOIN", $"approve refused: the device behind joinRequest={requestId} was removed from the account — dismissed");
            // Only the call that changes the flag from 0 to 1 sends the notice, so repeated
            // revocations are logged locally but reported once.
            if (Interlocked.Exchange(ref _revokedRequesterReported, 1) == 0)
            {
                Telemetry.CaptureNotice(
                    "join approval refused: the requesting device was removed from the account; the request was dismissed",
                    "join-approve", "launcher-approve-requester-revoked");
            }

            ShowToast(Loc.T("Main_ToastTitle_Device"), InviteService.RequesterRevokedMessage(joiningDeviceName));
        }

        private void ClipboardDeviceToggled(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Rollback and cache seeding set IsOn from code while this flag is up; without this
            // check those changes would be written back to the server as if the user had made
            // them.
            if (_clipboardReconciling) return;
            if (e.PropertyName != nameof(ClipboardDeviceViewModel.IsOn)) return;
            if (sender is not ClipboardDeviceViewModel vm) return;
            AppendUserLog($"Clipboard sharing {(vm.IsOn ? "enabled" : "disabled")} for {vm.DeviceName}.");
            // The write runs without being awaited; its failures are handled by rolling back the
            // toggle rather than by this handler.
            _ = PushDeviceClipboardFlagAsync(vm.DeviceId, vm.IsOn);
        }

        // The master switch is the local-device flag. Returns the in-flight write task so a
        // caller can await its completion.
        private Task PushSelfClipboardFlagAsync(bool enabled)
        {
            // If the stored clipboard self id is blank, the launcher's own device id is used
            // instead.
            var id = string.IsNullOrWhiteSpace(_clipboardSelfDeviceId) ? _deviceId : _clipboardSelfDeviceId;
            return PushDeviceClipboardFlagAsync(id, enabled, isSelf: true);
        }

        private void AdoptSelfClipboardServerStamp(long serverStamp)
        {
            // A repeated stamp is ignored, so settings are not saved again when nothing changed.
            if (serverStamp == _clipboardSelfServerStampMs) return;
            _clipboardSelfServerStampMs = serverStamp;
            // A non-zero stamp means the server holds a confirmed value for this device, so the
            // forgotten-baseline marker is cleared; a zero stamp leaves the marker as it is.
            if (serverStamp != 0) _clipboardBaselineForgotten = false;
            SaveSettingsWithFolderRefresh(refreshFolderViewModels: false);
        }

        private async Task PushDeviceClipboardFlagAsync(string deviceId, bool enabled, bool isSelf = false)
        {
            // A pending switch-off of this device wins over any requested value.
            if (isSelf && _clipboardSelfDisablePending) enabled = false;
            // The transfer context is captured once here; every later await is followed by a check
            // against it, so a write started before sign-out or closing stops quietly.
            var owner = CaptureTransferContext();
            if (!IsCurrentClipboardFlagOwner(owner)) return;
            _clipboardFlagWrites.BindOwner(owner);
            // Begin records the requested value and returns a ticket; a newer Begin for the same
            // device makes older tickets stale, which IsCurrent detects.
            var write = _clipboardFlagWrites.Begin(deviceId, enabled);
            // There is one semaphore per device id, so writes to the same device run one after
            // another while writes to different devices can overlap.
            var writeGate = _clipboardFlagWriteGates.GetOrAdd(write.DeviceId, _ => new SemaphoreSlim(1, 1));
            await writeGate.WaitAsync();
            try
            {
                if (!IsCurrentClipboardFlagOwner(owner)) return;
                // A write that was replaced while it waited for the gate does not call the server;
                // it completes as superseded, which can start the newest queued value.
                if (!_clipboardFlagWrites.IsCurrent(write))
                {
                    CompleteSupersededClipboardFlagWrite(write, isSelf);
                    return;
                }
                await PushDeviceClipboardFlagCoreAsync(write, deviceId, enabled, isSelf, owner);
            }
            finally
            {
                // Abandon runs on every exit path, including early returns and exceptions, before
                // the gate is released for the next waiter.
                _clipboardFlagWrites.Abandon(write);
                writeGate.Release();
            }
        }

        private async Task PushDeviceClipboardFlagCoreAsync(ClipboardFlagWriteCoordinator.WriteTicket write, string deviceId, bool enabled, bool isSelf, TransferOperationContext owner)
        {
            if (!IsCurrentClipboardFlagOwner(owner)) return;
            var apiServerUrl = owner.RelayBaseUrl;
            // A missing server URL or device id is treated as unreachable, and the toggle returns
            // to the last confirmed state through the rollback path.
            if (string.IsNullOrWhiteSpace(apiServerUrl) || string.IsNullOrWhiteSpace(deviceId))
            {
                // A failed switch-off of this device is not reported; it stays pending locally.
                if (!isSelf || enabled) Telemetry.CaptureNotice(
                    enabled
                        ? "Clipboard ON could not be pushed to the server (no session/url); the pending switch will return to the last confirmed state."
                        : "Clipboard OFF could not be pushed to the server (no session/url); the pending switch will return to the last confirmed state.",
                    "clipboard", "clipboard-selfflag-push-no-session", enabled ? "enable" : "disable");
                RollBackClipboardFlagWrite(write, isSelf, InviteFailureReason.ServerUnreachable);
                return;
            }
            try
            {
                var accessToken = await ResolveAccountBearerAsync(apiServerUrl);
                if (!IsCurrentClipboardFlagOwner(owner)) return;
                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    if (!isSelf || enabled) Telemetry.CaptureNotice(
                        "Clipboard sharing flag could not be pushed because the account session is unavailable.",
                        "clipboard", "clipboard-selfflag-push-no-session", enabled ? "enable" : "disable");
                    RollBackClipboardFlagWrite(write, isSelf, InviteFailureReason.AuthRejected);
                    return;
                }

                var inviteService = new InviteService(apiServerUrl, string.Empty, AppendLog);
                // Only enabling this device prepares readiness first; switch-offs and writes for
                // other devices go straight to the server call.
                if (enabled && isSelf)
                {
                    // Re-publish our readiness bundle before enabling, so peers can encrypt to a
                    // key that exists on this machine.
                    await _clipboardSync.PrepareE2eReadinessAsync(true);
                }
                if (!IsCurrentClipboardFlagOwner(owner)) return;
                InviteResult<long>? result = null;
                // Up to five calls are made. A retry happens only when enabling fails with
                // ClipboardE2eDeviceNotReady while the ticket is still current, so the longest
                // wait is four 1200 ms pauses, about 4.8 seconds.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    if (!IsCurrentClipboardFlagOwner(owner)) return;
                    if (!_clipboardFlagWrites.IsCurrent(write))
                    {
                        CompleteSupersededClipboardFlagWrite(write, isSelf);
                        return;
                    }

                    result = await inviteService.SetDeviceClipboardAsync(
                        deviceId,
                        enabled,
                        accessToken,
                        CancellationToken.None,
                        !isSelf || enabled);
                    if (!IsCurrentClipboardFlagOwner(owner)) return;
                    // Any success, any switch-off, any other failure reason, the fifth attempt or
                    // a stale ticket ends the loop, and the last result is judged below.
                    if (result.IsSuccess
                        || !enabled || result.FailureReason != InviteFailureReason.ClipboardE2eDeviceNotReady
                        || attempt == 4
                        || !_clipboardFlagWrites.IsCurrent(write))
                        break;

                    // The server does not consider this device ready yet; wait a moment,
                    // re-publish readiness and retry.
                    await Task.Delay(TimeSpan.FromMilliseconds(1200));
                    if (!IsCurrentClipboardFlagOwner(owner)) return;
                    if (!_clipboardFlagWrites.IsCurrent(write))
                    {
                        CompleteSupersededClipboardFlagWrite(write, isSelf);
                        return;
                    }
                    if (isSelf) await _clipboardSync.PrepareE2eReadinessAsync(true);
                }

                // The loop always runs at least once before reaching here, because every path out
                // of an attempt before the call returns from the method.
                if (result.IsSuccess)
                {
                    // A switch-off of this device without a server stamp is not confirmed.
                    if (isSelf && !enabled && result.Value <= 0)
                    {
                        RollBackClipboardFlagWrite(write, isSelf, InviteFailureReason.ServerUnreachable);
                        return;
                    }
                    // Complete returns false when this ticket no longer owns the device's state. A
                    // newer queued value is then pushed and this result does not change the UI.
                    if (!_clipboardFlagWrites.Complete(write, true, result.Value, out var latestEnabled, out var hasNewer, out var newerEnabled))
                    {
                        if (hasNewer) _ = PushDeviceClipboardFlagAsync(deviceId, newerEnabled, isSelf);
                        return;
                    }
                    // A confirmed switch-off of this device clears all pending-off state, so later
                    // self writes are no longer forced to false, and it stores the server stamp if
                    // one was given.
                    if (isSelf && !enabled)
                    {
                        _clipboardSelfDisablePending = false;
                        _clipboardPendingOffStampMs = 0L;
                        _clipboardSelfDisableFailureNoticed = false;
                        if (result.Value > 0) _clipboardSelfServerStampMs = result.Value;
                        SaveSettings();
                        return;
                    }
                    // A confirmed switch-on adopts a positive server stamp; a stamp of zero or
                    // less is not stored.
                    if (isSelf && result.Value > 0) AdoptSelfClipboardServerStamp(result.Value);
                }
                else
                {
                    DiagLog.Warn("CLIPBOARD", $"set clipboard flag failed device={deviceId} reason={result.FailureReason}");
                    if (!isSelf || enabled) Telemetry.CaptureNotice(
                        $"Clipboard sharing flag write rejected (enabled={enabled}): {result.FailureReason}",
                        "clipboard", "clipboard-flag-write-rejected", enabled ? "enable" : "disable");
                    RollBackClipboardFlagWrite(write, isSelf, result.FailureReason);
                }
            }
            catch (Exception ex)
            {
                // When the window is closing or the account changed, the exception is dropped
                // without logging or rollback.
                if (!IsCurrentClipboardFlagOwner(owner)) return;
                DiagLog.Warn("CLIPBOARD", $"set clipboard flag error device={deviceId}: {ClipboardSyncService.FormatExceptionForLog(ex)}");
                if (!isSelf || enabled) Telemetry.CaptureError($"Clipboard sharing flag write failed (enabled={enabled})", ex);
                RollBackClipboardFlagWrite(write, isSelf, InviteFailureReason.ServerUnreachable);
            }
        }

        private bool IsCurrentClipboardFlagOwner(TransferOperationContext owner)
            => !_isClosing && !_accountTeardownInProgress && IsCurrentTransferContext(owner);

        private void CompleteSupersededClipboardFlagWrite(ClipboardFlagWriteCoordinator.WriteTicket write, bool isSelf)
        {
            // Passing false with a zero stamp closes the stale ticket without confirming anything;
            // only a queued newer value is acted on.
            _clipboardFlagWrites.Complete(write, false, 0, out _, out var hasNewer, out var newerEnabled);
            if (hasNewer) _ = PushDeviceClipboardFlagAsync(write.DeviceId, newerEnabled, isSelf);
        }

        private void RollBackClipboardFlagWrite(ClipboardFlagWriteCoordinator.WriteTicket write, bool isSelf, InviteFailureReason reason)
        {
            var owned = _clipboardFlagWrites.Complete(
                write,
                false,
                0,
                out var latestEnabled,
                out var hasNewer,
                out var newerEnabled);
            // The newer write starts even when this ticket no longer owns the state, so the latest
            // request still reaches the server.
            if (hasNewer)
                _ = PushDeviceClipboardFlagAsync(write.DeviceId, newerEnabled, isSelf);
            if (!owned) return;

            // Example: the user turns this device off and the server cannot be reached.
            // write.Desired is false, so the local state is forced off, the pending marker stays
            // set, and the user sees Clipboard_LocalOffPending only the first time.
            var selfOffRollback = isSelf
                && (_clipboardSelfDisablePending || !write.Desired);
            // A repeated self switch-off failure updates the UI again but skips the log, toast and
            // telemetry once the first failure has been reported.
            var shouldNotice = !selfOffRollback || !_clipboardSelfDisableFailureNoticed;
            if (selfOffRollback)
            {
                latestEnabled = false;
                _clipboardSelfDisablePending = true;
                _clipboardSelfDisableFailureNoticed = true;
            }
            // The flag stays up through the finally block, so IsOn changes made here do not
            // trigger ClipboardDeviceToggled and start another write.
            _clipboardReconciling = true;
            string message;
            try
            {
                // For this device, the checkbox, the dashboard switch and the sync service are all
                // set to the same value and then saved. For another device, only its roster toggle
                // changes.
                if (isSelf)
                {
                    ClipboardSyncCheckBox.IsChecked = latestEnabled;
                    _dashboard.SetClipboardMasterVisual(latestEnabled);
                    if (latestEnabled) _clipboardSync.Enable();
                    else _clipboardSync.Disable();
                    SaveSettings();
                }
                else
                {
                    var roster = _clipboardDevices.FirstOrDefault(candidate =>
                        string.Equals(candidate.DeviceId, write.DeviceId, StringComparison.OrdinalIgnoreCase));
                    if (roster is not null) roster.IsOn = latestEnabled;
                }
            }
            finally
            {
                _clipboardReconciling = false;
            }
            if (!shouldNotice) return;

            if (selfOffRollback)
                Telemetry.CaptureNotice("Clipboard sharing remains OFF locally; the server change is unconfirmed and will be retried.",
                    "clipboard", "clipboard-self-disable-pending");
            // Unreachable, timeout and conflict share one message. Sign-in and key-readiness
            // failures get their own messages, and any other reason falls back to the general
            // E2E-unavailable text.
            message = selfOffRollback
                ? Loc.T("Clipboard_LocalOffPending")
                : reason switch
                {
                    InviteFailureReason.ServerUnreachable or InviteFailureReason.Timeout or InviteFailureReason.Conflict
                        => Loc.T("Send_ClipboardPolicyUnavailable"),
                    InviteFailureReason.AuthRejected => Loc.T("Send_ClipboardSignInRequired"),
                    InviteFailureReason.ClipboardE2eDeviceNotReady => Loc.T("Send_ClipboardKeyEnvelopePending"),
                    _ => Loc.T("Send_ClipboardE2EUnavailable")
                };
            AppendUserLog(message);
            ShowToast(Loc.T("Send_Clipboard"), message);
        }

        private void SeedClipboardDevicesFromCache(LauncherSettings? settings)
        {
            // The self id and stamp load even when the cached roster is empty, in which case the
            // method returns before clearing the roster or updating visibility.
            _clipboardSelfDeviceId = settings?.ClipboardSelfDeviceId ?? string.Empty;
            _clipboardSelfServerStampMs = settings?.ClipboardSelfServerStampMs ?? 0L;
            var cache = settings?.ClipboardDevices;
            if (cache is null || cache.Count == 0) return;
            var now = DateTimeOffset.UtcNow;
            var window = DevicePresencePolicy.OnlineWindow;
            // Reconcile cached names too, including this device's own name, so the
            // cached entries show distinct names.
            var idNamePairs = cache.Select(d => (d.DeviceId, d.DeviceName)).ToList();
            if (!string.IsNullOrWhiteSpace(_clipboardSelfDeviceId))
                idNamePairs.Add((_clipboardSelfDeviceId!, DisplayDeviceName));
            var resolved = DeviceViewModel.ResolveDistinctNames(
                idNamePairs, p => p.DeviceId, p => p.DeviceName);
            _clipboardReconciling = true;
            try
            {
                _clipboardDevices.Clear();
                foreach (var d in cache)
                {
                    // Entries with blank or placeholder ids are skipped and never reach the
                    // roster.
                    if (string.IsNullOrWhiteSpace(d.DeviceId) ||
                        AuthTokenService.IsPlaceholderDeviceId(d.DeviceId)) continue;
                    var isOnline = false;
                    var statusText = string.Empty;
                    IBrush statusColor = Brushes.Gray;
                    // A zero last-seen time leaves the device offline with empty gray status text
                    // instead of treating the epoch as a time it was seen.
                    if (d.LastSeenUtcMs > 0)
                    {
                        (isOnline, statusText, _, statusColor) = DeviceViewModel.FormatStatus(
                            DateTimeOffset.FromUnixTimeMilliseconds(d.LastSeenUtcMs), now, window);
                    }
                    var vm = new ClipboardDeviceViewModel
                    {
                        DeviceId = d.DeviceId,
                        DeviceName = resolved.TryGetValue(d.DeviceId, out var resolvedName)
                            ? resolvedName
                            : d.DeviceName,
                        PlatformText = string.IsNullOrWhiteSpace(d.Platform)
                            ? "device" : DevicePlatform.DisplayName(d.Platform),
                        IsOn = d.Enabled,
                        IsOnline = isOnline,
                        StatusText = statusText,
                        StatusColor = statusColor,
                        LastSeenUtcMs = d.LastSeenUtcMs
                    };
                    // The handler is attached after IsOn is set in the initializer, so seeding a
                    // cached value does not trigger a write.
                    vm.PropertyChanged += ClipboardDeviceToggled;
                    _clipboardDevices.Add(vm);
                }
            }
            finally
            {
                _clipboardReconciling = false;
            }
            UpdateClipboardDevicesVisibility();
        }

        private void NoticeClipboardResetIfFreshIdentity(AccountDeviceInfo self)
        {
            // The notice is given at most once per window, because the flag set below is checked
            // first.
            if (_clipboardResetNoticed) return;
            var priorStoredId = _settingsService.Raw?.ClipboardSelfDeviceId;
            var priorSwitch = _settingsService.Raw?.EnableClipboardSync ?? false;
            if (string.IsNullOrWhiteSpace(priorStoredId)) return;
            if (string.Equals(priorStoredId, self.DeviceId, StringComparison.Ordinal)) return;
            // All conditions must hold: a stored id exists, it differs from the server's id, the
            // local switch was on, and the server reports sharing off for the new id.
            if (!priorSwitch || self.ClipboardEnabled) return;

            _clipboardResetNoticed = true;
            AppendUserLog("Clipboard sharing was reset because this device re-registered under a new identity. Re-enable it to resume sharing.");
            // Ids are cut to at most 8 characters for telemetry; a 32-character id gives its first
            // 8, and a 5-character id is kept whole.
            var oldShort = priorStoredId.Substring(0, Math.Min(8, priorStoredId.Length));
            var newShort = self.DeviceId.Substring(0, Math.Min(8, self.DeviceId.Length));
            Telemetry.CaptureNotice(
                $"clipboard opt-in reset on fresh device id (was on; prior={oldShort} now={newShort})",
                "clipboard", "clipboard-optin-reset-fresh-device");
        }

        private void PersistClipboardRosterCacheIfChanged()
        {
            // Each cache entry stores PlatformText, the display string, in its Platform field.
            var cachableList = _clipboardDevices
                .Select(d => new ClipboardDeviceCacheEntry(d.DeviceId, d.DeviceName, d.PlatformText, d.IsOn, d.LastSeenUtcMs))
                .ToList();
            var prior = _settingsService.Raw?.ClipboardDevices ?? new List<ClipboardDeviceCacheEntry>();
            var priorSelfId = _settingsService.Raw?.ClipboardSelfDeviceId ?? string.Empty;
            // Entries are compared in order on id, name, platform and enabled flag, together with
            // the self id. LastSeenUtcMs is not compared, so a change in last-seen time alone does
            // not save settings.
            if (cachableList.Count == prior.Count &&
                cachableList.Zip(prior, (a, b) => a.DeviceId == b.DeviceId
                    && a.DeviceName == b.DeviceName
                    && a.Platform == b.Platform
                    && a.Enabled == b.Enabled).All(x => x)
                && string.Equals(priorSelfId, _clipboardSelfDeviceId, StringComparison.Ordinal))
            {
                return;
            }

            SaveSettingsWithFolderRefresh(refreshFolderViewModels: false);
        }

        private void UpdateClipboardDevicesVisibility()
        {
            // This gives three states: a list when peers exist, an empty message when the roster
            // is known to have none, and an unknown message before the roster has been loaded.
            var hasAccountPeers = _clipboardDevices.Count > 0;
            ClipboardDevicesList.IsVisible = hasAccountPeers;
            ClipboardDevicesEmpty.IsVisible = !hasAccountPeers && _accountRosterKnown;
            ClipboardDevicesUnknown.IsVisible = !hasAccountPeers && !_accountRosterKnown;
        }

        internal static string FolderDeviceCountSummary(int enabledCount, int onlineCount)
        {
            // Example: 3 enabled and 2 online uses the count-with-online text; 3 and 3 uses the
            // all-online text, and so does an online count larger than the enabled count.
            return onlineCount < enabledCount
                ? Loc.TPF("Dash_DeviceSummary_Count", enabledCount, onlineCount)
                : Loc.TPF("Dash_DeviceSummary_CountAllOnline", enabledCount);
        }

        private void RelocalizePeerPresence()
        {
            // Both refreshes are posted to the UI thread, so this can be called from any thread.
            Dispatcher.UIThread.Post(() =>
            {
                RefreshPeerPresenceHonesty();
                foreach (var folder in _folderViewModels)
                {
                    foreach (var chip in folder.DeviceChips)
                    {
                        chip.RelocalizeText();
                    }
                }
            });
        }

        private void RefreshPeerPresenceHonesty()
        {
            // One timestamp is shared, so the clipboard and devices views judge presence against
            // the same moment.
            var now = DateTimeOffset.UtcNow;
            RefreshClipboardPresence(now);
            RefreshDevicesPresence(now);
        }

        private void SetAccountRosterKnown(bool known)
        {
            if (!known)
            {
                // Marking the roster unknown always clears the sync service's known peer count,
                // even when the flag was already false.
                _clipboardSync.SetKnownPeerDeviceCount(null);
            }
            if (_accountRosterKnown == known)
            {
                return;
            }
            _accountRosterKnown = known;
            UpdateClipboardDevicesVisibility();
            _manualSendView.SetAccountRosterKnown(known);
        }

        private void ReportPreExistingRootOverlaps()
        {
            // With zero or one folder there can be no overlap.
            if (_folders.Count <= 1) return;
            var partition = SyncRootOverlapPolicy.Partition(_folders.Select(f => f.LocalPath).ToList());
            foreach (var conflict in partition.Conflicts)
            {
                var described = SyncRootOverlapPolicy.Describe(conflict);
                DiagLog.Fail("SETTINGS", "root-overlap", $"relation={conflict.Relation}");
                // conflict.Index points into _folders because the partition was given the paths in
                // the same order.
                AppendUserLog($"'{_folders[conflict.Index].DisplayName}' is not syncing: {described}");
                Telemetry.CaptureNotice(
                    $"Registered sync roots overlap ({conflict.Relation}); the contained folder will not start.",
                    "launcher-settings", $"launcher-root-overlap-{conflict.Relation}");
            }
        }

        private void MigrateFolders(LauncherSettings? settings)
        {
            if (settings is null)
            {
                _folders = new List<FolderEntry>();
                return;
            }

            // An empty Folders list falls through to the single-folder FolderPath form below.
            if (settings.Folders is { Count: > 0 })
            {
                var normalized = NormalizeFolderEntries(settings.Folders.Where(f =>
                    !IsInternalVellatorPath(f.LocalPath) &&
                    !IsLegacyAutoDiscoveredPlaceholder(f)).ToList());
                // Internal paths, legacy placeholders and entries dropped by normalization are all
                // counted together in the difference.
                if (normalized.Count != settings.Folders.Count)
                    DiagLog.Step("SETTINGS", $"dropped {settings.Folders.Count - normalized.Count} invalid/duplicate folder(s) from sync roots");
                _folders = normalized;
                return;
            }

            if (!string.IsNullOrWhiteSpace(settings.FolderPath))
            {
                // A stored FolderId is reused; otherwise a new GUID is used in "N" format, which
                // is 32 hex digits without hyphens.
                var id = !string.IsNullOrWhiteSpace(settings.FolderId)
                    ? settings.FolderId!
                    : Guid.NewGuid().ToString("N");
                _folders = new List<FolderEntry>
                {
                    new(settings.FolderPath!, id, Loc.T("Main_MyFolderDefault"), settings.ExcludePatterns ?? "", false, false, false, false, false, FolderAccessRemovalReason.None, false)
                };
                return;
            }

            _folders = new List<FolderEntry>();
        }

        private void ApplyDefaults()
        {
            _errorReportingEnabled = DiagnosticsConsentHandoff.LauncherStartupConsentEnabled;
            var serverUrl = UseDefaultServerUrl(null);
            ServerUrlTextBox.Text = serverUrl;
            _settingsView.ClearToken();
            PollSecondsTextBox.Text = "3";
            ExcludePatternsTextBox.Text = DefaultExcludePatterns;
            ClipboardSyncCheckBox.IsChecked = false;
            _clipboardSync.Disable();
            _remoteAccessEnabled = false;
            _allowSharedFolderBrowse = true;
            _startAtLoginEnabled = true;
            _receivedFolder = ResolveReceivedFolder();
            // Each call to this method creates a new device id and clears the device name.
            _deviceId = Guid.NewGuid().ToString("N");
            _deviceName = string.Empty;
            _settingsView.LoadValues(serverUrl, string.Empty, "3", DefaultExcludePatterns, "", "", _receivedFolder,
                false, _errorReportingEnabled, "", _startAtLoginEnabled, _allowSharedFolderBrowse);
            // The signed-out identity is shown when there is no session, or when the user signed
            // out on purpose even though a session may still exist.
            if (!IsSignedIn || _signedOutDeliberately)
                _settingsView.ShowSignedOutIdentity();
            RefreshDevicesView();
            // The result of applying the start-at-login setting decides whether the supervisor
            // banner is shown.
            ShowSupervisorGiveUpBannerIfNeeded(StartupRegistration.Apply(_startAtLoginEnabled));
        }

        private async void OnSettingsSaved(object? sender, SettingsSavedEventArgs e)
        {
            // As an async void event handler, an exception thrown by the awaited call is raised on
            // the UI synchronization context instead of reaching the caller.
            await ApplySettingsSavedAsync(e);
        }

    }
}
