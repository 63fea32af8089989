using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    private void ObserveAgentUiRender(AgentUiEvent item, string result, bool cached = false)
    {
        if (item is null)
            return;

        _agentUiBoundaryProbe.Observe(item, "render", result,
            swappedDuringCatchUp: true,
            catchUpActive: null,
            displayRetireQueued: null,
            displayRetireClosed: null,
            activeRunId: _agentUiRuns.CurrentRunId(item.FolderId),
            accepted: _agentUiRuns.IsLive(item),
            incomplete: _agentUiRuns.IsIncomplete(item.FolderId),
            cached: cached);
    }

    private void HandleAgentUiAllStopped(bool wasManual)
    {
        if (wasManual)
            AppendUserLog("Agent manually stopped.");
        else
            AppendLog("Agent stopped.");

        // A folder-set swap may have restarted the agents in this same tick;
        // only settle the idle surface when nothing is running or pending.
        if (_folderRunner.IsRunning || _folderRunner.HasPendingStart)
            return;

        _syncStopping = false;
        StartButton.IsEnabled = true;
        StopButton.IsEnabled = false;
        SetRunningVisual(false);
        UpdateSyncStatus("stopped", "stopped");
        _telemetry.Reset();
        _structuredFolders.Clear();
        _lastStatusByFolder.Clear();
        _agentUiStatusOrderingBeforeGap.Clear();
        _folderKeyOfferWatch.Reset();
        _deviceWithoutE2eHoldWatch.Reset();
        _statusEnvelopeStateByFolder.Clear();
        _lastFolderRowKindByFolder.Clear();
        _lastLegacyStatusByFolder.Clear();
        ClearSyncCheckProofs();
        _lastStatusReceivedUtcByFolder.Clear();
        _folderStatusLatchCleared.Clear();
        ApplyResetTransferUi();
    }

    private void AppendLogCore(string text, bool reportTelemetry, string? friendly = null)
    {
        if (_isClosing) return;
        // Capture verbatim output so a post-repro QA upload carries it even before
        // its window opens.
        if (reportTelemetry)
            Diagnostics.QaLogMirror.Write(text);
        // Checked first so a recovery line resets the failure count and clears the backoff before
        // the probe it triggers runs.
        if (ConnectivityLogClassifier.IsRecovery(text))
        {
            _connectivityNoticeGate.NoteHealthy();
            _consecutiveRelayConnectivityFailures = 0;
            _nextRelayHealthProbeUtc = DateTimeOffset.MinValue;
            RefreshRelayHealthIndicatorAsync();
        }
        // A user-facing notice the gate will not publish right away still reaches the Diagnostics
        // list, but never the Activity list.
        if (ConnectivityLogClassifier.IsUserFacingNotice(text) && !_connectivityNoticeGate.TryPublishImmediateGeneric())
        {
            _pendingDiagnosticLogEntries.Enqueue((DateTime.Now, text, friendly));
            RequestLogFlush();
            return;
        }
        if (IsPerFileSyncAuditLine(text))
            return;
        // No early return follows. After the revoke is scheduled, the line still goes through the
        // connectivity routing and logging below.
        if (IsDeviceRevokedLine(text))
        {
            // Verbatim marker from the agent: flip this session to revoked regardless
            // of where the device came from. Runs even when the device is no
            // longer in _structuredFolders.
            var generation = _accountGeneration.Capture();
            RunOnAgentUiThread(() =>
            {
                if (!_accountGeneration.IsCurrent(generation)) return;
                if (LogDeviceStatusOnce("agent-device-revoked", Loc.T("Main_InviteDeviceRevoked")))
                {
                    DiagLog.Warn("AUTH", "agent reported this device was revoked — stopping the local session");
                    Core.Diagnostics.Telemetry.CaptureNotice("device revoked server-side — sync stopped", "auth", "device-revoked-remotely");
                    ShowToast(Loc.T("Main_ToastTitle_Revoke"), Loc.T("Main_InviteDeviceRevoked"));
                }
                ApplyRevokedDeviceSessionState();
            });
        }
        // During a network outage, reconnect churn is noise — keep it out of the
        // Activity log. The full chatter stays in Diagnostics.
        bool isFailure = ConnectivityLogClassifier.IsFailure(text);
        bool isDependentSync = ConnectivityLogClassifier.IsDependentSyncFailure(text);
        if (isFailure || text.Contains("[presence] Device roster unreachable (", StringComparison.Ordinal)
            || (text.StartsWith("[sync]", StringComparison.Ordinal)
                && text.Contains("Pull phase deferred (", StringComparison.Ordinal)))
        {
            // Identity revalidation is woken only for a roster-unreachable line that the
            // classifier did not already treat as a transport failure.
            WakeRelayHealthProbeOnTransportFailure(
                wakeIdentityRevalidation: !isFailure
                && text.Contains("[presence] Device roster unreachable (", StringComparison.Ordinal));
        }
        // Dependent sync failures count as noise only while an outage episode is active. Outside
        // one they go to the Activity list.
        if (isFailure || (_connectivityNoticeGate.IsActive && isDependentSync))
        {
            if (isFailure)
            {
                var decision = _connectivityNoticeGate.Observe(ConnectivityNoticeKind.Generic);
                if (decision.ScheduleGeneric)
                    _ = PublishDelayedGenericConnectivityNoticeAsync(decision.Episode);
            }
            if (reportTelemetry) Core.Diagnostics.Telemetry.IngestAgentLine(text);
            _pendingDiagnosticLogEntries.Enqueue((DateTime.Now, text, friendly));
            RequestLogFlush();
            return;
        }
        _pendingLogEntries.Enqueue((DateTime.Now, text, friendly));
        RequestLogFlush();
        if (reportTelemetry) Core.Diagnostics.Telemetry.IngestAgentLine(text);
    }

    // Per-file sync audit lines ("[sync][AUDIT] Uploaded/Downloaded …" and the
    // client acks "[sync] Acknowledged local upload vN …") are kept out of the
    // activity list, which stays focused on outcomes and sync summaries.
    private static bool IsPerFileSyncAuditLine(string text) =>
        text.Contains("[sync][AUDIT]", StringComparison.Ordinal)
        || text.StartsWith("[sync] Acknowledged local upload v", StringComparison.Ordinal);

    /// <summary>
    /// The tag must match exactly, while the phrase matches in any case.
    /// </summary>
    internal static bool IsDeviceRevokedLine(string text) =>
        text.Contains("[sync][AUTH]", StringComparison.Ordinal)
        && text.Contains("Device was revoked", StringComparison.OrdinalIgnoreCase);

    private void RaiseNewAccountNotice()
    {
        string title = Loc.T("Main_ToastTitle_NewAccount");
        string body = Loc.T("Main_NewAnonymousAccountNotice");
        // With no deferred notices queued, the notice shows now. Otherwise it queues behind them.
        if (_noticeDeferredPastModals.IsEmpty)
        {
            ShowToast(title, body);
            AppendUserLog(body);
            return;
        }
        // Waiting for a firing modal's consequence: hold the notice so the modal
        // owns the moment.
        DeferNotice(title, body, accountSpecific: true, key: null, ownerUserId: _verifiedUserId);
        UpdateTransientOverlayVisibility();
    }

    private void RestoreClipboardStateForReturningAccount(string? userId)
    {
        // The returning account still had a self-disable pending, so its off state is put back
        // instead of being left to the new baseline.
        if (SameAccountId(userId, _clipboardPendingOffUserId))
        {
            _clipboardSelfDisablePending = true;
            _clipboardReconciling = true;
            try
            {
                ClipboardSyncCheckBox.IsChecked = false;
                _dashboard.SetClipboardMasterVisual(false);
            }
            finally
            {
                _clipboardReconciling = false;
            }
            _clipboardSync.Disable();
        }
        else
        {
            // No pending state belongs to this account, so the carried stamp is dropped.
            _clipboardPendingOffStampMs = 0;
        }
        _clipboardPendingOffUserId = null;
        // The forgotten-baseline mark is cleared only for the account it was set for. A different
        // account keeps it.
        if (SameAccountId(userId, _clipboardForgottenUserId))
        {
            _clipboardBaselineForgotten = false;
            _clipboardForgottenUserId = null;
        }
    }

    private void ForgetClipboardSwitchForAccountChange(bool keepPendingOffForLeavingAccount = false)
    {
        // A pending self-disable is carried only when the caller asks for it and one was actually
        // pending. It is keyed to the trimmed id of the leaving account.
        _clipboardPendingOffUserId = keepPendingOffForLeavingAccount && _clipboardSelfDisablePending
            ? _verifiedUserId?.Trim()
            : null;
        // Reads the server stamp before it is zeroed below. This order must be kept.
        _clipboardPendingOffStampMs = _clipboardPendingOffUserId is null ? 0 : _clipboardSelfServerStampMs;
        _clipboardForgottenUserId = _verifiedUserId?.Trim();
        // Read before the checkbox is forced off below. After that it would always be false.
        if (ClipboardSyncCheckBox.IsChecked == true)
        {
            _clipboardOffForNextAccountNotice = true;
            _clipboardOffNoticeLeavingUserId = _verifiedUserId;
        }
        // The flag brackets only the programmatic uncheck. The finally clears it even if setting
        // the visual throws.
        _clipboardReconciling = true;
        try
        {
            ClipboardSyncCheckBox.IsChecked = false;
            _dashboard.SetClipboardMasterVisual(false);
        }
        finally
        {
            _clipboardReconciling = false;
        }
        _clipboardSync.Disable();
        _clipboardFlagWrites.Reset();
        _clipboardSelfServerStampMs = 0;
        _clipboardSelfDeviceId = string.Empty;
        _clipboardSelfDisablePending = false;
        _clipboardSelfDisableFailureNoticed = false;
        _clipboardResetNoticed = false;
        _clipboardBaselineForgotten = true;
    }

    private void NoticeClipboardOffForNewAccount()
    {
        if (!_clipboardOffForNextAccountNotice)
            return;
        // One-shot. It is consumed before the early returns, so it never fires on a later account
        // change.
        _clipboardOffForNextAccountNotice = false;
        string? leavingUserId = _clipboardOffNoticeLeavingUserId;
        _clipboardOffNoticeLeavingUserId = null;
        // Nothing to tell if clipboard sync is already back on, or if the same account came back.
        if (ClipboardSyncCheckBox.IsChecked == true || SameAccountId(leavingUserId, _verifiedUserId))
            return;
        string body = Loc.T("Main_ClipboardOffForNewAccount");
        if (_holdClipboardNoticeForNewAccount || ShouldSuppressInAppNotificationCard())
        {
            // Modal waiting for a consequence owns the moment: defer the notice,
            // don't put it on top of the modal.
            DeferNotice(Loc.T("Clipboard_HelpTitle"), body, accountSpecific: true, key: null, ownerUserId: _verifiedUserId);
        }
        else
        {
            AppendUserLog(body);
            ShowNotificationCard(NotificationCategory.Info, Loc.T("Clipboard_HelpTitle"), body, 1);
        }
    }

    private void ApplyRevokedDeviceSessionState()
    {
        // Refresh polling and Stop can both observe the same 403/log burst;
        // make this one terminal transition since teardown is irreversible.
        if (_revokedDeviceSessionHandled)
            return;
        // Set before any teardown step, so a second observer that arrives while this runs returns
        // at the guard.
        _revokedDeviceSessionHandled = true;
        // Captured before the generation advances, so the scope still names the outgoing account
        // for the remote desktop cleanup.
        var accountScope = CaptureOutgoingAccountScope();
        AdvanceAccountGeneration();
        // An open join overlay can hold a transient device-scoped credential;
        // its async resolve/register later no-ops on the advanced generation,
        // so close it now rather than strand an authoring surface.
        if (JoinFolderOverlay.IsVisible)
            CloseJoinFolderOverlay();
        ClearAndDisableManagedRemoteDesktopForRetiredDevice(accountScope, "device_revoked");
        DisposeManagedRemoteDesktop();
        _deviceRefreshTimer.Stop();
        // Paths are copied to an array first, so the clear loop does not enumerate _folders while
        // sessions are being torn down.
        var hubFolderPaths = _folders
            .Select(f => f.LocalPath)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .ToArray();
        foreach (var path in hubFolderPaths)
            _auth.ClearFolderAuthSessions(path);
        // The account session is cleared only when the legacy key owner is secured. Otherwise it
        // stays and the user is told why.
        if (SecureOutgoingLegacyKeyOwner("revoke"))
            _auth.ClearAccountSession();
        else
            AppendUserLog(LegacyKeyOwnerUnsecuredText);
        _settingsView.ClearToken();
        _settingsView.ShowSignedOutIdentity();
        _folderSubscriptionSnapshots.Clear();
        _lastStatusByFolder.Clear();
        _heldLocalChangesByFolder.Clear();
        _rootBindingRefusals.Clear();
        _rootBindingRetiredRefusalRuns.Clear();
        _agentUiStatusOrderingBeforeGap.Clear();
        _folderKeyOfferWatch.Reset();
        _deviceWithoutE2eHoldWatch.Reset();
        _statusEnvelopeStateByFolder.Clear();
        _lastFolderRowKindByFolder.Clear();
        _lastLegacyStatusByFolder.Clear();
        ClearSyncCheckProofs();
        _lastStatusReceivedUtcByFolder.Clear();
        _structuredFolders.Clear();
        foreach (var fvm in _folderViewModels)
        {
            fvm.DeviceChips.Clear();
            fvm.OverflowCount = 0;
            fvm.ShowAddDevices = false;
            fvm.DeviceSummary = string.Empty;
            ApplySignedOutFolderState(fvm);
        }
        // The OR keeps a notice already pending from an earlier account switch.
        _clipboardOffForNextAccountNotice |= ClipboardSyncCheckBox.IsChecked == true;
        _clipboardReconciling = true;
        try
        {
            ClipboardSyncCheckBox.IsChecked = false;
            _dashboard.SetClipboardMasterVisual(false);
        }
        finally
        {
            _clipboardReconciling = false;
        }
        _clipboardSync.Disable();
        _remoteAccess?.StopAllTunnels();   // revocation stops every device's services
        _remoteAccess?.Stop();
        _sharedFolderBrowse.Stop();
        StopManagedRemoteDesktopTarget();
        _managedRemoteDesktopSession?.Disconnect();
        var revokedCommandScope = _remoteAccessCommandDeviceId;
        if (revokedCommandScope is not null)
            InvalidateRemoteAccessCommandSurface(revokedCommandScope, RemoteAccessTunnelValidationStatus.TunnelClosed);
        _remoteAccessEnabled = false;
        ClearDeviceRoster();
        _syncStoppedByUser = false;
        // The runner is captured in a local so the background stop targets the instance that was
        // running at revoke time.
        var runner = _folderRunner;
        // _syncStopping mirrors whether agents were running. It stays false when there is nothing
        // to stop.
        var stopAgents = _syncStopping = runner.IsRunning;
        StartButton.IsEnabled = true;
        StopButton.IsEnabled = false;
        SetRunningVisual(false);
        if (stopAgents)
        {
            // Revocation is terminal; do not leave agents retrying with this device token.
            _ = Task.Run(() =>
            {
                try { runner.StopProcesses(); }
                catch (Exception ex) { DiagLog.Warn("AUTH", "could not stop revoked-session agents: " + ex.GetType().Name); }
            });
        }
        EmailReminderBanner.IsVisible = false;
        SetSessionExpiredBannerVisible(true);
        _devicesView.SetScreenState(DevicesScreenState.Revoked);
        // Saved after the token and identity are cleared, so the persisted settings reflect the
        // revoked session.
        SaveSettings();
        // Force whatever account surface is open onto this device's own:
        // OnSignOut parks a public surface on _private, and OnAccountApplied
        // refuses replays of the already-current shape, so a signed-out or
        // revoked device could otherwise stay stranded on Public. keepView
        // preserves a surface the user has provisionally opened (the resolve
        // echo in flight / Change Device), so a refused refresh never blanks
        // it; the login notice and the signed-out density still apply.
        ApplyAccountView(forcePrivate: true, keepView: _uiMode != UiMode.Private);
    }

    private void AppendUserLog(string text)
    {
        AppendLog("(user) " + text);
    }

    /// <summary>The user/diagnostic pair for a refresh failure that is surfaced here.</summary>
    private void LogRefreshFailure(string what, Exception ex)
    {
        AppendUserLog($"Could not refresh {what}: {UserFacingFailureText.Describe(ex)}");
        DiagLog.Step("REFRESH", $"{what}: {UserFacingFailureText.Technical(ex)}");
    }

    private async Task PublishDelayedGenericConnectivityNoticeAsync(long episode)
    {
        // After the grace period, the gate's episode check decides whether this timer still
        // publishes. A recovery or newer episode during the wait can suppress it.
        await Task.Delay(ConnectivityDiagnosisGrace);
        Dispatcher.UIThread.Post(() =>
        {
            if (_isClosing || !_connectivityNoticeGate.TryPublishDelayedGeneric(episode))
                return;
            // Enqueued directly with the same "(user) " prefix AppendUserLog adds.
            _pendingLogEntries.Enqueue((DateTime.Now, "(user) " + Loc.T("Main_CannotReachServer"), null));
            RequestLogFlush();
        });
    }

    private static Task<ServerHealthCheckResult> CheckServerHealthAsync(string serverUrl, TimeSpan timeout)
    {
        return ServerHealthChecker.CheckAsync(serverUrl, timeout);
    }

    // A credible starvation is both stale and logically missed cadence steps.
    // Late probe starts from the immediate wake sequence are ordinary and don't
    // move the schedule until that completed probe resynchronizes it.
    internal static bool IsRelayHeartbeatStarved(
        DateTimeOffset nowUtc, DateTimeOffset lastProbeCompletedUtc,
        DateTimeOffset nextProbeDueUtc, long heartbeatTicksSinceLastProbe,
        TimeSpan interval, TimeSpan tolerance)
    {
        // No probe has completed yet, so there is no baseline to be stale against. A non-positive
        // interval would also divide by zero below.
        if (lastProbeCompletedUtc == DateTimeOffset.MinValue) return false;
        if (interval <= TimeSpan.Zero) return false;
        var expected = lastProbeCompletedUtc + interval;
        // A backoff that pushed the next probe later moves the expected time with it, so a
        // deliberate delay is never read as starvation.
        if (nextProbeDueUtc > expected) expected = nextProbeDueUtc;
        if (nowUtc - expected <= tolerance) return false;
        // Integer division counts whole intervals only. With a 60 s interval, 30 s tolerance, the
        // last probe at T and now at T+200 s: the lateness is 140 s, past tolerance, and
        // missedSteps is 3, so at least 2 heartbeat ticks are needed to call it starvation. Fewer
        // ticks means the timer itself was held back, not starved.
        var missedSteps = (nowUtc - lastProbeCompletedUtc).Ticks / interval.Ticks;
        // A late wake can run one timer callback covering the missed cadence,
        // so at least half of the missed steps must have ticked.
        return heartbeatTicksSinceLastProbe * 2 >= missedSteps;
    }

    private async Task RefreshRelayHealthIndicatorAsync()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // The gate runs on the UI thread either way, since the core reads and writes UI state.
            await Dispatcher.UIThread.InvokeAsync(() => _relayHealthRefreshGate.RunAsync(RefreshRelayHealthIndicatorCoreAsync));
            return;
        }
        await _relayHealthRefreshGate.RunAsync(RefreshRelayHealthIndicatorCoreAsync);
    }

    private async Task RefreshRelayHealthIndicatorCoreAsync()
    {
        DateTimeOffset probeStartedUtc = DateTimeOffset.UtcNow;
        // Backoff gate. The schedule is set only by connectivity-loss outcomes and is cleared by
        // healthy probes and by recovery lines in the log.
        if (probeStartedUtc < _nextRelayHealthProbeUtc)
            return;
        // Runs before the probe updates the completion stamp, so it measures the gap that is
        // ending now.
        NoteRelayHeartbeatStarvationOnce(probeStartedUtc);
        long generation = _accountGeneration.Capture();
        // Durable Server Settings value, not the editable draft or in-service direct endpoint.
        string rawServerUrl = _settingsView.CommittedServerUrl.Trim().TrimEnd('/');
        if (!Uri.TryCreate(rawServerUrl, UriKind.Absolute, out _))
        {
            Shell.SetRelayHealthStatus(null, null);
            _lastRelayPathStatus = NetworkPathStatus.Unknown;
            _relayUnreachableProbeStartedUtc = null;
            _lastRelayDegradedDirect = false;
            UpdateThisDeviceCoherence();
            _lastRelayLatencyMs = null;
            SetPublicIp(null, null);
            // The completion stamp and tick baseline are still recorded, so a missing URL is not
            // later reported as heartbeat starvation.
            _lastRelayProbeCompletedUtc = DateTimeOffset.UtcNow;
            _relayHeartbeatTicksAtLastProbe = _relayHeartbeatTicks;
            // No probe ran: invalidate the continuity marker so a remembered tether URL that later
            // becomes usable cannot infer "tether alive since the last probe".
            _lastRelayProbeHealthy = null;
            RenderSyncStatusLine();
            return;
        }
        var healthCheck = await HealthCheckAsync(rawServerUrl, RelayHealthProbeTimeout);
        // These stamps are taken before the staleness check, so even a discarded result restarts
        // the starvation window and the tick baseline.
        _lastRelayProbeCompletedUtc = DateTimeOffset.UtcNow;
        _relayHeartbeatTicksAtLastProbe = _relayHeartbeatTicks;
        // The account generation or the committed URL changed while the probe was in flight.
        // Applying this result would paint the old account's or old server's verdict.
        if (!_accountGeneration.IsCurrent(generation)
            || !string.Equals(rawServerUrl, _settingsView.CommittedServerUrl.Trim().TrimEnd('/'), StringComparison.Ordinal))
        {
            // Leave the indicator to the winning in-flight probe. Invalidate continuity so this
            // stale result cannot make a later unknown probe look continuous with it.
            _lastRelayProbeHealthy = null;
            return;
        }
        if (healthCheck.IsHealthy)
        {
            _relayOfflineNoticeSent = false;
            _consecutiveRelayConnectivityFailures = 0;
            _nextRelayHealthProbeUtc = DateTimeOffset.MinValue;
            // A null previous outcome counts as a miss. The first healthy probe after start or
            // after an invalidation therefore also revalidates identity and restarts listener
            // supervision.
            if (!(_lastRelayProbeHealthy ?? false))
            {
                // A fresh healthy outcome after a miss revalidates identity and
                // restarts remote access listener supervision.
                WakeIdentityRevalidation();
                _remoteAccessSupervisor.Forget("remote-listen");
                SuperviseRemoteAccessListener();
            }
        }
        else if (healthCheck.NetworkStatus is NetworkPathStatus.NoInternet or NetworkPathStatus.VellaTorUnreachable)
        {
            // Active network reachability loss backs off the probe cadence.
            _consecutiveRelayConnectivityFailures++;
            _nextRelayHealthProbeUtc = DateTimeOffset.UtcNow
                + ResolveConnectivityRetryDelay(healthCheck.NetworkStatus,
                    _consecutiveRelayConnectivityFailures);
        }

        // Record continuity before the classifier-backed state in every outcome branch below.
        _lastRelayProbeHealthy = healthCheck.IsHealthy;
        var relayHealthState = ResolveRelayIndicatorState(healthCheck);
        _lastRelayPathStatus = healthCheck.NetworkStatus;
        _lastRelayDegradedDirect = healthCheck.IsHealthy && healthCheck.IsDegradedDirectStream;
        var presentation = ResolveRelayPresentationWithRoster(
            healthCheck, probeStartedUtc, _lastPresenceReadUtc, DateTimeOffset.UtcNow);
        string detailKey = presentation.detailKey;
        // Holds when the unreachable presentation started, and only while that presentation is
        // showing.
        _relayUnreachableProbeStartedUtc = PresentsRelayUnreachable(detailKey)
            ? probeStartedUtc
            : null;
        UpdateThisDeviceCoherence();
        Shell.SetRelayHealthStatus(presentation.relayHealthStateOverride ?? relayHealthState, () => Loc.T(detailKey),
            _lastRelayDegradedDirect, _lastRelayDegradedDirect ? () => Loc.T("Shell_RelaySpeedLimitedHelpTitle") : null,
            _lastRelayDegradedDirect ? () => Loc.T("Shell_RelaySpeedLimitedHelpBody") : null);
        if (healthCheck.IsHealthy)
        {
            _connectivityNoticeGate.NoteHealthy();
        }
        else if (healthCheck.NetworkStatus is NetworkPathStatus.NoInternet or NetworkPathStatus.VellaTorUnreachable)
        {
            var kind = healthCheck.NetworkStatus == NetworkPathStatus.NoInternet
                ? ConnectivityNoticeKind.NoInternet : ConnectivityNoticeKind.VellaTorUnreachable;
            if (_connectivityNoticeGate.Observe(kind).PublishNow)
                AppendUserLog(Loc.T(healthCheck.NetworkStatus == NetworkPathStatus.NoInternet
                    ? "Main_NoInternetRetrying"
                    : "Main_VellaTorUnreachableRetrying"));
        }
        _lastRelayLatencyMs = healthCheck.IsHealthy ? healthCheck.LatencyMs : null;
        SetPublicIp(healthCheck.IsHealthy ? healthCheck.PublicIp : null, healthCheck.IsHealthy ? healthCheck.PublicIpCountry : null);
        RenderSyncStatusLine();
    }

    internal static TimeSpan ResolveConnectivityRetryDelay(
        NetworkPathStatus status, int consecutiveFailures)
    {
        // Only these two statuses back off. Any other status probes again on the normal heartbeat.
        if (status is not (NetworkPathStatus.NoInternet or NetworkPathStatus.VellaTorUnreachable))
            return TimeSpan.Zero;
        // With 1, 2, 3, 4 and 5 or more failures the delay is 30, 60, 120, 240 and 480 s before
        // the cap. Zero or negative counts also give 30 s. For VellaTorUnreachable the cap of 120
        // s is reached from the third failure on.
        int shift = Math.Clamp(consecutiveFailures - 1, 0, 4);
        int baseSeconds = 30 * (1 << shift);
        int maxSeconds = status == NetworkPathStatus.NoInternet
            ? 480 : 120;
        return TimeSpan.FromSeconds(Math.Min(baseSeconds, maxSeconds));
    }

    // A degraded direct stream is valid VellaTor traffic, never a reachability failure.
    internal static (bool? State, string DetailKey) ResolveRelayHealthPresentation(
        ServerHealthCheckResult healthCheck)
    {
        // Checked before the status switch, so a healthy degraded stream always shows as
        // speed-limited and never as unreachable.
        if (healthCheck.IsHealthy && healthCheck.IsDegradedDirectStream)
            return (true, "Shell_RelaySpeedLimited");
        return healthCheck.NetworkStatus switch
        {
            NetworkPathStatus.Healthy => (true, "Shell_RelayHealthy"),
            NetworkPathStatus.NoInternet => (null, "Shell_NoInternet"),
            NetworkPathStatus.VellaTorUnreachable => (null, "Shell_VellaTorUnreachable"),
            // The current result answered with an authenticated failure.
            NetworkPathStatus.RelayUnhealthy => (false, "Shell_RelayUnhealthy"),
            _ when healthCheck.IsHealthy => (true, "Shell_RelayHealthy"),
            _ when !healthCheck.IsTransient => (false, "Shell_RelayUnhealthy"),
            _ => (null, "Shell_RelayUnknown"),
        };
    }

    // Feeds the probe outcome through the health policy: a miss holds the
    // indicator at unknown, a confirmed failure marks it offline once per episode.
    private bool? ResolveRelayIndicatorState(ServerHealthCheckResult healthCheck)
    {
        bool? state = _relayHealthPolicy.Observe(healthCheck.IsHealthy, healthCheck.IsTransient);
        if (state is not null)
        {
            // A settled verdict ends the unknown episode, so the next unknown streak can report
            // again.
            _relayProbeUnknownEpisode.Clear();
            if (state.GetValueOrDefault())
                Core.Diagnostics.Telemetry.RecordNetworkRecovery("relay-health-probe");
        }
        if (state is null)
        {
            DiagLog.Warn("SERVER", $"relay probe unreachable (misses={_relayHealthPolicy.ConsecutiveMisses}, state={healthCheck.NetworkStatus}) — holding indicator at unknown: {healthCheck.Message}");
            var message = $"Relay probe did not come back ({healthCheck.NetworkStatus}) — holding the "
                + $"health indicator at unknown: {healthCheck.Message}";
            // Transient network failures are always captured. Other unknown results are captured
            // once per episode and status.
            if (Core.Diagnostics.Telemetry.IsTransientNetworkFailure(message)
                || _relayProbeUnknownEpisode.ShouldReport(healthCheck.NetworkStatus.ToString()))
            {
                Core.Diagnostics.Telemetry.CaptureNotice(message, "relay-health",
                    "relay-health-probe-unknown", healthCheck.NetworkStatus.ToString());
            }
        }
        else if (!state.GetValueOrDefault())
        {
            // One capture per outage episode, so the event count is the fleet signal.
            NoteRelayOfflineOnce(healthCheck.Message,
                healthCheck.IsTransient ? "relay-unreachable" : "relay-answered-unhealthy");
        }
        return state;
    }

    private void NoteRelayOfflineOnce(string message, string cause)
    {
        // Reset only by a healthy probe, which makes the capture once per outage episode.
        if (_relayOfflineNoticeSent)
            return;
        _relayOfflineNoticeSent = true;
        DiagLog.Warn("SERVER", $"relay-health {cause}: {message}");
        Core.Diagnostics.Telemetry.CaptureNotice(
            $"Relay health indicator went offline ({cause}): {message}", "relay-health",
            "relay-health-offline", cause);
    }

    private void NoteRelayHeartbeatStarvationOnce(DateTimeOffset nowUtc)
    {
        if (_relayHeartbeatStarvedNoticeSent)
            return;
        if (!IsRelayHeartbeatStarved(nowUtc, _lastRelayProbeCompletedUtc,
                _nextRelayHealthProbeUtc, _relayHeartbeatTicks - _relayHeartbeatTicksAtLastProbe,
                RelayHealthHeartbeatInterval,
                RelayHeartbeatStarvationTolerance))
        {
            return;
        }
        _relayHeartbeatStarvedNoticeSent = true;
        var staleFor = (nowUtc - _lastRelayProbeCompletedUtc).TotalSeconds;
        DiagLog.Warn("SERVER",
            $"relay health heartbeat starved: {staleFor:F0}s since the last probe "
            + $"(cadence {RelayHealthHeartbeatInterval.TotalSeconds:F0}s) — the dot was stale for that window");
        Core.Diagnostics.Telemetry.CaptureNotice(
            $"Relay health heartbeat starved — {staleFor:F0}s between probes, so the reachability "
            + "indicator showed a stale verdict for that whole window",
            "relay-health", "relay-health-heartbeat-starved");
    }

    private void FlushPendingLogs()
    {
        if (_isClosing || (_pendingLogEntries.IsEmpty && _pendingDiagnosticLogEntries.IsEmpty)) return;
        int addedVisible = 0;
        int visibleBytes = 0;
        // Each flush takes at most 768 visible entries and a 131072 text-length budget. The rest
        // waits in the queue for the next flush, so one burst cannot stall the UI thread.
        while (addedVisible < 768
            && _pendingLogEntries.TryDequeue(131072 - visibleBytes, out var item, out int itemTextLength))
        {
            addedVisible++;
            visibleBytes += itemTextLength;
            var vm = new LogEntryViewModel(item.time, item.text, item.friendly);
            _logEntries.Add(vm);
            // Every appended entry flows through Add() (main + diagnostic), so the O(1) count and the
            // per-entry search fields stay in sync from this single point.
        }
        int addedDiagnostics = 0;
        int diagnosticBytes = 0;
        // The diagnostic list has its own smaller batch of 256 entries and its own 131072 budget.
        while (addedDiagnostics < 256
            && _pendingDiagnosticLogEntries.TryDequeue(131072 - diagnosticBytes, out var diagnosticItem, out int diagnosticTextLength))
        {
            addedDiagnostics++;
            diagnosticBytes += diagnosticTextLength;
            _diagnosticLogEntries.Add(new LogEntryViewModel(diagnosticItem.time, diagnosticItem.text, diagnosticItem.friendly));
        }
        // Trimming happens after both batches are added, so the oldest entries go first and each
        // list ends at most MaxLogLines.
        while (_diagnosticLogEntries.Count > MaxLogLines)
            _diagnosticLogEntries.RemoveAt(0);
        while (_logEntries.Count > MaxLogLines)
            _logEntries.RemoveAt(0);

        bool refreshLogSurface = ShouldRefreshLogSurface(
            LogBodyBorder.IsEffectivelyVisible,
            IsActive,
            LauncherRuntimeOptions.UiAutomationMode,
            _logRefreshRequestedByUser);
        if (refreshLogSurface && !_rawLogView)
            ApplyLogFilter();
        UpdateLogCountText();
        // Refresh raw text whenever it's on screen, unless the editor has focus.
        if (refreshLogSurface && _rawLogView && !LogRawTextBox.IsFocused)
        {
            double savedScroll = GetLogScrollRatio(rawView: true);
            LogRawTextBox.Text = BuildLogText();
            RestoreLogScrollRatio(rawView: true, savedScroll);
        }
        // Auto-scrolls only if the user was already at the bottom, so reading older lines is not
        // interrupted.
        if (_visibleLogEntries.Count > 0 && refreshLogSurface && !_rawLogView && IsLogScrolledToBottom())
            Dispatcher.UIThread.Post(ScrollLogToNewest, DispatcherPriority.Background);
    }

    internal static bool ShouldRefreshLogSurface(
        bool logBodyVisible, bool windowActive, bool uiAutomationMode,
        bool userRequested = false) =>
        logBodyVisible && (windowActive || uiAutomationMode || userRequested);
}
