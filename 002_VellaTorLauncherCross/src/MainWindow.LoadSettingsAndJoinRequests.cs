using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Data.Sqlite;
using QRCoder;
using SkiaSharp;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Services.FolderSharing;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{

    private void StopAgent()
    {
        // An in-flight Start must observe this teardown and release its own
        // launch future rather than adopting the process we are about to stop.
        Interlocked.Increment(ref _agentStartRequestEpoch);
        // Release the start-click busy-guard.
        _startClickInFlight = false;
        _syncStoppedByUser = true;
        // An explicit Stop ends any browse session.
        _sharedFolderBrowse.Stop();
        // Drop the per-folder sync-check proofs.
        ClearSyncCheckProofs();
        // With nothing running or pending, only the flags above change; folder states, logs and
        // status are left as they are.
        if (!_folderRunner.IsRunning && !_folderRunner.HasPendingStart)
        {
            return;
        }
        // Give the user feedback that the stop is in progress: the P2P stop
        // releases its locks only after its own bounded drain, during which
        // queue/transfer rows would otherwise still read as busy.
        _syncStopping = true;
        _agentUiRuns.StopAll(DateTimeOffset.UtcNow);
        // Folder rows flip before the processes stop so the user sees the acknowledgement
        // immediately.
        foreach (var folder in _folderViewModels)
        {
            // A failure state (PortConflict, Error) is the outcome the user
            // needs to read — a Stop doesn't erase it.
            // Everything else flips to AgentNotRunning for an
            // immediate, visible acknowledgement.
            if (folder.SyncState is not FolderSyncState.PortConflict
                and not FolderSyncState.Error)
            {
                ApplyFolderState(folder, FolderSyncState.AgentNotRunning);
            }
        }
        // Also cancels a start that was queued but not yet running.
        _folderRunner.StopProcesses(cancelPendingStart: true);
        AppendUserLog("Stopping agent...");
        UpdateSyncStatus("pending", "stopping");
        _telemetry.Reset();
        ApplyResetTransferUi();
    }

    /// <summary>
    /// The owner of a clipboard off recorded while signed out
    /// (<see cref="LauncherSettings.ClipboardPendingOffUserId"/>); null once a user_id is known.
    /// </summary>
    internal static string? PendingClipboardOffOwnerFromSettings(LauncherSettings? settings)
    {
        // Whitespace-only owner ids count as absent, and once UserId is set a saved owner is
        // ignored.
        return settings is not null
            && !string.IsNullOrWhiteSpace(settings.ClipboardPendingOffUserId)
            && string.IsNullOrWhiteSpace(settings.UserId)
                ? settings.ClipboardPendingOffUserId.Trim()
                : null;
    }

    /// <summary>
    /// True when the saved off carries a stamp and the server's on intent was
    /// stamped after it.
    /// </summary>
    internal static bool SavedOffSupersededByNewerOn(
        long savedOffStampMs, bool serverOn, long serverStampMs)
    {
        // An unstamped off (0) is never superseded. Example: off at 1000 and server on at 1500
        // gives true; a server stamp of 1000 gives false.
        return savedOffStampMs > 0 && serverOn && serverStampMs > savedOffStampMs;
    }

    private void LoadSettings()
    {
        try
        {
            // Set before the checkbox is assigned below, so ClipboardSyncCheckBoxChanged returns
            // early instead of saving and pushing a flag during load; the finally clears it on
            // every path, including the early return and a throw.
            _loadingSettings = true;
            if (_settingsService.Raw == null)
            {
                // Loads synchronously only when nothing has been loaded yet.
                _settingsService.LoadAsync().GetAwaiter().GetResult();
            }
            var settings = _settingsService.Raw;
            if (settings == null)
            {
                DiagLog.Step("SETTINGS", "no settings file -> applying defaults (first run)");
                ApplyDefaults();
                return;
            }
            DiagLog.Ok("SETTINGS", "loaded launcher-settings.json");
            MigrateFolders(settings);
            ReportPreExistingRootOverlaps();

            ServerUrlTextBox.Text = UseDefaultServerUrl(settings?.ServerUrl);
            _settingsView.SetToken(UseDefaultToken(settings?.Token));
            // A missing, zero or negative poll interval shows as "3".
            PollSecondsTextBox.Text = settings?.PollSeconds is int p && p > 0 ? p.ToString() : "3";
            ExcludePatternsTextBox.Text = string.IsNullOrWhiteSpace(settings?.ExcludePatterns)
                ? DefaultExcludePatterns
                : settings.ExcludePatterns;
            _clipboardSelfDisablePending = settings?.ClipboardSelfDisablePending ?? false;
            _clipboardPendingOffUserId = PendingClipboardOffOwnerFromSettings(settings);
            // The stamp is kept only while an off is actually pending; a negative stored stamp
            // clamps to 0, which SavedOffSupersededByNewerOn treats as unstamped.
            _clipboardPendingOffStampMs =
                _clipboardSelfDisablePending || _clipboardPendingOffUserId != null
                    ? Math.Max(0, settings?.ClipboardPendingOffStampMs ?? 0)
                    : 0;
            // A pending self-disable forces the box off even if clipboard sync was saved as
            // enabled.
            ClipboardSyncCheckBox.IsChecked = settings?.EnableClipboardSync == true && !_clipboardSelfDisablePending;
            if (ClipboardSyncCheckBox.IsChecked == true)
            {
                _clipboardSync.Enable();
            }
            else
            {
                _clipboardSync.Disable();
            }
            _dashboard.SetClipboardMasterVisual(ClipboardSyncCheckBox.IsChecked == true);
            SeedClipboardDevicesFromCache(settings);
            var savedDeviceId = settings?.DeviceId;
            _deviceId = ResolveStartupDeviceId(
                _auth.ReadAccountSession(),
                savedDeviceId,
                DateTimeOffset.UtcNow);
            // An empty resolved id gets a fresh 32-character hex id with no hyphens.
            if (string.IsNullOrWhiteSpace(_deviceId))
            {
                _deviceId = Guid.NewGuid().ToString("N");
            }
            else if (!string.Equals(_deviceId, savedDeviceId, StringComparison.Ordinal))
            {
                DiagLog.Warn(
                    "AUTH",
                    $"reconciled launcher device identity from account session ({savedDeviceId} -> {_deviceId})");
                // Persist before any paired-device or runtime work can use or
                // revoke the reconciled identity.
                var reconciledSettings = settings! with { DeviceId = _deviceId };
                // Blocks until the verified save completes; the lambda reports success by record
                // equality between what the service now holds and the reconciled settings.
                _receivedFolderSaveCoordinator.EnqueueVerifiedSave(
                    async () =>
                    {
                        await _settingsService.SaveRawAsync(reconciledSettings);
                        return object.Equals(_settingsService.Raw, reconciledSettings);
                    }).GetAwaiter().GetResult();
                settings = reconciledSettings;
            }
            _deviceName = settings?.DeviceName ?? string.Empty;
            _verifiedUserId = settings?.UserId;
            AdoptAccountLocalStoreOwnerAtStartup(
                _verifiedUserId,
                _auth.ReadAccountSession()?.OwnerUserId);
            // Every launch retries each owed macOS partition retirement in the
            // background.
            if (MacKeyAccessRecoveryProcess.IsSupported)
            {
                // Captured into locals so the background retry uses the values from this load
                // rather than fields that may change later.
                var retryDevice = _deviceId;
                var retryReturned = ReturnedAccountForMacRetry();
                _ = Task.Run(() => RetryOwedMacPartitionRetirements(retryDevice, retryReturned));
            }
            _accountEmail = string.IsNullOrWhiteSpace(settings?.AccountEmail) ? null : settings!.AccountEmail.Trim();
            _signedOutDeliberately = settings?.SignedOutDeliberately ?? false;
            ThisDeviceNameTextBlock.Text = DisplayDeviceName;
            _browseRoots = settings?.BrowseRoots ?? string.Empty;
            // A copy, so later edits to the binding list don't alter the loaded settings record.
            _serverBindings = settings?.ServerBindings is { Count: > 0 }
                ? new List<ServerFolderBinding>(settings.ServerBindings)
                : new List<ServerFolderBinding>();
            _signedOutFolderBindings = AccountFolderBindingStore.Normalize(
                settings?.SignedOutFolderBindings);
            // The in-memory mirror of LauncherSettings.StoppedFolderBindings,
            // keeping only bindings that name a folder id and a local path.
            _stoppedFolderBindings = settings?.StoppedFolderBindings?
                    .Where(binding => binding is not null
                        && binding.Folder is not null
                        && !string.IsNullOrWhiteSpace(binding.Folder.FolderId)
                        && !string.IsNullOrWhiteSpace(binding.Folder.LocalPath))
                    .ToList()
                ?? new List<StoppedFolderBinding>();
            PreviousAccountFolderIds();
            // Start with no server published-state suppression. Persisted rows
            // are reapplied below; stale or newly shared folders remain eligible
            // for one server reconciliation instead of being hidden forever.
            foreach (var folderId in _folderRestingStates.Keys)
            {
                _folderRunner.SetSubscriptionDisabled(folderId, false);
            }
            _folderRestingStates.Clear();
            if (settings?.FolderRestingStates is { Count: > 0 } restingStates)
            {
                foreach (var entry in restingStates)
                {
                    if (string.IsNullOrWhiteSpace(entry.FolderId))
                    {
                        continue;
                    }
                    // A state string this build doesn't understand is dropped
                    // — that folder simply re-derives on its next sync.
                    if (RestingStateFromToken(entry.State) is not null)
                    {
                        _folderRestingStates[entry.FolderId] = entry.State;
                        // Only "not-synced-here" disables the folder's subscription; any other
                        // recognised state leaves it subscribed.
                        _folderRunner.SetSubscriptionDisabled(
                            entry.FolderId,
                            string.Equals(entry.State, "not-synced-here", StringComparison.Ordinal));
                    }
                }
            }
            _remoteAccessEnabled = settings?.RemoteAccessEnabled ?? false;
            _remoteDesktopPreferences.Clear();
            if (settings?.RemoteDesktopPreferences is { Count: > 0 } remotePreferences)
            {
                foreach (var entry in remotePreferences)
                {
                    var peerId = (entry.DeviceId ?? string.Empty).Trim();
                    // An entry is dropped when its trimmed id is empty, its port is outside
                    // 1–65535, or either enum name doesn't parse (case-insensitive); duplicate ids
                    // keep the last entry.
                    if (peerId.Length == 0
                        || entry.RemotePort is < 1 or > 65_535
                        || !Enum.TryParse<RemoteDesktopServiceProfile>(entry.ServiceProfile, true, out _)
                        || !Enum.TryParse<RemoteDesktopViewerKind>(entry.ViewerKind, true, out _))
                    {
                        continue;
                    }
                    _remoteDesktopPreferences[peerId] = entry with { DeviceId = peerId };
                }
            }
            // These three settings default to on when absent from the file.
            _errorReportingEnabled = settings?.ErrorReportingEnabled ?? true;
            _startAtLoginEnabled = settings?.StartAtLoginEnabled ?? true;
            _allowSharedFolderBrowse = settings?.AllowSharedFolderBrowse ?? true;
            ShowSupervisorGiveUpBannerIfNeeded(
                StartupRegistration.Apply(_startAtLoginEnabled));
            Telemetry.SetEnabled(_errorReportingEnabled);
            ProductAnalytics.SetEnabled(_errorReportingEnabled);
            ProductAnalytics.Configure(_deviceId, _verifiedUserId, _planState?.Plan);
            ProductAnalytics.CaptureDeduplicated(
                "app_session_started",
                "startup",
                new Dictionary<string, object>
                {
                    ["signed_in"] = IsSignedIn,
                });
            _receivedFolder = ResolveReceivedFolder(settings?.ReceivedFolder);
            _settingsView.LoadValues(
                ServerUrlTextBox.Text ?? "",
                _settingsView.CurrentToken,
                PollSecondsTextBox.Text ?? "",
                ExcludePatternsTextBox.Text ?? "",
                DisplayDeviceName,
                _browseRoots,
                _receivedFolder,
                _remoteAccessEnabled,
                _errorReportingEnabled,
                ResolveOwnProfileName(),
                _startAtLoginEnabled,
                _allowSharedFolderBrowse);
            var savedServerBase = (settings?.ServerUrl ?? string.Empty).Trim().TrimEnd('/');
            // Save is required only when a non-empty URL was saved, the environment override is
            // unset, and the shown URL differs ignoring case and trailing slashes; a saved value
            // ending in "/" matches the same value without it.
            _settingsView.SetSaveRequired(
                savedServerBase.Length > 0
                && string.IsNullOrWhiteSpace(
                    Environment.GetEnvironmentVariable("VELLATOR_SERVER_URL"))
                && !string.Equals(savedServerBase, (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
            if (!IsSignedIn || _signedOutDeliberately)
            {
                _settingsView.ShowSignedOutIdentity();
            }
            // Paint the cached paired phones straight away so the tray menu and
            // QR sheet show something before the first account-devices poll returns.
            RefreshDevicesView();
            // Paint the persisted account load immediately, but never persist
            // or present status as fresh until the server verifier succeeds.
            RefreshAccountStatus();
        }
        catch (Exception ex)
        {
            DiagLog.Fail("SETTINGS", "load", "read/parse failed -> applying defaults", ex);
            ApplyDefaults();
        }
        finally
        {
            _loadingSettings = false;
        }
    }

    private void ClipboardSyncCheckBoxChanged(object? sender, RoutedEventArgs e)
    {
        if (_loadingSettings)
        {
            return;
        }
        // "Clipboard syncing" is the account master switch. Changes from a
        // signed-out attempt remain until the applicable verified path decides
        // whether they still match the latest known account intent.
        var on = ClipboardSyncCheckBox.IsChecked == true;
        // A change made by reconciliation still applies locally and saves, but leaves the
        // pending-off bookkeeping alone and isn't pushed back to the server.
        if (!_clipboardReconciling)
        {
            _clipboardSelfDisablePending = !on;
            _clipboardSelfDisableFailureNoticed = false;
            // A user toggle always clears the stamp, so an off made here is unstamped until a
            // later step stamps it.
            _clipboardPendingOffStampMs = 0;
            // An explicit on replaces any pending off.
            if (on)
            {
                _clipboardPendingOffUserId = null;
            }
        }
        if (on)
        {
            _clipboardSync.Enable();
        }
        else
        {
            _clipboardSync.Disable();
        }
        SaveSettings();
        if (!_clipboardReconciling)
        {
            PushSelfClipboardFlagAsync(on);
        }
    }

    private void ReconcileManualTransferTargets(IReadOnlyList<AccountDeviceInfo> accountDevices)
    {
        // With the QA roster fixture active, server rosters never replace the fixed send targets.
        if (_qaSendRosterFixture) return;
        var dtos = ManualTransferTargetPolicy.FromAccountDevices(
            accountDevices, _deviceCatalog.LocalDeviceId, DateTimeOffset.UtcNow);
        // Rows are matched by DeviceId ignoring case and updated in place, so existing bindings to
        // a row survive a refresh.
        ObservableCollectionReconciler.ReconcileByKey(
            _manualTransferTargets, dtos, d => d.DeviceId,
            (existing, updated) => existing.UpdateFrom(updated),
            StringComparer.OrdinalIgnoreCase);
        _manualSendView.LoadDevices(_manualTransferTargets);
        RefreshSendTargetDropdownIfChanged();
    }

    private void ReconcileAccountDevicesPage(IReadOnlyList<AccountDeviceInfo> accountDevices)
    {
        _accountRosterSnapshot = accountDevices;
        _accountRosterSnapshotAtUtc = RosterClockForQa();
        // The generation is captured with the snapshot so later code can tell whether it belongs
        // to the current account.
        _accountRosterSnapshotGeneration = _accountGeneration.Capture();
        var dtos = ManualTransferTargetPolicy.ForDevicesPage(
            accountDevices, _deviceCatalog.LocalDeviceId, DateTimeOffset.UtcNow);
        ObservableCollectionReconciler.ReconcileByKey(
            _devices, dtos, d => d.DeviceId,
            (existing, updated) => existing.UpdateFrom(updated),
            StringComparer.OrdinalIgnoreCase);
        RefreshDevicesView();
        // Empty when the filtered page has no rows, even if the account itself reported devices.
        _devicesView.SetScreenState(_devices.Count == 0
            ? DevicesScreenState.Empty
            : DevicesScreenState.Rows);
    }

    private void ClearForeignAccountRoster()
    {
        _accountRosterSnapshot = Array.Empty<AccountDeviceInfo>();
        _accountRosterSnapshotAtUtc = null;
        _accountDeviceCount = 0;
        _devices.Clear();
        RefreshDevicesView();
        _devicesView.SetScreenState(DevicesScreenState.Error);
        _clipboardDevices.Clear();
        SetAccountRosterKnown(false);
        UpdateClipboardDevicesVisibility();
        // No current account identity may retain old Send targets.
        ReconcileManualTransferTargets(Array.Empty<AccountDeviceInfo>());
        UpdateEmailReminderBanner();
    }

    // ---- Direct device linking ----------------------------------------

    // Fetch pending add-device requests and, when there is one, surface it:
    // the banner (always, while any remain) and the approval prompt (when no
    // modal overlay is already showing).
    private async Task MaybePromptPendingJoinAsync(
        InviteService service,
        string apiServerUrl,
        string accessToken,
        CancellationToken cancellationToken,
        Func<bool> isCurrent)
    {
        if (!isCurrent())
        {
            return;
        }
        var list = await service.ListPendingJoinRequestsAsync(accessToken, cancellationToken);
        // Each await is followed by an isCurrent check so a poll that became stale while waiting
        // discards its result.
        if (!isCurrent())
        {
            return;
        }
        // A failed list leaves the previous requests, banner and prompt untouched.
        if (!list.IsSuccess || list.Value == null)
        {
            return;
        }
        _pendingJoinRequests = PendingJoinRequestsToOffer(ExcludeOwnDeviceKeyRequests(list.Value.Requests, apiServerUrl));
        _pendingJoinAccessToken = accessToken;
        _pendingJoinApiServerUrl = apiServerUrl;
        try
        {
            // Recovery receives every listed request id, including own-device key requests that
            // were filtered out of the prompt list.
            await (RecoveredDeviceGrantStepOverride ?? TryShowRecoveredContactDeviceGrantCodeAsync)(
                apiServerUrl,
                accessToken,
                PendingJoinRequestIds(list.Value.Requests),
                cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The grant is an observer: a throw here must not abort the poll.
            DiagLog.Warn("JOIN", "prepared-grant recovery failed; still listing pending requests: " + ex.GetType().Name);
            // HashSet.Add returns false for a repeat, so each exception type is reported once per
            // session.
            if (_pendingJoinPollFailureReported.Add("recovered-grant:" + ex.GetType().Name))
            {
                Telemetry.CaptureNotice(
                    "Prepared device-grant recovery threw during the pending-join poll (" + ex.GetType().Name + "); pending requests are still listed.",
                    category: "launcher-join",
                    tags: ["launcher-pending-join-recovered-grant-failed", ex.GetType().Name]);
            }
        }
        if (!isCurrent())
        {
            return;
        }
        // A request decided elsewhere (approved/rejected on, or cancelled from,
        // another device) no longer appears in this list — drop the open prompt
        // and the banner rather than inviting an approve the server would refuse.
        var liveIds = new HashSet<string>(
            _pendingJoinRequests.Select(r => r.JoinRequestId),
            StringComparer.Ordinal);
        // Prune dead request ids from _autoShownJoinRequestIds so a
        // long-running launcher session doesn't accumulate one entry per
        // join request ever shown.
        _autoShownJoinRequestIds.RemoveWhere(id => !liveIds.Contains(id));
        // Dismissed only when the open prompt's id is gone from the fresh list; the toast tells
        // the user it was handled elsewhere.
        if (ApproveJoinOverlay.IsVisible
            && !string.IsNullOrWhiteSpace(_pendingJoinRequestId)
            && !liveIds.Contains(_pendingJoinRequestId))
        {
            ApproveJoinOverlay.IsVisible = false;
            ClearPendingJoinDecision();
            DiagLog.Ok("JOIN", "open approval prompt was decided on another device — dismissed");
            ShowToast(Loc.T("Main_ToastTitle_Device"), Loc.T("Main_JoinAlreadyHandled"));
        }
        UpdateJoinRequestBanner();
        // The banner is updated first so it hides when the list empties, even if no prompt can
        // open.
        if (_pendingJoinRequests.Count == 0) return;
        // Never stack the approval dialog over another modal the user is
        // actively working in; the poll surfaces it on a later tick once that
        // dialog closes.
        if (HasVisibleModalOverlay())
            return;
        // The connect-server dialog is closed to make room for the prompt, and Activate brings
        // this window forward.
        if (_connectServerDialog != null)
        {
            _connectServerDialog.Close();
            _connectServerDialog = null;
            Activate();
        }
        // Only the first pending request is prompted; the banner counts the rest.
        var req = _pendingJoinRequests[0];
        // A request is auto-prompted only once; after Later it returns only via the banner's
        // Review, which adds the id and shows it regardless.
        if (_autoShownJoinRequestIds.Contains(req.JoinRequestId)) return;
        _autoShownJoinRequestIds.Add(req.JoinRequestId);
        ShowApproveJoinOverlayFor(req);
        DiagLog.Ok("JOIN", "prompt approval");
    }

    private void UpdateJoinRequestBanner()
    {
        var n = _pendingJoinRequests.Count;
        if (n == 0)
        {
            JoinRequestBanner.IsVisible = false;
            return;
        }
        var first = _pendingJoinRequests[0];
        var platform = string.IsNullOrWhiteSpace(first.JoiningPlatform) ? Loc.T("Main_DevicePlatformFallback") : first.JoiningPlatform;
        // Own-account key requests get the dedicated copy.
        JoinRequestBannerText.Text = n == 1
            ? Loc.TF(
                IsOwnAccountDeviceKeyRequest(first) ? "Main_KeyRequestBannerOne" : "Main_JoinRequestBannerOne",
                first.JoiningDeviceName,
                platform)
            : Loc.TF("Main_JoinRequestBannerMany", first.JoiningDeviceName, n - 1);
        JoinRequestBanner.IsVisible = true;
    }

    private void ShowApproveJoinOverlayFor(PendingJoinRequest req)
    {
        ResetJoinGrantRecoveryAction();
        // The approval holds its own copy of the request plus the token and server it was listed
        // with, so a later poll replacing these fields doesn't change which request the decision
        // is sent for.
        _pendingJoinApprovalRequest = req with { };
        _pendingJoinRequestId = _pendingJoinApprovalRequest.JoinRequestId;
        _pendingJoinApprovalAccessToken = _pendingJoinAccessToken;
        _pendingJoinApprovalApiServerUrl = _pendingJoinApiServerUrl;
        var roster = ClassifyJoinRequestAgainstRoster(req);
        var isKeyRequest = roster == OwnDeviceKeyApprovalRequest.RosterMatch.KeyRequest;
        _pendingJoinApprovalIsKeyRequest = isKeyRequest;
        ApproveJoinTitleText.Bind(
            TextBlock.TextProperty,
            TrExtension.Binding(isKeyRequest ? "Main_ApproveKeyRequestTitle" : "Main_ApproveJoinTitle"));
        ApproveJoinWarningText.Bind(
            TextBlock.TextProperty,
            TrExtension.Binding(isKeyRequest ? "Main_ApproveKeyRequestWarning" : "Main_ApproveJoinWarning"));
        ApproveJoinBodyText.Text = FormatApproveJoinBody(req, roster, isKeyRequest);
        var fingerprint =
            VellaTor.Core.Crypto.PairingFingerprint.TryFromPublicKeyBase64(
                _pendingJoinApprovalRequest.JoiningE2ePublicKey);
        // An unparseable key leaves the fingerprint empty and hidden, and the hint then explains
        // why no code is shown.
        _pendingJoinApprovalFingerprint = fingerprint ?? string.Empty;
        ApproveJoinFingerprintText.Text = fingerprint ?? string.Empty;
        ApproveJoinFingerprintText.IsVisible = fingerprint is not null;
        ApproveJoinFingerprintHintText.Bind(
            TextBlock.TextProperty,
            TrExtension.Binding(ResolvePairingFingerprintHintKey(req, fingerprint)));
        ApproveJoinStatusText.Text = string.Empty;
        ApproveJoinAllowButton.IsEnabled = true;
        ApproveJoinDenyButton.IsEnabled = true;
        ApproveJoinOverlay.IsVisible = true;
    }

    internal static string ResolvePairingFingerprintHintKey(
        PendingJoinRequest req,
        string? fingerprint)
    {
        // A fingerprint wins over the server-agent flag; a null IsServerAgent is treated as false.
        if (fingerprint is not null)
        {
            return "Main_PairingCodeExplainApprover";
        }
        // A server agent request gets its own explanation.
        return req.IsServerAgent == true
            ? "Main_PairingCodeServerAgent"
            : "Main_PairingCodeUnavailable";
    }

    /// <summary>
    /// Body copy for the approve prompt, with an extra line when the roster
    /// match needs explaining.
    /// </summary>
    private string FormatApproveJoinBody(
        PendingJoinRequest req,
        OwnDeviceKeyApprovalRequest.RosterMatch roster,
        bool isKeyRequest)
    {
        var platform = string.IsNullOrWhiteSpace(req.JoiningPlatform) ? Loc.T("Main_DevicePlatformFallback") : req.JoiningPlatform;
        var body = Loc.TF(
            isKeyRequest ? "Main_ApproveKeyRequestBody" : "Main_ApproveJoinBody",
            req.JoiningDeviceName,
            platform);
        // Extra lines are separated by a blank line; other roster matches add nothing.
        var matchLine = roster switch
        {
            OwnDeviceKeyApprovalRequest.RosterMatch.ExistingDeviceNotItsSession
                => "\n\n" + Loc.T("Main_ApproveJoinExistingDevice"),
            OwnDeviceKeyApprovalRequest.RosterMatch.SameDeviceOtherKey
                => "\n\n" + Loc.T("Main_ApproveJoinIdMismatch"),
            _ => string.Empty,
        };
        return body + matchLine;
    }

    // The whole banner is a Review button; Later just dismisses for now.

    private void JoinRequestReviewClicked(object? sender, RoutedEventArgs e)
    {
        if (_pendingJoinRequests.Count == 0)
        {
            JoinRequestBanner.IsVisible = false;
            return;
        }
        var req = _pendingJoinRequests[0];
        _autoShownJoinRequestIds.Add(req.JoinRequestId);
        ShowApproveJoinOverlayFor(req);
        DiagLog.Ok("JOIN", "review approval");
    }

    // Approve/Reject from the request alone — no wizard session involved.
    private async void ApproveJoinClicked(object? sender, RoutedEventArgs e)
    {
        await DecidePendingJoinAsync(true);
    }

    private async void DenyJoinClicked(object? sender, RoutedEventArgs e)
    {
        await DecidePendingJoinAsync(false);
    }

    private void ApproveJoinLaterClicked(object? sender, RoutedEventArgs e)
    {
        // Just dismiss for now — the banner stays until the request is
        // decided or cancelled.
        ApproveJoinOverlay.IsVisible = false;
        ClearPendingJoinDecision();
        ApproveJoinStatusText.Text = string.Empty;
        ApproveJoinAllowButton.IsEnabled = true;
        ApproveJoinDenyButton.IsEnabled = true;
    }

    internal Func<PendingJoinRequest, Task<ContactClipboardDeviceGrantOutcome>>? JoinGrantStepOverride { get; set; }

    /// <summary>
    /// Drops a device request the server no longer recognises as pending — its
    /// link was used by the joining phone or revoked — and says why instead of
    /// leaving the prompt looping "expired or already used, start over".
    /// </summary>
    internal void DismissLinkGoneRequest(
        string requestId,
        string joiningDeviceName,
        bool keyRequest,
        bool expired = false)
    {
        DropDecidedJoinRequest(requestId);
        DiagLog.Warn("JOIN", "approve refused: the link of joinRequest=" + requestId + " was used or revoked — dismissed");
        // Only a used add-device link marks it consumed; key requests and expired links leave that
        // state alone.
        if (!keyRequest && !expired)
        {
            // `used` is a settled linkage signal — the add-device link was
            // consumed. An `expired` refusal is only a token whose clock passed.
            MarkAddDeviceLinkConsumed(false);
        }
        ShowToast(
            Loc.T("Main_ToastTitle_Device"),
            expired
                ? InviteService.LinkExpiredMessage(joiningDeviceName)
                : InviteService.LinkGoneMessage(joiningDeviceName));
    }

    private void DropDecidedJoinRequest(string requestId)
    {
        // If the open prompt was for this same request, close it — the next poll
        // (or the banner) re-derives the current state.
        if (string.Equals(_pendingJoinRequestId, requestId, StringComparison.Ordinal))
        {
            ApproveJoinOverlay.IsVisible = false;
            ClearPendingJoinDecision();
            ApproveJoinStatusText.Text = string.Empty;
            ApproveJoinAllowButton.IsEnabled = true;
            ApproveJoinDenyButton.IsEnabled = true;
        }
        // A new list is built rather than removed from in place, so any code still enumerating the
        // old list is unaffected.
        _pendingJoinRequests = _pendingJoinRequests
            .Where(r => !string.Equals(r.JoinRequestId, requestId, StringComparison.Ordinal))
            .ToList();
        // Allow the same request id to prompt again if it returns.
        _autoShownJoinRequestIds.Remove(requestId);
        UpdateJoinRequestBanner();
    }
}
