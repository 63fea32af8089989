/*
 * Holds the main window's logic for sync status reports, the sync status line, the connection
 * badge, the session-expired banner, the log panel and manual file sending. Incoming status
 * reports first pass the envelope checks, which track which agent instance is active per folder
 * and drop reports from retired instances. Formatting helpers turn state and detail words into
 * localized text for the status line. UpdateConnectionBadge and RefreshSyncUiTruth recompute the
 * header and status line from shared flags, so session and banner changes call them afterwards.
 * The log panel switches between a filtered list and a raw text view and keeps the scroll position
 * across the switch.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// Adds agent-instance retirement on top of the two-argument check. Example: previous came from
    /// agent A and incoming from agent B, both in generation 3 with positive sequences. A is added
    /// to the retired set and B is accepted. A later report from A, checked against B, finds A in
    /// the set and is rejected.
    /// </summary>
    internal static bool AcceptStatusEnvelope(
        VellaTor.Core.Sync.SyncStatusReport incoming,
        VellaTor.Core.Sync.SyncStatusReport previous,
        System.Collections.Generic.ISet<string> retiredAgentInstanceIds)
    {
        if (!AcceptStatusEnvelope(incoming, previous))
            return false;
        // Reports without an agent id or a positive sequence, reports from another generation, and
        // reports from the same agent are accepted without touching the retired set.
        if (previous is null
            || string.IsNullOrWhiteSpace(incoming.AgentInstanceId)
            || incoming.ReportSequence <= 0
            || string.IsNullOrWhiteSpace(previous.AgentInstanceId)
            || previous.ReportSequence <= 0
            || incoming.AssignmentGeneration != previous.AssignmentGeneration
            || string.Equals(incoming.AgentInstanceId, previous.AgentInstanceId, StringComparison.Ordinal))
            return true;
        if (retiredAgentInstanceIds.Contains(incoming.AgentInstanceId))
            return false;
        _ = retiredAgentInstanceIds.Add(previous.AgentInstanceId);
        return true;
    }

    /// <summary>
    /// Keeps the same retirement rule per folder in _statusEnvelopeStateByFolder, so it does not
    /// depend on the caller holding a set. Example: the state is generation 2 with A active. B in
    /// generation 2 retires A and becomes active. A in generation 2 is then rejected. Generation 1
    /// is rejected, and C in generation 3 replaces the state and is accepted.
    /// </summary>
    private bool AcceptStatusEnvelopeForFolder(
        VellaTor.Core.Sync.SyncStatusReport incoming,
        VellaTor.Core.Sync.SyncStatusReport previous)
    {
        if (!AcceptStatusEnvelope(incoming, previous)) return false;
        if (string.IsNullOrWhiteSpace(incoming.AgentInstanceId) || incoming.ReportSequence <= 0)
            return true;
        // The first report seen for a folder seeds its state from the previous report, so that
        // report's agent counts as active.
        if (!_statusEnvelopeStateByFolder.TryGetValue(incoming.FolderId, out var state))
        {
            state = new RetiredStatusEnvelopeState
            {
                AssignmentGeneration = previous.AssignmentGeneration,
                ActiveAgentInstanceId = previous.AgentInstanceId,
            };
            _statusEnvelopeStateByFolder[incoming.FolderId] = state;
        }

        // A newer generation replaces the whole state object, so ids retired in older generations
        // are dropped along with it.
        if (incoming.AssignmentGeneration > state.AssignmentGeneration)
        {
            state = new RetiredStatusEnvelopeState
            {
                AssignmentGeneration = incoming.AssignmentGeneration,
                ActiveAgentInstanceId = incoming.AgentInstanceId,
            };
            _statusEnvelopeStateByFolder[incoming.FolderId] = state;
            return true;
        }
        if (incoming.AssignmentGeneration < state.AssignmentGeneration
            || state.RetiredAgentInstanceIds.Contains(incoming.AgentInstanceId))
            return false;
        if (string.Equals(state.ActiveAgentInstanceId, incoming.AgentInstanceId, StringComparison.Ordinal))
            return true;
        // The outgoing active agent is retired before the switch, so it cannot become active again
        // within this generation.
        if (!string.IsNullOrWhiteSpace(state.ActiveAgentInstanceId))
            _ = state.RetiredAgentInstanceIds.Add(state.ActiveAgentInstanceId);
        state.ActiveAgentInstanceId = incoming.AgentInstanceId;
        return true;
    }

    /// <summary>
    /// When state and details match after trimming, ignoring case, only the state is shown, so
    /// "Stopped" and "stopped " do not print the same word twice.
    /// </summary>
    internal static string FormatSyncStatusCore(string state, string details)
    {
        return string.Equals(state.Trim(), details.Trim(), StringComparison.CurrentCultureIgnoreCase)
            ? VellaTor.Core.Localization.Loc.TF("Main_SyncStatusStateOnlyFormat", state)
            : VellaTor.Core.Localization.Loc.TF("Main_SyncStatusFormat", state, details);
    }

    /// <summary>
    /// Relay latency is inserted through the localized format only when it has a value. The
    /// attention summary is then appended after a middle dot.
    /// </summary>
    internal static string FormatSyncStatusLine(
        string core,
        int? relayLatencyMs,
        SyncAttentionTarget? attention)
    {
        var text = relayLatencyMs is { } latency
            ? VellaTor.Core.Localization.Loc.TF("Main_SyncStatusRelayFormat", core, latency)
            : core;
        return attention is { } action ? $"{text} · {action.Summary}" : text;
    }

    /// <summary>
    /// The folder id and count are stored before the button check, so the click handler sees
    /// current values even when the button is null. With no target, the count falls back to 0.
    /// </summary>
    private void SetSyncAttentionAction(SyncAttentionTarget? attention)
    {
        _syncAttentionFolderId = attention?.FolderId;
        _syncAttentionFolderCount = attention?.AffectedFolderCount ?? 0;
        if (SyncAttentionActionButton is null)
            return;
        SyncAttentionActionButton.IsVisible = attention is not null;
        SyncAttentionActionButton.Content = VellaTor.Core.Localization.Loc.T("Main_Review");
        SyncAttentionActionButton.Tag = attention?.FolderId;
        ToolTip.SetTip(SyncAttentionActionButton, attention?.Summary);
        Avalonia.Automation.AutomationProperties.SetName(
            SyncAttentionActionButton,
            attention is { } action ? $"{VellaTor.Core.Localization.Loc.T("Main_Review")}: {action.Summary}" : VellaTor.Core.Localization.Loc.T("Main_Review"));
    }

    private void SyncAttentionActionClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // With more than one affected folder, the folder list is filtered to those needing
        // attention. The ids come from the last attention target, or are recomputed with
        // NeedsAttention when that target is null.
        if (_syncAttentionFolderCount > 1)
        {
            _folderMembersView.ShowAttentionFolders(
                _lastSyncAttentionTarget?.FolderIds
                ?? _folderViewModels.Where(Controls.FolderMembersView.NeedsAttention)
                    .Select(static folder => folder.FolderId)
                    .ToArray());
            Shell.NavigateTo(FolderUpdatesRoute);
            return;
        }
        // With a count of one or zero, the detail view opens only when a folder id was stored.
        if (!string.IsNullOrWhiteSpace(_syncAttentionFolderId))
            OpenFolderDetail(_syncAttentionFolderId);
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so any other spelling falls to the unknown text.
    /// "retrying" reuses the dashboard's error label.
    /// </summary>
    internal static string ResolveSyncDetailText(string details)
    {
        return details switch
        {
            "idle" => VellaTor.Core.Localization.Loc.T("Main_SyncDetail_Idle"),
            "running" => VellaTor.Core.Localization.Loc.T("Main_SyncDetail_Running"),
            "waiting" => VellaTor.Core.Localization.Loc.T("Main_SyncDetail_Waiting"),
            "starting" => VellaTor.Core.Localization.Loc.T("Main_SyncDetail_Starting"),
            "stopping" => VellaTor.Core.Localization.Loc.T("Main_SyncDetail_Stopping"),
            "stopped" => VellaTor.Core.Localization.Loc.T("Main_SyncDetail_Stopped"),
            "disk-full" => VellaTor.Core.Localization.Loc.T("Dash_State_DiskFull"),
            "retrying" => VellaTor.Core.Localization.Loc.T("Dash_State_Error"),
            _ => VellaTor.Core.Localization.Loc.T("Main_SyncDetail_Unknown")
        };
    }

    /// <summary>
    /// Only the three exact words get their own text; anything else shows as unknown.
    /// </summary>
    internal static string ResolveSyncStateText(string state)
    {
        return state switch
        {
            "applied" => VellaTor.Core.Localization.Loc.T("Main_SyncState_Applied"),
            "pending" => VellaTor.Core.Localization.Loc.T("Main_SyncState_Pending"),
            "stopped" => VellaTor.Core.Localization.Loc.T("Main_SyncState_Stopped"),
            _ => VellaTor.Core.Localization.Loc.T("Main_SyncState_Unknown")
        };
    }

    private void ApplyResetTransferUi()
    {
        // Fixture facts must survive the sync-mode refresh that follows.
        if (_qaVisualFixtureActive) return;
        // The counters are zeroed before RenderSyncCounters, so the buttons show zero and hide.
        // The badge is refreshed last from the reset state.
        SetFolderTransferReadout(VellaTor.Launcher.Cross.Services.TransferSnapshot.Zero);
        _syncedFileCount = 0;
        _unsyncedFileCount = 0;
        _conflictFileCount = 0;
        RenderSyncCounters();
        UpdateConnectionBadge();
    }

    private void RenderSyncCounters()
    {
        SyncedFilesTextBlock.Text = VellaTor.Core.Localization.Loc.TF("Main_TransfersCompletedSession", _syncedFileCount);
        UnsyncedFilesButton.Content = VellaTor.Core.Localization.Loc.TF("Main_NotSynced", _unsyncedFileCount);
        // The not-synced and conflict buttons show only for positive counts.
        UnsyncedFilesButton.IsVisible = _unsyncedFileCount > 0;
        ConflictsButton.Content = VellaTor.Core.Localization.Loc.TF("Main_Conflicts", _conflictFileCount);
        ConflictsButton.IsVisible = _conflictFileCount > 0;
    }

    private void UpdateConnectionBadge()
    {
        // Only the status from the telemetry tuple is used, and ResolveThisDeviceHeaderStatus
        // replaces it with a value built from the two flags.
        var (status, _, _) = _telemetry.GetConnectionState(_folderRunner is { IsRunning: true });
        var serverUnreachable = CurrentDeviceServerUnreachable();
        status = ResolveThisDeviceHeaderStatus(status, IsSyncUiUnavailable, serverUnreachable);
        ConnectionBadge.Status = status;
        // Applied after the badge status is set; it acts only when reachability changed since the
        // last call.
        ApplyServerUnreachableVerdict(serverUnreachable);
        var dotResource = ResolveThisDeviceHeaderDotResource(status);
        // If the brush is not found in the current theme variant, the dot keeps its previous fill.
        if (this.TryFindResource(dotResource, ActualThemeVariant, out var dotResourceObject)
            && dotResourceObject is Avalonia.Media.IBrush dotBrush)
        {
            ThisDeviceHeaderStatusDot.Fill = dotBrush;
        }

        ThisDeviceHeaderStatusDot.Classes.Set("pulsingDot", status != Controls.StatusKind.Offline);
        // Setting up is shown during first-run setup unless the session is confirmed or device
        // identity is blocked. Online or offline is shown once the session state is known or a
        // blocking banner or state applies. Otherwise the text reads unknown.
        var statusText = IsFirstRunSetupActive
            && AccountSessionForUi != true
            && !IsDeviceIdentityBlocked
            ? VellaTor.Core.Localization.Loc.T("Main_BadgeSettingUp")
            : AccountSessionForUi != null
                || IsDeviceIdentityBlocked
                || SessionExpiredBanner.IsVisible
                || SignedOutBanner.IsVisible
                ? (status == Controls.StatusKind.Offline
                    ? VellaTor.Core.Localization.Loc.T("Main_Offline")
                    : VellaTor.Core.Localization.Loc.T("Main_Online"))
                : VellaTor.Core.Localization.Loc.T("Main_SyncDetail_Unknown");
        ConnectionBadge.Text = VellaTor.Core.Localization.Loc.TF("Main_BadgeThisDevice", statusText);
        ConnectionBadge.CompactText = statusText;
        if (SyncStatusTextBlock is not null) RenderSyncStatusLine();
    }

    /// <summary>
    /// Applies the relay's reachability verdict once per transition:
    /// every row's server reachability and peer presence.
    /// </summary>
    private void ApplyServerUnreachableVerdict(bool serverUnreachable)
    {
        // The last shown verdict is stored, so repeated calls with the same value do nothing.
        if (_shownServerUnreachable == serverUnreachable) return;
        _shownServerUnreachable = serverUnreachable;
        // While the visual fixture is active, the rows keep their fixture values, but peer
        // presence is still refreshed.
        if (!_qaVisualFixtureActive)
        {
            foreach (var folder in _folderViewModels)
                folder.ServerUnreachable = serverUnreachable;
        }
        RefreshAllPeerPresence(DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The result depends only on the two flags: either one gives Offline, otherwise Online.
    /// </summary>
    internal static Controls.StatusKind ResolveThisDeviceHeaderStatus(
        Controls.StatusKind telemetryStatus,
        bool syncUiUnavailable,
        bool serverUnreachable = false)
    {
        return syncUiUnavailable || serverUnreachable
            ? Controls.StatusKind.Offline
            : Controls.StatusKind.Online;
    }

    /// <summary>
    /// Returns a theme resource key rather than a brush; UpdateConnectionBadge resolves it against
    /// the active theme.
    /// </summary>
    internal static string ResolveThisDeviceHeaderDotResource(Controls.StatusKind status)
    {
        return status == Controls.StatusKind.Offline
            ? "Fg3Brush"
            : "DeliveredBrush";
    }

    private void RefreshSyncUiTruth()
    {
        // Each refresh step is skipped when its control is null.
        if (ConnectionBadge is not null) UpdateConnectionBadge();
        if (SyncStatusTextBlock is not null) RenderSyncStatusLine();
        if (StartButtonText is not null)
            StartButtonText.Text = ResolveStartButtonText(_syncRunningVisual, IsDeviceIdentityBlocked);
    }

    /// <summary>
    /// Checks run in priority order: revocation wins, then email-bound or recoverable sessions,
    /// then the anonymous wording. Example: (false, false, false, true) gives the folders variant
    /// of the anonymous banner.
    /// </summary>
    internal static string SessionExpiredBannerKey(
        bool deviceRevoked,
        bool isEmailBound,
        bool sessionRecoverable,
        bool continueWithoutEmailBlocked = false)
    {
        if (deviceRevoked) return "Main_DeviceRevokedBanner";
        if (isEmailBound || sessionRecoverable)
            return "Main_SessionExpiredBanner";
        return continueWithoutEmailBlocked
            ? "Main_AnonymousSessionEndedFoldersBanner"
            : "Main_AnonymousSessionEndedBanner";
    }

    private void SetSessionExpiredBannerVisible(bool visible)
    {
        SessionExpiredBanner.IsVisible = visible;
        if (visible)
        {
            // A relay refusal of the account refresh as device_revoked means the
            // banner must show the removed-device wording, not re-sign-in wording.
            var revokedByRelay = !_revokedDeviceSessionHandled
                && _auth.AccountRefreshRefusedAsDeviceRevoked();
            // The banner wording switches at once, but the removed-device state itself is deferred
            // to the posted callback.
            if (revokedByRelay)
            {
                VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("AUTH",
                    "relay refused the account refresh with device_revoked; applying the removed-device state");
                // Applied on the next dispatcher pass, and only if the account
                // generation is still current and the refusal still holds.
                var generation = _accountGeneration.Capture();
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (_accountGeneration.IsCurrent(generation)
                        && _auth.AccountRefreshRefusedAsDeviceRevoked())
                    {
                        ApplyRevokedDeviceSessionState();
                    }
                });
            }
            // The key is picked from the already handled revocation or the relay refusal, plus the
            // current account flags.
            _sessionExpiredBannerKey = SessionExpiredBannerKey(
                _revokedDeviceSessionHandled || revokedByRelay,
                IsEmailBound,
                HasRecoverableAccountSession(),
                ContinueWithoutEmailBlockedByFolders());
            // The text is bound through the localization binding for the key, not set as a fixed
            // string.
            SessionExpiredBannerText.Bind(
                Avalonia.Controls.TextBlock.TextProperty,
                VellaTor.Launcher.Cross.Localization.TrExtension.Binding(_sessionExpiredBannerKey));
            _accountSessionExpiredForUi = true;
            RefreshAccountStatus();
        }
        else
        {
            // Hiding the banner clears the folders refusal flag, so a later showing recomputes it.
            _continueWithoutEmailRefusedByFolders = false;
        }

        // Runs on both show and hide, because the badge text depends on the banner's visibility.
        RefreshSyncUiTruth();
    }

    private void SetDevicesAuthFailureState(VellaTor.Launcher.Cross.State.DevicesScreenState fallback)
    {
        // A revoked account must never be mislabelled: its only option is starting
        // over, and that copy explains it from the top.
        _devicesView.SetScreenState(_revokedDeviceSessionHandled
            ? VellaTor.Launcher.Cross.State.DevicesScreenState.Revoked
            : fallback);
    }

    private void MarkAccountSessionRecovered()
    {
        _accountSessionExpiredForUi = false;
        // The revoked flag is cleared and account work resumes only when a live session exists.
        // Otherwise only the expired flag is cleared.
        if (_auth.HasLiveAccountSession())
        {
            _revokedDeviceSessionHandled = false;
            // A recovered session restarts the account-level work right away.
            _syncCheck?.ResumeAccountWork(_verifiedUserId);
            EnsureManagedRemoteDesktopServices();
        }
        RefreshAccountStatus();
        RefreshSyncUiTruth();
    }

    /// <summary>
    /// Toggles based on the panel's current visibility and goes through _dashboard rather than
    /// ShowLogsExpanded directly.
    /// </summary>
    private void ToggleLogsClicked(object? sender, RoutedEventArgs e) => _dashboard.ApplyLogsExpanded(!LogBodyBorder.IsVisible);

    /// <summary>Opens or closes the log panel; its toggle names what a click does next.</summary>
    private void ShowLogsExpanded(bool expanded)
    {
        LogBodyBorder.IsVisible = expanded;
        ToggleLogsButton.Content = VellaTor.Core.Localization.Loc.T(expanded ? "Main_HideLogs" : "Main_ShowLogs");
    }

    private System.Collections.Generic.IEnumerable<LogEntryViewModel> GetLogTextEntries()
    {
        // The list view uses only user log entries in their stored order. The raw view also merges
        // diagnostic entries, sorted by timestamp.
        if (!_rawLogView)
            return _logEntries.Where(ShouldShowLogEntry);
        var source = _logEntries.Concat(_diagnosticLogEntries);
        // OrderBy is a stable sort, so entries with equal timestamps keep concatenation order,
        // with user entries before diagnostic ones. The sequence is lazy and is evaluated when
        // enumerated.
        var visible = source.Where(ShouldShowLogEntry).OrderBy(static entry => entry.Timestamp);
        return visible;
    }

    private static string BuildLogTextFrom(
        System.Collections.Generic.IEnumerable<LogEntryViewModel> entries,
        int capacityHint)
    {
        // Example: 100 entries give an initial capacity of 8000 characters.
        var sb = new System.Text.StringBuilder(capacityHint * 80);
        // Each row reads "[HH:mm:ss]  Level  text", with two spaces between fields.
        foreach (var entry in entries) sb.Append('[').Append(entry.Timestamp.ToString("HH:mm:ss")).Append("]  ").Append(entry.Level).Append("  ").AppendLine(entry.RawText);
        return sb.ToString();
    }

    private string BuildLogText()
    {
        // Estimate assuming ~80 chars per formatted row to avoid repeated grow-and-copy.
        var capacityHint = _rawLogView ? _logEntries.Count + _diagnosticLogEntries.Count : _logEntries.Count;
        return BuildLogTextFrom(GetLogTextEntries(), capacityHint);
    }

    private void CopyLogsClicked(object? sender, RoutedEventArgs e)
    {
        // Clicks are ignored while the previous copy task is still running.
        if (!PendingCopyLogs.IsCompleted) return;
        PendingCopyLogs = CopyLogsAsync();
    }

    private void RawLogsClicked(object? sender, RoutedEventArgs e)
    {
        // Preserve the user's scroll position across the panel/raw swap:
        // capture the fractional scroll position and restore it on the
        // matching viewer once layout settles.
        var ratio = GetLogScrollRatio(_rawLogView);

        _rawLogView = !_rawLogView;
        LogsList.IsVisible = !_rawLogView;
        LogRawTextBox.IsVisible = _rawLogView;
        RawLogsButton.Content = VellaTor.Core.Localization.Loc.T(_rawLogView ? "Dash_LogPretty" : "Dash_LogRaw");
        if (!_rawLogView)
        {
            // The list filter is reapplied only when returning to the list view. The raw text is
            // rebuilt below only when entering raw view.
            ApplyLogFilter();
        }
        UpdateLogCountText();
        if (_rawLogView)
        {
            LogRawTextBox.Text = BuildLogText();
        }

        // Example: offset 300 with extent 1000 and viewport 400 gives a ratio of 0.5. If the new
        // viewer's scroll range is 1200, it is restored to offset 600.
        RestoreLogScrollRatio(_rawLogView, ratio);
    }

    private double GetLogScrollRatio(bool rawView)
    {
        ScrollViewer? viewer = GetLogScrollViewer(rawView);
        if (viewer is null)
        {
            return 0;
        }

        // Content that fits the viewport has a range of zero or less and reports 0 instead of
        // dividing by it.
        double max = viewer.Extent.Height - viewer.Viewport.Height;
        if (max <= 0)
        {
            return 0;
        }

        return System.Math.Clamp(viewer.Offset.Y / max, 0.0, 1.0);
    }

    private ScrollViewer? GetLogScrollViewer(bool rawView)
    {
        // Looks up the ScrollViewer inside whichever control shows the requested view; this gives
        // null if none is found.
        return rawView
            ? LogRawTextBox.FindDescendantOfType<ScrollViewer>()
            : LogsList.FindDescendantOfType<ScrollViewer>();
    }

    private void RestoreLogScrollRatio(bool rawView, double ratio)
    {
        // Background priority runs the restore after pending layout work, so extent and viewport
        // reflect the new view.
        Dispatcher.UIThread.Post(() =>
        {
            if (_isClosing)
            {
                return;
            }

            ScrollViewer? viewer = GetLogScrollViewer(rawView);
            if (viewer is null)
            {
                return;
            }

            // The range is clamped at zero, so content that fits ends at offset 0.
            double max = System.Math.Max(0, viewer.Extent.Height - viewer.Viewport.Height);
            viewer.Offset = new Avalonia.Vector(viewer.Offset.X, max * System.Math.Clamp(ratio, 0.0, 1.0));
        }, DispatcherPriority.Background);
    }

    private void ClearLogsClicked(object? sender, RoutedEventArgs e)
    {
        _logRefreshRequestedByUser = true;
        _logStickToBottom = true;
        // Pending buffers are cleared along with the stored lists, so queued entries do not
        // reappear once the lists are emptied.
        _pendingLogEntries.Clear(false);
        _pendingDiagnosticLogEntries.Clear(false);
        _logEntries.Clear();
        _diagnosticLogEntries.Clear();
        _visibleLogEntries.Clear();
        // An explicit clear also resets the connectivity notice accumulation.
        _connectivityNoticeGate.NoteHealthy();
        // The raw text box is emptied directly because it is only rebuilt on a view switch.
        LogRawTextBox.Text = string.Empty;
        ResetCopyLogsFeedback();
        UpdateLogCountText();
    }

    private async void SendFileClicked(object? sender, RoutedEventArgs e)
    {
        // Without a chosen target device, a prompt is shown in the send panel and no file picker
        // opens.
        if (SendTargetDeviceComboBox.SelectedItem is not ComboBoxItem { Tag: string receiverDeviceId })
        {
            SendStatusText.Text = VellaTor.Core.Localization.Loc.T("Main_SelectTargetDevice");
            SendProgressPanel.IsVisible = true;
            return;
        }

        var selectedFiles = await PickCollectionForManualSendAsync();
        if (selectedFiles is null || selectedFiles.Count == 0)
            return;
        // Only a single valid file is sent at once, with the device id used for both target
        // arguments. Several files, or one invalid file, go to the send view for review.
        if (selectedFiles.Count == 1 && selectedFiles[0].IsValid)
        {
            await SendFileToTargetAsync(selectedFiles[0].SourcePath, selectedFiles[0].FileName,
                ManualSendTarget.Device(receiverDeviceId, receiverDeviceId));
            return;
        }

        // Replaces any earlier selection in the send view (append is false) before navigating to
        // it.
        await _manualSendView.AcquireFilesAsync(selectedFiles
            .Select(file => (file.SourcePath, file.FileName))
            .ToArray(), append: false);
        Shell.NavigateTo(SendRoute);
    }

    private async System.Threading.Tasks.Task SendManualFileAsync(ManualSendTarget target)
    {
        // The guards run in order: a retained collection failure stops the send, then a source
        // recheck that changed the selection stops it, then empty or invalid selections show a
        // toast.
        if (_manualSendView.RetainsSingleCollectionFailure)
            return;
        if (_manualSendView.RecheckSelectedSources())
        {
            // Drift resynced the selection; the user resubmits deliberately.
            return;
        }
        var files = _manualSendView.SelectedFiles.ToArray();
        if (files.Length == 0 || files.Any(static file => !file.IsValid))
        {
            ShowToast(VellaTor.Core.Localization.Loc.T("Main_ToastTitle_Send"), VellaTor.Core.Localization.Loc.T("Send_BatchPreparationFailed"));
            return;
        }
        // More than one file goes through the collection path with fallback, carrying the draft
        // note.
        if (files.Length > 1)
        {
            await SendDesktopCollectionWithFallbackAsync(files, target, _manualSendView.Draft.Note.Text);
            return;
        }

        var file = files[0];
        await SendFileToTargetAsync(
            file.SourcePath,
            file.FileName,
            target,
            note: _manualSendView.Draft.Note.Text);
    }

    /// <summary>
    /// Resolves an account-level bearer for operations that are not bound to an
    /// active folder, such as listing existing share links.
    /// </summary>
    private async System.Threading.Tasks.Task<string> ResolveAccountBearerAsync(string apiServerUrl)
    {
        // A cached account token is used first. Only when it is empty or whitespace is a fresh one
        // resolved, with the session candidate folders passed in.
        var accountToken = _auth.GetAccountAccessTokenForRelay(apiServerUrl);
        if (!string.IsNullOrWhiteSpace(accountToken)) return accountToken;
        return await _auth.ResolveFreshAccountAccessTokenAsync(apiServerUrl, BuildSessionCandidateFolders());
    }

    /// <summary>
    /// Uses this device's id; the three-argument overload allows another device id.
    /// </summary>
    private System.Net.Http.HttpClient BuildManualTransferClient(string token, System.TimeSpan timeout) =>
        BuildManualTransferClient(token, timeout, _deviceId);

    private System.Net.Http.HttpClient BuildManualTransferClient(
        string token,
        System.TimeSpan timeout,
        string deviceId) =>
        CreateEncryptedManualTransferClient(token, timeout, deviceId);

    private static System.Net.Http.HttpClient CreateRelayClient(
        string accessToken,
        System.TimeSpan timeout)
    {
        // Timeout and the bearer header are set on the client returned by the pooled factory, so
        // every request it sends carries this token.
        var client = VellaTor.Core.ClientVersionInfo.CreateStrictPooledRelayClient();
        client.Timeout = timeout;
        client.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        return client;
    }

    private System.Net.Http.HttpClient CreateManualTransferClient(string accessToken, System.TimeSpan timeout) =>
        CreateEncryptedManualTransferClient(accessToken, timeout, _deviceId);

    private string? GetDevicePublicKey() => BuildDevicePublicKey(_deviceId);

    private static string BuildDevicePublicKey(string deviceId)
    {
        // Deterministic placeholder keeps registration idempotent across starts.
        var safe = string.IsNullOrWhiteSpace(deviceId) ? "unknown-device" : deviceId.Trim();
        var raw = System.Text.Encoding.UTF8.GetBytes($"vellator-device:{safe}");
        // SHA-256 of the UTF-8 prefixed id, encoded as Base64, always yields a 44-character
        // string, and the same id gives the same value.
        var hash = System.Security.Cryptography.SHA256.HashData(raw);
        return System.Convert.ToBase64String(hash);
    }

    private void ReportTransfersSourceUnavailable(
        string source,
        System.Net.HttpStatusCode? statusCode,
        VellaTor.Launcher.Cross.State.TransferSourceRefreshState state)
    {
        // A missing status code is written as "none". Example: 503 gives "HTTP 503".
        var code = statusCode is { } value ? ((int)value).ToString() : "none";
        AppendUserLog($"Could not refresh {source} transfers: HTTP {code}");
        // The user log gets every call, but telemetry gets only the Failed state.
        if (state != VellaTor.Launcher.Cross.State.TransferSourceRefreshState.Failed)
        {
            return;
        }

        // Only a failed source is reported to telemetry.
        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
            "transfers source unavailable: " + source + " answered HTTP " + code,
            "transfers-refresh",
            "transfers-source-" + source + "-" + code);
    }

    private void ReportTransfersSourceUnavailable(
        string source,
        System.Net.HttpStatusCode? statusCode,
        System.Exception ex)
    {
        // Unlike the state overload, a thrown exception is always reported as an error with the
        // exception attached.
        var code = statusCode is { } value ? ((int)value).ToString() : "none";
        LogRefreshFailure(source + " transfers", ex);
        VellaTor.Core.Diagnostics.Telemetry.CaptureError(
            $"transfers source threw while refreshing: {source} (HTTP {code})",
            ex);
    }
}
