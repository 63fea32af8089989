/*
 * Reconciles the account's device roster with this window's clipboard-sharing state, and handles
 * three other account flows: getting a pairing access token, recovering a join request's keys, and
 * re-reading the plan after checkout. The async paths capture the account generation (and, for the
 * roster, a clipboard lease context) before they await. They then re-check it afterwards, so a
 * result that arrives after an account switch or a cancellation is dropped. `_clipboardFlagWrites`
 * holds both the server-confirmed and the locally desired clipboard flags per device, and the
 * roster reconcile feeds it from both this device and its peers. `_clipboardReconciling` is raised
 * around each programmatic checkbox or peer-row change and is cleared in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core;
using VellaTor.Core.Devices;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    // Fetches the account roster and applies it. Returns the roster it applied, or null when the call failed, was
    // cancelled or superseded, or the roster belongs to a different account.
    private async Task<IReadOnlyList<AccountDeviceInfo>?> ReconcileMyDevicesAsync(
        string apiServerUrl,
        string accessToken,
        CancellationToken cancellationToken,
        long generation,
        Action<InviteFailureReason>? rosterFailure = null,
        Action<IReadOnlyList<AccountDeviceInfo>>? rosterReady = null)
    {
        // Without both a URL and a token the method returns null before any fetch, and neither
        // callback runs.
        if (string.IsNullOrWhiteSpace(apiServerUrl) || string.IsNullOrWhiteSpace(accessToken))
        {
            return null;
        }

        // Captured before the await so that a change of clipboard-flag ownership during the fetch
        // can be detected afterwards.
        var leaseContext = CaptureTransferContext();
        try
        {
            // Each call builds its own InviteService and asks it to bypass any cached roster
            // through forceRefresh.
            var result = await new InviteService(apiServerUrl, string.Empty, AppendLog)
                .GetMyDevicesAsync(accessToken, cancellationToken, forceRefresh: true);
            // Any of these three checks discards a successful fetch silently, without calling
            // rosterFailure: the token was cancelled, the account generation moved on, or another
            // context took over clipboard-flag ownership.
            if (cancellationToken.IsCancellationRequested
                || !_accountGeneration.IsCurrent(generation)
                || !IsCurrentClipboardFlagOwner(leaseContext))
            {
                return null;
            }

            if (!result.IsSuccess || result.Value is null)
            {
                // Only transport and HTTP failures wake the relay health probe; every failure
                // reason, including these two, still reaches rosterFailure.
                if (result.FailureReason is InviteFailureReason.TransportFailure
                    or InviteFailureReason.HttpFailure)
                {
                    WakeRelayHealthProbeOnTransportFailure();
                }
                rosterFailure?.Invoke(result.FailureReason);
                return null;
            }

            // Identity gate: a roster owned by a different account is discarded and the account-scoped state cleared.
            var sessionOwner = _auth.ReadAccountSession()?.OwnerUserId;
            // The roster's user id is checked against both the verified user id and the stored
            // session owner before any state is touched.
            if (!ManualTransferTargetPolicy.IsRosterOwnedByAnyKnownIdentity(
                    result.Value.UserId, _verifiedUserId, sessionOwner))
            {
                DiagLog.Warn("ACCOUNT", "discarding /me/devices roster for a different account");
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "The account device roster came back owned by a different account and was discarded; " +
                    "clipboard sharing and Send have no targets until it recovers " +
                    $"(roster={result.Value.UserId}, verified={_verifiedUserId}, session={sessionOwner}).",
                    category: "launcher-account",
                    fingerprint: new[] { "launcher-foreign-account-roster" });
                ClearForeignAccountRoster();
                return null;
            }

            // The lease context becomes the owner of clipboard flag writes only once the roster
            // has passed the cancellation, generation and identity checks.
            _clipboardFlagWrites.BindOwner(leaseContext);
            var devices = result.Value.Devices;
            SetAccountRosterKnown(true);
            ObserveAccountPresence(devices, DateTimeOffset.UtcNow, result.Value.ServerClockOffset);
            rosterReady?.Invoke(devices);
            NotifyNewAccountDevices(devices);
            // The count skips revoked devices and placeholder ids but includes this device; for
            // example, four entries with one revoked and one placeholder give 2.
            _accountDeviceCount = devices.Count(d =>
                !d.IsRevoked && !AuthTokenService.IsPlaceholderDeviceId(d.DeviceId));
            UpdateEmailReminderBanner();

            // Clipboard sharing-master reconciliation for this device, matched by device id.
            var selfDevice = devices.FirstOrDefault(d => d.IsThisDevice && !d.IsRevoked);
            if (selfDevice is not null)
            {
                NoticeClipboardResetIfFreshIdentity(selfDevice);
                // The relay's name for this device: adopted when renamed from another device, or confirms a pending own rename.
                _ = ReconcileSelfNameAsync(selfDevice.DeviceName, () => _accountGeneration.IsCurrent(generation));
                _clipboardSelfDeviceId = selfDevice.DeviceId;
                bool localState = ClipboardSyncCheckBox.IsChecked == true;
                var serverStamp = selfDevice.ClipboardEnabledUpdatedMs;
                // The server's flag and stamp are recorded first, so the TryGetDesired checks
                // below see the confirmed value before deciding.
                _clipboardFlagWrites.ObserveConfirmed(
                    selfDevice.DeviceId, selfDevice.ClipboardEnabled, serverStamp);
                // A saved OFF is dropped when the server shows ON with a newer stamp than the one
                // taken when the OFF was saved, so the later ON from another device wins.
                if (_clipboardSelfDisablePending
                    && SavedOffSupersededByNewerOn(
                        _clipboardPendingOffStampMs, selfDevice.ClipboardEnabled, serverStamp))
                {
                    DiagLog.Step("CLIPBOARD",
                        $"saved OFF (taken at server stamp {_clipboardPendingOffStampMs}) dropped: another device turned it ON at {serverStamp}.");
                    _clipboardSelfDisablePending = false;
                    _clipboardPendingOffStampMs = 0;
                }

                if (_clipboardSelfDisablePending)
                {
                    // A restart-interrupted save-on-close disable step: finish it even though the account still says ON.
                    _clipboardReconciling = true;
                    try
                    {
                        ClipboardSyncCheckBox.IsChecked = false;
                    }
                    finally
                    {
                        _clipboardReconciling = false;
                    }
                    _dashboard.SetClipboardMasterVisual(false);
                    _clipboardSync.Disable();
                    // The OFF is pushed only when no desired value is already queued for this
                    // device, so an in-flight write is not duplicated.
                    if (!_clipboardFlagWrites.TryGetDesired(selfDevice.DeviceId, out _))
                    {
                        PushSelfClipboardFlagAsync(false);
                    }
                }
                else if (_clipboardFlagWrites.TryGetDesired(selfDevice.DeviceId, out var pendingDesired))
                {
                    // A local write is in flight: the checkbox follows its desired value.
                    if (localState != pendingDesired)
                    {
                        _clipboardReconciling = true;
                        try
                        {
                            ClipboardSyncCheckBox.IsChecked = pendingDesired;
                        }
                        finally
                        {
                            _clipboardReconciling = false;
                        }
                        _dashboard.SetClipboardMasterVisual(pendingDesired);
                    }
                }
                else
                {
                    // This decides which notification text is shown: the "turned on/off remotely"
                    // wording when the change can be attributed to another device, or the plain
                    // "now on/off" wording otherwise.
                    bool selfStampDistinct = ClipboardSharingPolicy.CanAttributeToAnotherDevice(_clipboardSelfServerStampMs);
                    // With no local write pending, the policy compares the checkbox, the server
                    // flag and the server stamp against the last stamp this device adopted, and
                    // picks one of four actions.
                    switch (ClipboardSharingPolicy.ResolveSelfMasterReconcile(
                                localState, selfDevice.ClipboardEnabled, serverStamp, _clipboardSelfServerStampMs))
                    {
                        case ClipboardSharingPolicy.SelfReconcileAction.AdoptEnableLocal:
                            _clipboardReconciling = true;
                            try
                            {
                                ClipboardSyncCheckBox.IsChecked = true;
                            }
                            finally
                            {
                                _clipboardReconciling = false;
                            }
                            _dashboard.SetClipboardMasterVisual(true);
                            AdoptSelfClipboardServerStamp(serverStamp);
                            AppendUserLog("Clipboard sharing for this device was turned on from another device.");
                            ShowNotificationCard(NotificationCategory.Info,
                                Loc.T("Clipboard_HelpTitle"), selfStampDistinct
                                    ? Loc.T("Main_ClipboardTurnedOnRemotely")
                                    : Loc.T("Main_ClipboardNowOn"));
                            break;
                        case ClipboardSharingPolicy.SelfReconcileAction.AdoptDisableLocal:
                            _clipboardReconciling = true;
                            try
                            {
                                ClipboardSyncCheckBox.IsChecked = false;
                            }
                            finally
                            {
                                _clipboardReconciling = false;
                            }
                            _dashboard.SetClipboardMasterVisual(false);
                            AdoptSelfClipboardServerStamp(serverStamp);
                            AppendUserLog("Clipboard sharing for this device was turned off from another device.");
                            ShowNotificationCard(NotificationCategory.Info,
                                Loc.T("Clipboard_HelpTitle"), selfStampDistinct
                                    ? Loc.T("Main_ClipboardTurnedOffRemotely")
                                    : Loc.T("Main_ClipboardNowOff"));
                            break;
                        // The server's stamp is not newer than the one already adopted, so the
                        // local checkbox value is written back rather than the server value taken.
                        case ClipboardSharingPolicy.SelfReconcileAction.ReassertLocalToServer:
                            DiagLog.Step("CLIPBOARD",
                                $"self flag stale (server={selfDevice.ClipboardEnabled} stamp={serverStamp} <= ours={_clipboardSelfServerStampMs}, local={localState}) — re-asserting local value to server.");
                            PushSelfClipboardFlagAsync(localState);
                            break;
                        // Nothing visible changes, but the server stamp is still adopted so later
                        // comparisons start from it.
                        case ClipboardSharingPolicy.SelfReconcileAction.None:
                            AdoptSelfClipboardServerStamp(serverStamp);
                            break;
                    }
                }
            }

            var lastSeenNow = DateTimeOffset.UtcNow;
            // The same "now" and online window are used for every peer row, so all statuses in one
            // pass are computed against a single instant.
            var onlineWindow = DevicePresencePolicy.OnlineWindow;

            // Duplicate display names are made distinct per device id for the clipboard peer rows.
            var distinctNames = DeviceViewModel.ResolveDistinctNames(
                devices.Where(d => !d.IsRevoked && !AuthTokenService.IsPlaceholderDeviceId(d.DeviceId)),
                deviceId: d => d.DeviceId,
                deviceName: d => d.DeviceName);

            // Peer rows exclude this device, revoked devices and placeholder ids, matching the set
            // used for distinct names above.
            var clipboardSnapshot = new List<ClipboardDeviceViewModel>();
            foreach (var device in devices.Where(d =>
                         !d.IsThisDevice && !d.IsRevoked
                         && !AuthTokenService.IsPlaceholderDeviceId(d.DeviceId)))
            {
                // Peers' confirmed flags are recorded before IsOn reads TryGetDesired, just as for
                // this device.
                _clipboardFlagWrites.ObserveConfirmed(
                    device.DeviceId, device.ClipboardEnabled, device.ClipboardEnabledUpdatedMs);
                var (isOnline, statusText, _, statusColor) =
                    DeviceViewModel.FormatStatus(
                        device.LastSeenAtUtc,
                        lastSeenNow,
                        onlineWindow,
                        presenceKnown: true);
                // The name falls back to the raw device name when no distinct name was produced,
                // and the platform falls back to "device" when blank; IsOn shows a pending local
                // write over the server flag.
                clipboardSnapshot.Add(new ClipboardDeviceViewModel
                {
                    DeviceId = device.DeviceId,
                    DeviceName = distinctNames.TryGetValue(device.DeviceId, out var distinctName)
                        ? distinctName
                        : device.DeviceName,
                    PlatformText = string.IsNullOrWhiteSpace(device.Platform) ? "device" : DevicePlatform.DisplayName(device.Platform),
                    IsOn = _clipboardFlagWrites.TryGetDesired(device.DeviceId, out var desired)
                        ? desired
                        : device.ClipboardEnabled,
                    IsOnline = isOnline,
                    StatusText = statusText,
                    StatusColor = statusColor,
                    LastSeenUtcMs = device.LastSeenAtUtc.ToUnixTimeMilliseconds(),
                });
            }

            _clipboardReconciling = true;
            try
            {
                // Handlers are detached from every current row and reattached to every row left
                // after reconciling, so rows removed by the reconcile keep no handler and new rows
                // get one.
                foreach (var existing in _clipboardDevices)
                    existing.PropertyChanged -= ClipboardDeviceToggled;
                // Rows are matched by device id ignoring case; matched rows are updated in place
                // via UpdateFrom rather than replaced.
                ObservableCollectionReconciler.ReconcileByKey(
                    _clipboardDevices,
                    clipboardSnapshot,
                    keySelector: d => d.DeviceId,
                    updateExisting: (existing, updated) => existing.UpdateFrom(updated),
                    comparer: StringComparer.OrdinalIgnoreCase);
                foreach (var item in _clipboardDevices)
                    item.PropertyChanged += ClipboardDeviceToggled;
            }
            finally
            {
                _clipboardReconciling = false;
            }

            UpdateClipboardDevicesVisibility();
            // The peer count given to the clipboard sync is the count of rows just reconciled, so
            // it excludes this device, revoked devices and placeholder ids.
            _clipboardSync.SetKnownPeerDeviceCount(_clipboardDevices.Count);
            PersistClipboardRosterCacheIfChanged();

            // The generation is checked again after the callbacks and UI updates; if it changed
            // meanwhile, the roster is applied but null is returned.
            if (!_accountGeneration.IsCurrent(generation))
            {
                return null;
            }

            return devices;
        }
        catch (Exception ex)
        {
            // Any exception is logged with its message only and yields null; rosterFailure is not
            // called on this path.
            DiagLog.Warn("CLIPBOARD", $"reconcile my-devices failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns an access token for a pairing service, or null when no session owner is stored.
    /// CheckCurrent runs before and after the await, and the prepared session is installed only if
    /// the account generation captured here is still current.
    /// </summary>
    private async Task<string?> ResolvePairingAccessTokenAsync(
        ManualTransferE2eClient service,
        CancellationToken ct,
        string server)
    {
        service.CheckCurrent(ct);
        var generation = _accountGeneration.Capture();
        var owner = _auth.ReadAccountSession()?.OwnerUserId;
        if (string.IsNullOrWhiteSpace(owner))
        {
            return null;
        }
        var session = await _auth.PrepareManualTransferAccountSessionAsync(
            server,
            [],
            owner,
            service.DeviceId,
            forbidPendingRouterTokenTransition: true,
            cancellationToken: ct,
            installIfCurrent: install =>
            {
                // Short-circuiting means install() is never called once the generation has moved
                // on.
                return _accountGeneration.IsCurrent(generation) && install();
            });
        service.CheckCurrent(ct);
        return session?.AccessToken;
    }

    private async Task RecoverJoinEnvelopeAfterHardReturnAsync()
    {
        // Recovery runs only when it is flagged as required, no key recovery or own-device key
        // work is busy, and the pending request, its id and the recovery request id all agree,
        // with a token and server URL present.
        if (_joinGrantRecoveryRequired
            && !_accountKeyRecoveryInFlight
            && !_ownDeviceKeyGate.Busy
            && _pendingJoinApprovalRequest is { } request
            && !string.IsNullOrWhiteSpace(_pendingJoinRequestId)
            && request.JoinRequestId == _pendingJoinRequestId
            && _joinGrantRecoveryRequestId == _pendingJoinRequestId
            && !string.IsNullOrWhiteSpace(_pendingJoinApprovalAccessToken)
            && !string.IsNullOrWhiteSpace(_pendingJoinApprovalApiServerUrl))
        {
            // The lifecycle, account, device and join credentials are snapshotted here so
            // StillCurrent can compare them after the await.
            var lifecycle = CaptureContactClipboardLifecycle(out var generation);
            var owner = _verifiedUserId;
            var device = _deviceId;
            var token = _pendingJoinApprovalAccessToken;
            var server = _pendingJoinApprovalApiServerUrl;

            // The recovery stays valid only while the same request, account, device and join credentials are current.
            bool StillCurrent() =>
                CanUseContactClipboard(lifecycle, generation)
                && _pendingJoinApprovalRequest == request
                && string.Equals(_verifiedUserId, owner, StringComparison.Ordinal)
                && string.Equals(_deviceId, device, StringComparison.Ordinal)
                && string.Equals(_pendingJoinApprovalAccessToken, token, StringComparison.Ordinal)
                && string.Equals(_pendingJoinApprovalApiServerUrl, server, StringComparison.Ordinal);

            if (!StillCurrent())
            {
                return;
            }
            // The recovery, compare and allow controls are disabled and the compare box hidden
            // while keys are being recovered.
            _joinGrantRecoveryReturned = false;
            ApproveJoinRecoveryComparedCheckBox.IsChecked = false;
            ApproveJoinRecoveryComparedCheckBox.IsVisible = false;
            ApproveJoinKeyRecoveryButton.IsEnabled = false;
            ApproveJoinAllowButton.IsEnabled = false;
            try
            {
                await RecoverOwnAccountKeysAsync(false);
            }
            catch (Exception exception)
            {
                // Only the exception type name is logged; the failure does not stop the finally
                // block from restoring the controls.
                DiagLog.Warn("CONTACT-CLIPBOARD", $"join key recovery unavailable type={exception.GetType().Name}");
            }
            finally
            {
                // Controls come back only if nothing changed during recovery: the recovery button
                // is enabled and the compare box is shown unchecked, while Allow stays disabled.
                if (StillCurrent())
                {
                    _joinGrantRecoveryReturned = true;
                    ApproveJoinKeyRecoveryButton.IsEnabled = true;
                    ApproveJoinRecoveryComparedCheckBox.IsChecked = false;
                    ApproveJoinRecoveryComparedCheckBox.IsVisible = true;
                    ApproveJoinAllowButton.IsEnabled = false;
                }
            }
        }
    }

    /// <summary>
    /// The plan is read before and after a relay usage refresh, and the handoff row reports what
    /// changed. Each control is null-checked before use.
    /// </summary>
    private async Task RefreshPlanFromCheckoutAsync()
    {
        // A missing plan state counts as "free" on both sides of the comparison.
        var before = _planState?.Plan ?? "free";
        if (RefreshPlanButton is not null) RefreshPlanButton.IsEnabled = false;
        if (PlansHandoffRow is not null) PlansHandoffRow.IsVisible = true;
        if (PlansHandoffText is not null) PlansHandoffText.Text = Loc.T("Plans_RefreshChecking");
        try
        {
            await RefreshRelayUsageAsync();
        }
        finally
        {
            // The refresh button is re-enabled even when the usage refresh throws, but the
            // exception still propagates and skips the plan comparison below.
            if (RefreshPlanButton is not null) RefreshPlanButton.IsEnabled = true;
        }

        var now = _planState?.Plan ?? "free";
        // An upgrade is recognised only when the plan changed to something other than "free", for
        // example "free" to "pro"; a change back to free falls through to the else branch.
        if (!string.Equals(before, now, StringComparison.Ordinal) && now != "free")
        {
            // When TryApplyPendingCheckoutUpgrade returns true, this method does nothing further;
            // otherwise the pending checkout poll is cancelled and the upgrade message, render and
            // analytics event are issued here.
            if (!TryApplyPendingCheckoutUpgrade(now))
            {
                CancelPendingCheckoutPoll(resetWatch: true);
                if (PlansHandoffText is not null)
                    PlansHandoffText.Text = Loc.TF("Plans_UpgradedFmt", PlanDisplayName(now));
                RenderPlansState();
                ProductAnalytics.Capture("plan_refresh_succeeded",
                    new Dictionary<string, object> { ["plan"] = now });
            }
        }
        else if (PlansHandoffText is not null
            && (_planState?.Plan is null or "free"))
        {
            // The member has not paid yet (or the session is anonymous). Say it
            // plainly instead of silently leaving this row's "Checking…" text up.
            PlansHandoffText.Text = Loc.T("Plans_PlanUnchanged");
        }
    }
}
