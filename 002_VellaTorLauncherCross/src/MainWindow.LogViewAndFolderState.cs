using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VellaTor.Core.Devices;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using QRCoder;
using SkiaSharp;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    private void RefreshVisibleLogSurface()
    {
        if (_isClosing || !LogBodyBorder.IsVisible)
        {
            return;
        }

        if (_rawLogView)
        {
            // Replacing the text while the box has focus would reset the caret and selection the
            // user is working with.
            if (!LogRawTextBox.IsFocused)
            {
                LogRawTextBox.Text = BuildLogText();
            }
        }
        else
        {
            ApplyLogFilter();
            if (_visibleLogEntries.Count > 0 && IsLogScrolledToBottom())
            {
                // The post runs after the list has laid out the new items. ScrollLogToNewest reads
                // the visible count when it runs, not now.
                Avalonia.Threading.Dispatcher.UIThread.Post(ScrollLogToNewest, Avalonia.Threading.DispatcherPriority.Background);
            }
        }

        UpdateLogCountText();
    }

    private void EnsureLogScrollListener()
    {
        // The flag keeps repeated calls from stacking duplicate handlers.
        if (!_logBringIntoViewSuppressed)
        {
            // Swallow bring-into-view requests for this list: the tail navigation (ScrollLogToNewest)
            // and user scrolling are unaffected.
            LogBodyBorder.AddHandler(
                Avalonia.Controls.Control.RequestBringIntoViewEvent,
                (_, args) => { args.Handled = true; },
                Avalonia.Interactivity.RoutingStrategies.Bubble,
                handledEventsToo: false);
            _logBringIntoViewSuppressed = true;
        }

        if (_logScrollViewer is not null)
        {
            return;
        }

        // The ScrollViewer may not exist yet before the list's template is applied. In that case
        // this returns null and a later call retries.
        _logScrollViewer = LogsList.FindDescendantOfType<ScrollViewer>(includeSelf: false);
        if (_logScrollViewer is not null)
        {
            // The Agent Log is a TAIL: new lines happen at the bottom while the user reads older above,
            // so the panel stays pinned to the newest unless the user scrolls away. Wheel/drag/keyboard
            // all land in this handler; ScrollLogToNewest sets _logAutoScrollInFlight for its own
            // scrolls so they can't count as the user.
            _logScrollViewer.ScrollChanged += OnLogScrollChanged;
        }
    }

    private void OnLogScrollChanged(object? sender, Avalonia.Controls.ScrollChangedEventArgs e)
    {
        // ScrollChanged also fires when only the extent or viewport changes, for example when new
        // lines arrive. A near-zero offset delta is not a user scroll, so it must not flip the
        // stick state.
        if (Math.Abs(e.OffsetDelta.Y) < 0.5)
        {
            return;
        }

        if (_logAutoScrollInFlight)
        {
            return;
        }

        if (sender is not Avalonia.Controls.ScrollViewer sv)
        {
            return;
        }

        // Pinned means within 8 px of the bottom. With extent 1000 and viewport 400, any offset of
        // 592 or more counts as pinned.
        _logStickToBottom = sv.Offset.Y >= sv.Extent.Height - sv.Viewport.Height - 8;
    }

    /// <summary>True when the tail is pinned: the panel should stay at the newest line.</summary>
    private bool IsLogScrolledToBottom()
    {
        // The listener is attached lazily, so before a ScrollViewer is found this simply returns
        // the stored flag.
        EnsureLogScrollListener();
        return _logStickToBottom;
    }

    private void ScrollLogToNewest()
    {
        if (_isClosing)
        {
            return;
        }

        // An empty visible list gives -1, and nothing is scrolled.
        var last = _visibleLogEntries.Count - 1;
        if (last < 0)
        {
            return;
        }

        _logAutoScrollInFlight = true;
        try
        {
            // Any failure here is ignored, and the finally block still clears the flag.
            LogsList.ScrollIntoView(last);
        }
        catch
        {
        }
        finally
        {
            // The flag is cleared by a Background post rather than at once, so it stays set until
            // after the layout pass that raises ScrollChanged for this scroll. Otherwise our own
            // scroll could unpin the tail.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => _logAutoScrollInFlight = false, Avalonia.Threading.DispatcherPriority.Background);
        }
    }

    private void UpdateLogCountText()
    {
        // The raw view counts diagnostic entries too. The list view caps the shown count at
        // MaxRenderedLogLines. So with the All filter and more than MaxRenderedLogLines entries,
        // the text still reads as "shown of total".
        var totalCount = _rawLogView
            ? _logEntries.Count + _diagnosticLogEntries.Count
            : _logEntries.Count;
        var filteredCount = _rawLogView
            ? _logEntries.Count(ShouldShowLogEntry) + _diagnosticLogEntries.Count(ShouldShowLogEntry)
            : Math.Min(MaxRenderedLogLines, _logEntries.Count(ShouldShowLogEntry));
        if (filteredCount == totalCount)
        {
            LogCountText.Text = totalCount == 1
                ? Loc.T("Dash_LogCount_One")
                : Loc.TF("Dash_LogCount_Many", totalCount);
            return;
        }

        var shownText = filteredCount == 1
            ? Loc.T("Dash_LogCount_ShownOne")
            : Loc.TF("Dash_LogCount_ShownMany", filteredCount);
        var totalText = totalCount == 1
            ? Loc.T("Dash_LogCount_TotalOne")
            : Loc.TF("Dash_LogCount_TotalMany", totalCount);
        LogCountText.Text = Loc.TF("Dash_LogCount_Filtered", shownText, totalText);
    }

    private void SetLogFilter(LogFilter filter)
    {
        // The ratio is captured before the filter changes and restored afterwards. This keeps the
        // position proportional even though the list length changes.
        var scrollRatio = GetLogScrollRatio(_rawLogView);
        _activeLogFilter = filter;
        ApplyLogFilter();
        UpdateLogFilterButtons();
        UpdateLogCountText();
        if (_rawLogView)
        {
            LogRawTextBox.Text = BuildLogText();
        }

        RestoreLogScrollRatio(_rawLogView, scrollRatio);
    }

    private void ApplyLogFilter()
    {
        // Window the filtered sequence BEFORE materializing it: only the newest MaxRenderedLogLines
        // matching entries are rendered.
        var filtered = _logEntries.Where(ShouldShowLogEntry)
            .TakeLast(MaxRenderedLogLines)
            .ToArray();
        LogDisplayTail.Apply(_visibleLogEntries, filtered);
    }

    private bool ShouldShowLogEntry(LogEntryViewModel entry) => _activeLogFilter switch
    {
        LogFilter.Important => IsImportantLogEntry(entry),
        LogFilter.Errors => entry.Level == "ERROR",
        _ => true
    };

    private static bool IsImportantLogEntry(LogEntryViewModel entry)
    {
        if (entry.Level == "ERROR")
        {
            return true;
        }

        var message = entry.Message;
        // These are plain substring tests: "fail" also matches "failed" and "failure". "HTTP 4"
        // and "HTTP 5" are case-sensitive and catch status lines such as "HTTP 404".
        return message.Contains("warning", StringComparison.OrdinalIgnoreCase)
               || message.Contains("warn", StringComparison.OrdinalIgnoreCase)
               || message.Contains("fail", StringComparison.OrdinalIgnoreCase)
               || message.Contains("retry", StringComparison.OrdinalIgnoreCase)
               || message.Contains("conflict", StringComparison.OrdinalIgnoreCase)
               || message.Contains("locked", StringComparison.OrdinalIgnoreCase)
               || message.Contains("unsynced", StringComparison.OrdinalIgnoreCase)
               || message.Contains("attention", StringComparison.OrdinalIgnoreCase)
               || message.Contains("HTTP 4", StringComparison.Ordinal)
               || message.Contains("HTTP 5", StringComparison.Ordinal);
    }

    private void UpdateLogFilterButtons()
    {
        AllLogsFilterButton.Classes.Set("logFilterActive", _activeLogFilter == LogFilter.All);
        ImportantLogsFilterButton.Classes.Set("logFilterActive", _activeLogFilter == LogFilter.Important);
        ErrorLogsFilterButton.Classes.Set("logFilterActive", _activeLogFilter == LogFilter.Errors);
    }

    /// <summary>
    /// Received files use the transfers title, while sent files use the send title.
    /// </summary>
    internal static (string Title, string Message) FileGoneToast(TransferDirection direction) =>
        direction == TransferDirection.Received
            ? (Loc.T("Shell_NavTransfers"), Loc.T("Transfers_ReceivedFileGone"))
            : (Loc.T("Main_ToastTitle_Send"), Loc.T("Main_FileNoLongerHere"));

    private void ShowToast(string title, string message)
    {
        ShowNotificationCard(NotificationCategory.Info, title, message);
        // Only the message is logged, not the title.
        AppendLog(message);
    }

    private void ShowFailureToast(string title, string message)
    {
        ShowNotificationCard(NotificationCategory.Attention, title, message);
        AppendLog(message);
    }

    /// <summary>
    /// A freshly ARRIVED remote clipboard: shown as its own clipboard card category and logged.
    /// </summary>
    private void ShowClipboardArrivalToast(string title, string message)
    {
        ShowNotificationCard(NotificationCategory.ClipboardReceived, title, message);
        AppendLog(message);
    }

    /// <summary>
    /// Any value not listed falls back to the Idle look.
    /// </summary>
    internal static (string Color, string LabelKey) DescribeFolderState(FolderSyncState state) => state switch
    {
        FolderSyncState.InSync => ("#55E49A", "Dash_State_InSync"),
        FolderSyncState.Checking => ("#9AA7B4", "Dash_State_Checking"),
        FolderSyncState.Connected => ("#9AA7B4", "Dash_State_Connected"),
        FolderSyncState.InitialSyncStalled => ("#FFB347", "Dash_State_InitialSyncStalled"),
        FolderSyncState.Syncing => ("#63D8F2", "Dash_State_Syncing"),
        FolderSyncState.Pending => ("#FFB347", "Dash_State_Pending"),
        FolderSyncState.NoDevices => ("#9AA7B4", "Dash_State_NoDevices"),
        FolderSyncState.NotSyncedHere => ("#9AA7B4", "Dash_State_NotSyncedHere"),
        FolderSyncState.NoLongerShared => ("#FFB347", "Dash_State_NoLongerShared"),
        FolderSyncState.AgentNotRunning => ("#FFB347", "Dash_State_AgentNotRunning"),
        FolderSyncState.Paused => ("#7C8696", "Dash_State_Paused"),
        FolderSyncState.Offline => ("#8A94A6", "Dash_State_Offline"),
        FolderSyncState.Error => ("#FF6B6B", "Dash_State_Error"),
        FolderSyncState.Idle => ("#9AA7B4", "Dash_State_Idle"),
        _ => ("#9AA7B4", "Dash_State_Idle")
    };

    // Language rebuild re-localizes a folder row's secondary line through the CACHED diagnosis
    // snapshot only. A folder without a cached snapshot gets the plain label of its current state.
    private void RelocalizeFolderStatusText(FolderViewModel vm)
    {
        if (_lastDiagnosisSnapshotByFolder.TryGetValue(vm.FolderId, out var snapshot))
        {
            vm.ApplyStatusDiagnosis(FolderStatusDiagnosisProjector.Project(snapshot));
        }
        else
        {
            vm.StatusText = Loc.T(DescribeFolderState(vm.SyncState).LabelKey);
        }
    }

    private void ApplyFolderState(FolderViewModel vm, FolderSyncState state)
    {
        if (_qaVisualFixtureActive && !_qaVisualStatePainting)
        {
            // Deterministic visual fixture: device events are muted except during the fixture's own
            // painting pass.
            return;
        }

        // Notifications stay deferred until the using scope ends at the close of this method, so
        // the row sees one batch of changes.
        using var changeBatch = vm.DeferNotifications();
        // While the visual fixture is active, server reachability is always shown as reachable.
        vm.ServerUnreachable = _shownServerUnreachable && !_qaVisualFixtureActive;

        // A device that opted out of syncing this folder gets its own quiet state instead of an
        // alarming Error. NoLongerShared wins: it means the pairing ended, which is more
        // fundamental than a preference.
        if (state != FolderSyncState.NoLongerShared
            && !vm.IsRootOverlapBlocked
            && IsFolderExcludedFromThisDevice(vm.FolderId))
        {
            state = FolderSyncState.NotSyncedHere;
        }

        // This runs after the exclusion override, so it can see NotSyncedHere as its input.
        // NoLongerShared, AgentNotRunning, Paused and Offline are never turned into Error here.
        if (HasRootBindingRefusal(vm.FolderId) && state is not FolderSyncState.NoLongerShared
            && state is not (FolderSyncState.AgentNotRunning or FolderSyncState.Paused or FolderSyncState.Offline)
            && RootBindingMayOwnDiagnosis(vm, _lastStatusByFolder.GetValueOrDefault(vm.FolderId), state))
        {
            state = FolderSyncState.Error;
        }

        // One changed-only fact boundary for every device caller. Disabling access stays outside
        // the reducer because it is destructive.
        FolderPresentationReducer.SetState(vm, state);

        var nowState = DateTimeOffset.UtcNow;
        if (state == FolderSyncState.Checking)
        {
            // TryAdd keeps the first entry time, so repeated Checking calls do not restart the
            // clock. Any other state removes it, so the value measures continuous time in
            // Checking.
            _folderCheckingSinceUtc.TryAdd(vm.FolderId, nowState);
        }
        else
        {
            _folderCheckingSinceUtc.Remove(vm.FolderId);
        }

        if (state == FolderSyncState.NoLongerShared)
        {
            // This runs after the reducer has recorded NoLongerShared, and only for that state.
            DisableStaleFolderAccess(vm);
        }

        // Clear attention for any non-error outcome.
        if (state is not FolderSyncState.Error)
        {
            vm.AttentionReason = null;
            vm.AttentionIsSticky = false;
        }

        var (color, labelKey) = DescribeFolderState(state);
        vm.StatusColor = color;
        // The time-ago suffix is added only for InSync with a known last clean sync, for example
        // "In sync · 5 min ago".
        vm.StatusText = state == FolderSyncState.InSync && vm.LastCleanSyncAt is not null
            ? Loc.T(labelKey) + " · " + LauncherHelpers.FormatTimeAgo(vm.LastCleanSyncAt)
            : Loc.T(labelKey);

        _lastStatusByFolder.TryGetValue(vm.FolderId, out var report);
        var rowKind = RowKindForState(state, report);
        // The row kind is recorded again inside ApplyCanonicalFolderDiagnosis, which every other
        // caller goes through.
        _lastFolderRowKindByFolder[vm.FolderId] = rowKind;
        ApplyCanonicalFolderDiagnosis(vm, rowKind, report, nowUtc: nowState);

        // The detail pane is rebuilt only while it is open on this folder.
        if (_folderDetailOpenFolderId == vm.FolderId)
        {
            PopulateFolderDetail(vm.FolderId);
        }

        FolderStateRefresh.Request();
    }

    /// <summary>
    /// Final boundary: every row/detail diagnosis must round-trip through the snapshot's one
    /// canonical projection before it is rendered. Producers may choose a refinement and a raw legacy
    /// state, but this overload supplies the one row-kind / agent-presence authority so headline,
    /// symbol, action and text cannot split across independent resolvers.
    /// </summary>
    private FolderStatusDiagnosis ApplyCanonicalFolderDiagnosis(
        FolderViewModel vm,
        FolderRowKind rowKind,
        SyncStatusReport? report = null,
        string? refinementEvidence = null,
        FolderSyncState? diagnosisState = null,
        FolderStatusLocalCondition localCondition = FolderStatusLocalCondition.None,
        DateTimeOffset? nowUtc = null,
        DateTimeOffset? reportObservedUtc = null)
    {
        report ??= _lastStatusByFolder.GetValueOrDefault(vm.FolderId);
        _lastFolderRowKindByFolder[vm.FolderId] = rowKind;

        // default stands for "no report time" and becomes null in the snapshot.
        _lastStatusReceivedUtcByFolder.TryGetValue(vm.FolderId, out var reportReceivedUtc);
        if (reportObservedUtc is { } reportObserved)
        {
            // A status probe already resolved whether the tuple is the origin currently rendered, so
            // deferred work must not drop it merely because another origin replaced the cache.
            reportReceivedUtc = reportObserved;
        }
        var (legacySignal, legacySignalAt) = _lastLegacyStatusByFolder.GetValueOrDefault(vm.FolderId);
        var now = nowUtc ?? DateTimeOffset.UtcNow;
        _folderCheckingSinceUtc.TryGetValue(vm.FolderId, out var checkingSinceUtc);
        _folderUnprovenSince.TryGetValue(vm.FolderId, out var unprovenSinceUtc);
        _syncCheckProofByFolder.TryGetValue(vm.FolderId, out var syncCheckProof);
        // The authoritative role is read only for LocalChangesNotShared rows; otherwise it stays
        // null.
        var currentRole = rowKind == FolderRowKind.LocalChangesNotShared
            ? ReadAuthoritativeFolderRole(vm.FolderId)
            : null;
        // The is-pattern binds tighter than ||, so donor peers are resolved when the row kind is
        // either donor kind or the report's cause is FullFolderDonorRequired.
        var donorPeers = rowKind is
                FolderRowKind.FullFolderDonorRequired or
                FolderRowKind.FullFolderDonorRequiredAllOffline ||
                report?.Cause == SyncCause.FullFolderDonorRequired
            ? ResolveDonorWaitPeers(vm.FolderId)
            : DonorWaitPeers.Unknown;
        // The checking deadline counts from the report's receipt only when that report on its own
        // classifies as Checking. Otherwise it counts from when the folder entered Checking. The
        // deadline is that start plus StatusReportFreshnessWindow.
        var statusCheckAgeStartedUtc = rowKind == FolderRowKind.Checking
                                       && report is not null
                                       && reportReceivedUtc != default
                && FolderPresentationReducer.ClassifyStatusRow(report, false, false) == FolderRowKind.Checking
            ? reportReceivedUtc
            : checkingSinceUtc;
        var reportsFolderKeyBlocked = rowKind == FolderRowKind.FolderKeyUnavailable
                                      || SyncStatusIssueProjection.ReportsFolderKeyBlocked(report);
        if (localCondition == FolderStatusLocalCondition.None
            && HasRootBindingRefusal(vm.FolderId)
            && RootBindingMayOwnDiagnosis(vm, report))
        {
            localCondition = FolderStatusLocalCondition.RootBindingRefused;
        }

        // Legacy signal freshness: a disk-full/share-lost/not-synced-here tuple only counts while
        // it is still within the status report freshness window.
        var hasFreshLegacyLocalSignal = legacySignal is
                                             (FolderStatusSignal.NotSyncedHere or
                                              FolderStatusSignal.NoLongerShared or
                                              FolderStatusSignal.DiskFull) &&
                                         now >= legacySignalAt &&
                                         now - legacySignalAt <= FolderPresentationReducer.StatusReportFreshnessWindow;
        // While agent observations for this folder are incomplete, a folder that is not resting,
        // excluded, ended or overlap-blocked and has no fresh legacy local signal gets the
        // incomplete-observations diagnosis instead of its report.
        if (localCondition == FolderStatusLocalCondition.None &&
            _agentUiRuns.IsIncomplete(vm.FolderId) &&
            !FolderPresentationReducer.IsDeviceFactRestingState(vm.SyncState) &&
            !IsFolderExcludedFromThisDevice(vm.FolderId) &&
            !vm.AccessEnded &&
            !vm.IsRootOverlapBlocked &&
            !hasFreshLegacyLocalSignal)
        {
            localCondition = FolderStatusLocalCondition.AgentObservationsIncomplete;
            // Incomplete agent observations own the diagnosis alone: drop the report.
            report = null;
            // Clearing the receipt time as well keeps ReportReceivedUtc and NextDeadline from
            // dating anything off the dropped report. statusCheckAgeStartedUtc was computed
            // earlier, so it still holds the value from before the drop.
            reportReceivedUtc = default;
        }

        var snapshot = new FolderStatusDiagnosisSnapshot
        {
            State = diagnosisState ?? vm.SyncState,
            NotSyncedHere = vm.SyncState != FolderSyncState.NoLongerShared && IsFolderExcludedFromThisDevice(vm.FolderId),
            RowKind = rowKind,
            Report = report,
            ReportReceivedUtc = reportReceivedUtc == default ? null : reportReceivedUtc,
            LegacySignal = legacySignal,
            LegacySignalObservedUtc = legacySignalAt == default ? null : legacySignalAt,
            CurrentRole = currentRole,
            CurrentRoleObservedUtc = currentRole is null ? null : now,
            NowUtc = now,
            AgentRunning = vm.SyncState != FolderSyncState.AgentNotRunning,
            RefinementEvidence = refinementEvidence,
            FolderKeyNeverOfferedLabel = reportsFolderKeyBlocked
                ? FolderKeyNeverOfferedLabel(vm)
                : null,
            FolderKeyNeverOfferedViewerIsOwner = vm.OwnershipKnown && vm.IsOwner,
            DeviceWithoutE2eHoldEscalated = _deviceWithoutE2eHoldWatch.IsEscalated(vm.FolderId),
            FolderKeyOfferDiagnostics = reportsFolderKeyBlocked
                ? FolderKeyOfferDiagnosticsLine(vm)
                : null,
            PeerDeviceNames = RelevantFolderDeviceNames(vm.FolderId),
            PeerDeviceNamesById = RelevantFolderDeviceNamesById(vm.FolderId),
            OnlinePeerDeviceIds = OnlineFolderPeerIds(vm.FolderId, now),
            DonorPeers = donorPeers,
            AppVersion = AppShell.GetDisplayVersion(),
            LocalCondition = localCondition,
            CheckingDeadlineUtc = statusCheckAgeStartedUtc == default
                ? null
                : statusCheckAgeStartedUtc + FolderPresentationReducer.StatusReportFreshnessWindow,
            InitialSyncDeadlineUtc = unprovenSinceUtc == default
                ? null
                : unprovenSinceUtc + InitialSyncWatchdog.DefaultStallWindow,
            SyncCheckDeadlineUtc = syncCheckProof?.ExpiresAtUtc
        };

        // The snapshot is cached before projecting, so RelocalizeFolderStatusText can re-project
        // exactly what was rendered.
        _lastDiagnosisSnapshotByFolder[vm.FolderId] = snapshot;
        var diagnosis = FolderStatusDiagnosisProjector.Project(snapshot);
        vm.ApplyStatusDiagnosis(diagnosis);
        ScheduleFolderDiagnosisDeadline(
            vm.FolderId,
            FolderStatusClock.NextDeadline(
                diagnosis.DecisionDeadlineUtc,
                report,
                reportReceivedUtc == default ? null : reportReceivedUtc,
                now),
            now);
        return diagnosis;
    }

    /// <summary>Blocking peer names: subscribed enabled peers excluding self — counted from
    /// the snapshot computed during reconcile (not re-read from the cache).</summary>
    private IReadOnlyList<string> RelevantFolderDeviceNames(string folderId)
    {
        if (!_folderSubscriptionSnapshots.TryGetValue(folderId, out var snapshot))
        {
            // Without a subscription snapshot, there are no peer names.
            return [];
        }

        return RelevantFolderDeviceNames(snapshot, _deviceId);
    }

    /// <summary>
    /// Display names of the relevant subscribed peers (enabled, full-folder sync, not this device)
    /// whose presence is known and offline, deduplicated per peer and sorted by name.
    /// </summary>
    /// <param name="onlineById">Presence per device id across the whole fleet. A device missing
    /// from it is not counted as offline.</param>
    internal static IReadOnlyList<string> OfflineFolderDeviceNames(
        FolderSubscriptions snapshot,
        string localDeviceId,
        IReadOnlyDictionary<string, bool> onlineById) =>
        snapshot.Devices
            .Where(device => device.Enabled
                             && device.SupportsFullFolderSync
                             && !string.Equals(device.DeviceId, localDeviceId, StringComparison.OrdinalIgnoreCase)
                             && onlineById.TryGetValue(device.DeviceId, out var online)
                             && !online)
            .Select(device => (Key: PeerNameDedupKey(device), Name: FolderPeerDisplayName.Resolve(device.DeviceName, device.DeviceId)))
            .Where(peer => !string.IsNullOrWhiteSpace(peer.Name))
            .DistinctBy(peer => peer.Key, StringComparer.OrdinalIgnoreCase)
            .Select(peer => peer.Name)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

    /// <summary>Known presence per device id across the fleet: true when online, false when
    /// offline. Devices whose presence is unknown are left out.</summary>
    private IReadOnlyDictionary<string, bool> BuildDevicePresenceMap()
    {
        var online = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var nowUtc = DateTimeOffset.UtcNow;
        foreach (var (deviceId, fact) in _presenceFacts.Facts)
        {
            // Devices with Unknown presence are left out of the map entirely.
            var state = DevicePresencePolicy.Resolve(fact.HeartbeatUtc, fact.LearnedUtc, nowUtc);
            if (state != DevicePresence.Unknown)
            {
                online[deviceId] = state == DevicePresence.Online;
            }
        }

        return online;
    }

    private DonorWaitPeers ResolveDonorWaitPeers(string folderId)
    {
        // Without a subscription snapshot, the donor wait stays Unknown.
        if (!_folderSubscriptionSnapshots.TryGetValue(folderId, out var snapshot))
        {
            return DonorWaitPeers.Unknown;
        }

        var presence = BuildDevicePresenceMap();
        // Unknown remote presence means the availability statement is unproven: a missing presence
        // entry is deliberately NOT the same as "offline".
        if (snapshot.Devices.Any(device =>
                device.Enabled
                && device.SupportsFullFolderSync
                && !string.Equals(device.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase)
                && !presence.ContainsKey(device.DeviceId)))
        {
            return DonorWaitPeers.Unknown;
        }

        // The first argument holds the offline names. The second is the number of relevant peers,
        // counted before presence filtering and before offline dedup.
        return new DonorWaitPeers(
            OfflineFolderDeviceNames(snapshot, _deviceId, presence),
            RelevantFolderDeviceNames(snapshot, _deviceId).Count);
    }

    /// <summary>
    /// Display names of the relevant subscribed peers (enabled, full-folder sync, not this device),
    /// keyed by device id.
    /// </summary>
    private IReadOnlyDictionary<string, string> RelevantFolderDeviceNamesById(string folderId)
    {
        if (!_folderSubscriptionSnapshots.TryGetValue(folderId, out var snapshot))
        {
            // The empty result still compares ids ignoring case, like the filled one.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        // Device ids must be unique ignoring case, since ToDictionary throws on a duplicate key.
        return snapshot.Devices
            .Where(device => device.Enabled
                             && device.SupportsFullFolderSync
                             && !string.Equals(device.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase))
            .ToDictionary(
                device => device.DeviceId,
                device => FolderPeerDisplayName.Resolve(device.DeviceName, device.DeviceId),
                StringComparer.OrdinalIgnoreCase);
    }
}
