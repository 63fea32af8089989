/*
 * Part of the main window that holds the timing and limit constants used by the other parts of the
 * class, plus many small event handlers. Most handlers forward a UI event to an async operation.
 * Contact offer handlers pick a path by checking the clipboard offer map first, then the pending
 * batch rows, then falling back to single offers. Each "Detached" handler removes the subscription
 * that its control set up. The closed handler clears folder diagnosis state, unsubscribes remote
 * access events and disposes all window service registrations.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using VellaTor.Core;
using VellaTor.Core.Devices;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using WebSocketClient = System.Net.WebSockets.ClientWebSocket;


namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, VellaTor.Launcher.Cross.ViewModels.IFolderUpdatesActions, IIncomingChangeActions
{
    internal static readonly TimeSpan NoSourceRosterMaxAge = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Used as a concurrent set: only the keys matter and the byte value is ignored. Keys compare
    /// ordinally, so causes that differ only in case are separate entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> ReportedJoinApproveStoreCauses = new(StringComparer.Ordinal);
    private static readonly TimeSpan AccountSessionUiRevalidationHold = TimeSpan.FromSeconds(2);
    internal static readonly TimeSpan CardDuration = TimeSpan.FromSeconds(6);
    internal static readonly TimeSpan InfoCardMinimumVisible = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Candidate readiness and liveness endpoints, listed from the most specific path to the
    /// generic "/health".
    /// </summary>
    private static readonly string[] HealthCheckPaths = { "/health/ready", "/ready", "/health/live", "/health" };
    private static readonly TimeSpan OnlineThreshold = DevicePresencePolicy.OnlineWindow;
    internal static readonly TimeSpan ServerCheckDoubleClickWindow = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan DeviceRefreshWatchdogTimeout = TimeSpan.FromSeconds(25);
    /// <summary>
    /// Matches the metrics log line for a finished upload; only the prefix up to "path=" is
    /// checked, so any path and any digit size match.
    /// </summary>
    private static readonly Regex RelayAcceptedUploadLine = new(
        @"\[sync\]\[METRICS\] done-add size=\d+ type=UPLOAD path=",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Offered link lifetimes in hours: one hour, one day, two days and one week (168 = 7 × 24).
    /// </summary>
    internal static readonly int[] ShareLinkExpiryHourOptions = { 1, 24, 48, 168 };
    internal static readonly TimeSpan ReceivedFolderCheckingNoticeAfter = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan CustodyParkAgentExitBudget = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan RelayHealthProbeTimeout = TimeSpan.FromSeconds(12);
    /// <summary>
    /// One second longer than the relay probe timeout (12 s + 1 s = 13 s).
    /// </summary>
    private static readonly TimeSpan ConnectivityDiagnosisGrace = RelayHealthProbeTimeout + TimeSpan.FromSeconds(1);
    private static readonly TimeSpan RelayHealthHeartbeatInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Three missed heartbeats at the 30-second interval (3 × 30 s = 90 s).
    /// </summary>
    private static readonly TimeSpan RelayHeartbeatStarvationTolerance = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan FolderGoneRecheckInterval = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan RelayRequestTimeout = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan ReceiveFailureReminderInterval = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan HistoryRecallPatience = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan SharedRetryFirst = ContactClipboardSharedRetrySchedule.First;
    private static readonly string[] QaVisualStateIds =
    {
        "F01", "F02", "F03", "F04", "F05", "F06", "F07", "H01", "S03",
        "C01", "C02", "C03", "C04", "C05", "C06", "A01", "A02",
        "P01", "P02", "P03", "S01", "S02", "T01", "T02",
        "D01", "D02", "N01", "N02", "V01", "V02",
    };
    private static readonly TimeSpan TransfersContactHydrationCooldown = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ShareWithContactRefreshWait = TimeSpan.FromSeconds(4);
    private static readonly JsonSerializerOptions OfferJsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly TimeSpan DeletionVerificationWindow = TimeSpan.FromMinutes(15);
    /// <summary>
    /// A settable delegate that defaults to Directory.Exists; code that reads this field gets
    /// whatever delegate is currently assigned.
    /// </summary>
    internal static Func<string, bool> StoppedPathExists = Directory.Exists;
    internal static TimeSpan StoppedPathProbeBudget = TimeSpan.FromSeconds(3);
    internal static readonly TimeSpan RelayHealthTransportWakeCooldown = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan OwnDeviceKeyApprovalFastPoll = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan OwnDeviceKeyApprovalSlowPoll = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan OwnDeviceKeyApprovalFastWindow = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan OwnDeviceKeyApprovalAutoRetry = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan OwnDeviceKeyApprovalAutoCreateEvery = TimeSpan.FromHours(24);
    private static readonly TimeSpan PublicIpCopiedFeedback = TimeSpan.FromSeconds(1.5);
    private static readonly TimeSpan FanOutQuotaReadTimeout = TimeSpan.FromSeconds(20);
    private static readonly Regex SafeRelayUrlPattern = new(
        @"\Ahttps?://[A-Za-z0-9.\-]+(:[0-9]{1,5})?(/[A-Za-z0-9._~/\-]*)?\z",
        RegexOptions.CultureInvariant);
    internal static readonly TimeSpan FoldersOffRestateEvery = TimeSpan.FromSeconds(55);
    internal static readonly TimeSpan ShellLinkPreparingNoticeDelay = TimeSpan.FromSeconds(2);
    internal static readonly TimeSpan ShellColdStartSessionGrace = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan ShellColdStartSessionRetryDelay = TimeSpan.FromSeconds(3);
    internal static readonly TimeSpan ShellTargetWaitPoll = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan TransfersLivePollInterval = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan TransfersLivePollSlowInterval = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan TransfersLivePollFastWindow = TimeSpan.FromMinutes(1);
    internal static readonly TimeSpan TransfersLivePollWaitingWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// True only when the join approval recovery captured in check still fits the live window
    /// state. The lifecycle and generation must be current, the approval overlay visible, and the
    /// same request object still pending. Request ids, token, server, owner and device must all
    /// match, and the owner must be non-blank and equal both the verified user and the trimmed
    /// settings user id. Any mismatch returns false.
    /// </summary>
    private bool IsJoinGrantRecoveryStillCurrent(ref JoinGrantRecoveryCheck check)
    {
        if (IsCurrentContactClipboardLifecycle(check.lifecycle, check.generation) &&
            ApproveJoinOverlay.IsVisible &&
            ReferenceEquals(check.request, _pendingJoinApprovalRequest) &&
            _pendingJoinRequestId == check.request.JoinRequestId &&
            _joinGrantRecoveryRequestId == check.request.JoinRequestId &&
            _pendingJoinApprovalAccessToken == check.token &&
            _pendingJoinApprovalApiServerUrl == check.server &&
            !string.IsNullOrWhiteSpace(check.owner) &&
            _verifiedUserId == check.owner &&
            _deviceId == check.device &&
            _settingsService.Raw?.UserId?.Trim() == check.owner)
        {
            // The window fields can agree while the stored account session has changed. So the
            // session is read again and must belong to the same owner and device and still allow
            // the relay.
            var session = _auth.ReadAccountSession();
            if (session is not null &&
                session.OwnerUserId == check.owner &&
                session.DeviceId == check.device &&
                _auth.SessionAllowsRelay(session, check.server))
            {
                return true;
            }
        }

        return false;
    }

    private void OnAddDeviceCopyFeedbackTick(object? sender, EventArgs e)
    {
        // Runs on the feedback timer's tick and puts the add-device copy button back to its
        // resting state.
        ResetAddDeviceCopyFeedback();
    }

    private void OnAddDeviceCopyFeedbackDetached(object? sender, EventArgs e)
    {
        // The timer is stopped and the culture handler removed together, so neither fires for a
        // control that has left the tree.
        _addDeviceCopyFeedbackTimer.Stop();
        Loc.Instance.CultureChanged -= RefreshAddDeviceCopyFeedback;
    }

    private bool IsBlockingOverlay(Control child)
    {
        // An overlay counts as blocking only at ZIndex 20 or above, visible and hit-testable. The
        // in-app notification card and the upload pill are excluded even when they meet those
        // tests.
        return child.ZIndex >= 20 &&
               child.IsVisible &&
               child.IsHitTestVisible &&
               !ReferenceEquals(child, InAppNotificationCard) &&
               !ReferenceEquals(child, UploadPill);
    }

    private DeviceKeyProofClient.ProofFactory? ProofFactoryForDevice(string deviceId)
    {
        // Returns a proof factory only for this device's own id, compared ordinally. If no device
        // id is known yet, or the id belongs to another device, the result is null.
        if (string.IsNullOrEmpty(_deviceId) || !string.Equals(deviceId, _deviceId, StringComparison.Ordinal))
            return null;
        return OwnDeviceKeyProofFactory();
    }

    private DateTimeOffset ContactClipboardNow()
        => DateTimeOffset.FromUnixTimeMilliseconds(ContactClipboardNowUnixMs());

    private void OnUploadPillPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only size or visibility changes of the upload pill can move the card's anchor. Other
        // property changes are ignored, and so is everything while the card is hidden.
        if (e.Property == Visual.BoundsProperty || e.Property == Visual.IsVisibleProperty)
        {
            if (InAppNotificationCard.IsVisible)
                PositionInAppNotificationAboveUploadPill();
        }
    }

    private void OnOnboardingOverlayPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Visual.IsVisibleProperty)
        {
            // Keeps the banner one layer above the onboarding overlay while that overlay shows;
            // for example overlay ZIndex 30 gives banner 31. When the overlay hides, the banner
            // returns to 10.
            BannerSlot.ZIndex = OnboardingOverlay.IsVisible ? OnboardingOverlay.ZIndex + 1 : 10;
        }
    }

    private void OnClientBlockOverlayShown(object? sender, EventArgs e)
    {
        // Moves keyboard focus to the download button only if the overlay is actually visible when
        // the event arrives.
        if (ClientBlockOverlay.IsVisible)
            ClientBlockDownloadButton.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
    }

    private void OnClosedReleaseWindowServices(object? sender, EventArgs e)
    {
        _settingsView.RetireCodeDrivenText();
        // The lifetime flag is set before the deadline timer stops and the map is cleared.
        _folderDiagnosisLifetimeClosed = true;
        _folderDiagnosisDeadlineTimer?.Stop();
        _folderDiagnosisDeadlineByFolder.Clear();
        _remoteAccess.TunnelClosed -= RemoteTunnelClosed;
        _remoteAccess.TunnelStateChanged -= RemoteTunnelStateChanged;
        _remoteAccess.ListenerExitedUnexpectedly -= OnRemoteAccessListenerExitedUnexpectedly;
        foreach (var registration in _windowServiceRegistrations)
            registration.Dispose();
        // Clearing after disposal means a second run disposes nothing twice.
        _windowServiceRegistrations.Clear();
    }

    private bool IsWindowClosing() => _isClosing;

    private Task<bool> SaveSettingsWithReadbackAsync(LauncherSettings record)
        => SaveWithReadbackAsync(_settingsService, record);

    private void OnReceivedFolderSaved(string path)
    {
        _receivedFolder = path;
        _settingsView.MarkReceivedFolderSaved(path);
    }

    private void ShowSettingsSavedToast()
    {
        ShowToast(Loc.T("Main_ToastTitle_Settings"), Loc.T("Main_SettingsSaved"));
    }

    private void ShowSettingsSaveFailedToast()
    {
        ShowFailureToast(Loc.T("Main_ToastTitle_Settings"), Loc.T("Main_UnexpectedError"));
    }

    private long ReadReceivedFolderLifecycleGeneration()
        => Volatile.Read(ref _receivedFolderLifecycleGeneration);

    private void OnUploadPillLayoutUpdated(object? sender, EventArgs e)
    {
        // Posted at Loaded priority so the repositioning runs after the current layout pass has
        // settled the pill's bounds. Visibility is checked inside the callback because the card
        // may have hidden by then.
        Dispatcher.UIThread.Post(() =>
        {
            if (InAppNotificationCard.IsVisible)
                PositionInAppNotificationAboveUploadPill();
        }, DispatcherPriority.Loaded);
    }

    private void OnSettingsOpenFolderFailed(object? sender, string message)
    {
        ShowToast(Loc.T("Main_ToastTitle_Settings"), Loc.T("Folders_OpenFolderFailed"));
    }

    private void OnSignInRequested(object? sender, EventArgs e)
    {
        OpenSignInDialog(false);
    }

    private void OnSettingsSignInRequested(object? sender, EventArgs e)
    {
        OpenSignInDialog(false);
    }

    private Task OnReceivedFolderPicked(object? sender, string path)
    {
        // A picked folder overrides any pending check of a typed path, so that check is superseded
        // before the pick is handled.
        SupersedeTypedReceivedFolderCheck();
        return OnReceivedFolderChosen(sender, path);
    }

    private void OnReceivedFolderTextEdited(object? sender, EventArgs e)
    {
        SupersedeTypedReceivedFolderCheck();
    }

    private async void OnRecoverOwnAccountKeysRequested(object? sender, EventArgs e)
    {
        await RecoverOwnAccountKeysAsync(false);
    }

    private async void OnTransfersRefreshRequested(object? sender, EventArgs e)
    {
        // Batch sends are observed first so the refresh that follows includes their latest state.
        ObserveBatchSendsNow();
        await RefreshAllTransferSourcesAsync();
    }

    private void OnTransfersSendRequested(object? sender, EventArgs e)
    {
        Shell.NavigateTo(SendRoute);
    }

    private void OnTransfersHelpRequested(object? sender, EventArgs e)
    {
        // TrimEnd strips every trailing space and arrow character, turning link text such as "Help
        // →" into a plain title.
        ShowToast(Loc.T("Transfers_Empty_Link").TrimEnd(' ', '→'), Loc.T("Transfers_Help_Body"));
    }

    private async void OnContactOfferAcceptRequested(object? sender, string id)
    {
        // Clipboard offers take priority. An id that is not a clipboard offer is tried as a
        // pending batch row, and only then treated as a single contact offer.
        if (_contactClipboardOffers.ContainsKey(id))
            await AcceptContactClipboardOfferAsync(id);
        else
        {
        var batchRow = PendingContactBatchRow(id);
        if (batchRow is not null)
            await ContactBatchDecisionAsync(batchRow, accept: true);
        else
            await AcceptContactOfferAsync(id);
        }
    }

    private async void OnContactClipboardArchiveRequested(object? sender, string id)
    {
        try { await ArchiveContactClipboardOfferAsync(id); }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            DiagLog.Fail("CONTACT-CLIPBOARD", "archive", "clipboard archive failed", ex);
            ShowFailureToast(Loc.T("Transfers_Type_Clipboard"), Loc.T("ContactClipboard_ArchiveFailed"));
        }
    }

    private async void OnContactClipboardSaveRequested(object? sender, string id)
    {
        // Ids that do not parse as clipboard row ids are ignored. The parsed offer id, not the row
        // id, is passed on.
        if (ContactClipboardRowId.TryParseOfferId(id, out var offerId))
            await AcceptContactClipboardOfferAsync(offerId);
    }

    private async void OnContactOfferDeclineRequested(object? sender, string id)
    {
        // Same routing order as accepting, with accept set to false for batch rows.
        if (_contactClipboardOffers.ContainsKey(id))
            await DeclineContactClipboardOfferAsync(id);
        else
        {
        var batchRow = PendingContactBatchRow(id);
        if (batchRow is not null)
            await ContactBatchDecisionAsync(batchRow, accept: false);
        else
            await DeclineContactOfferAsync(id);
        }
    }
    private async void OnContactSecurityReviewRequested(object? sender, string senderUserId)
    {
        // Opens the security dialog for the sender, marked as coming from an offer key change
        // rather than from People.
        await RefreshContactClipboardSecurityAsync(
            senderUserId,
            openDialog: true,
            origin: ContactSecurityReviewOrigin.OfferKeyChange,
            fromPeople: false);
    }

    private async void OnContactOfferBlockRequested(object? sender, string id)
    {
        // Clipboard offers are blocked per offer. Any other id blocks the offer's sender.
        if (_contactClipboardOffers.ContainsKey(id))
            await BlockContactClipboardOfferAsync(id);
        else
            await BlockOfferSenderAsync(id);
    }
    private async void OnContactOfferWithdrawRequested(object? sender, string id)
    {
        // Clipboard rows are recalled; every other id is withdrawn as a contact offer.
        if (ContactClipboardRowId.IsContactClipboardRow(id)) await RecallContactClipboardOfferAsync(id);
        else await WithdrawContactOfferAsync(id);
    }

    // Surface a 'file gone' sync result in the app UI, keyed to whichever
    // side is affected.
    private void OnFileGoneDetected(object? sender, TransferDirection direction)
    {
        var (title, body) = FileGoneToast(direction);
        ShowToast(title, body);
    }

    private void OnFolderOpenFailed(object? sender, int exitCode)
    {
        // The toast text is chosen from the opener's exit code.
        ShowFailureToast(Loc.T("Shell_NavTransfers"), Loc.T(FolderOpener.OpenFailureMessageKey(exitCode)));
    }

    private void OnFolderAccessDrawerCloseRequested(object? sender, EventArgs e)
    {
        CloseFolderAccessDrawer();
    }

    private void OnMembershipPickerCloseRequested(object? sender, EventArgs e)
    {
        CloseMembershipPicker();
    }

    private async void OnMembershipPickerDriveTargetChosen(
        object? sender,
        (string FolderId, string FolderName) target)
    {
        // Leaving while the visible picker holds staged work would discard it, so the choice is
        // ignored in that case. Otherwise the picker closes, the folder updates route opens, and
        // the access drawer takes focus for the chosen folder.
        if (MembershipPickerHost.IsVisible && MembershipPickerHost.HasStagedWork) return;
        CloseMembershipPicker();
        Shell.NavigateTo(FolderUpdatesRoute);
        await OpenFolderAccessDrawerAsync(target.FolderId, target.FolderName, null,
            takeFocus: true);
    }

    private Control DashboardSurface()
        => _dashboard;

    private Control ManualSendSurface()
        => _manualSendView;

    private Control TransfersSurface()
        => _transfersView;

    private Control FolderMembersSurface()
        => _folderMembersView;

    private Control DevicesSurface()
        => _devicesView;

    private Control SettingsSurface()
        => _settingsView;

    /// <summary>
    /// Throws instead of returning null, so a control name missing from the dashboard fails at
    /// lookup rather than later.
    /// </summary>
    private T FindDashboardControl<T>(string name) where T : Control
    {
        var control = _dashboard.FindControl<T>(name);
        if (control is null)
            throw new InvalidOperationException("Control '" + name + "' not found in SyncDashboardView");
        return control;
    }

    private T FindSettingsControl<T>(string name) where T : Control
    {
        var control = _settingsView.FindControl<T>(name);
        if (control is null)
            throw new InvalidOperationException("Control '" + name + "' not found in SettingsView");
        return control;
    }

    private void OnServerUrlChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == TextBox.TextProperty)
        {
            // Keeps a normalized copy of the server URL text on every edit. Changes to other
            // properties do not touch the snapshot.
            _serverUrlSnapshot = NormalizeServerUrlSnapshot(e.NewValue as string);
        }
    }

    private void OnPlansReasonDetached(object? sender, EventArgs e)
    {
        // Each detached handler removes the culture-change subscription that belongs to its
        // control, so that control is no longer relocalized after it leaves the tree.
        Loc.Instance.CultureChanged -= RenderPlansReason;
    }

    private void OnSentFilePresenceDetached(object? sender, EventArgs e)
    {
        LocalPathPresenceCache.Shared.AnswerChanged -= OnSentFilePresenceChanged;
    }

    private void OnPlansOverlayDetached(object? sender, EventArgs e)
    {
        Loc.Instance.CultureChanged -= RelocalizePlansOverlay;
    }
    private void OnClientBlockOverlayDetached(object? sender, EventArgs e)
    {
        Loc.Instance.CultureChanged -= RelocalizeClientBlockOverlay;
    }
    private void OnRemoteAccessGuideOverlayDetached(object? sender, EventArgs e)
    {
        Loc.Instance.CultureChanged -= RelocalizeRemoteAccessGuideOverlay;
    }

    private void OnDashboardButtonsDetached(object? sender, EventArgs e)
    {
        Loc.Instance.CultureChanged -= ReapplyDashboardButtonText;
    }

    private void OnPreviousAccountFolderNoticeDetached(object? sender, EventArgs e)
    {
        Loc.Instance.CultureChanged -= UpdatePreviousAccountFolderNotice;
    }
    private void OnPreviousAccountFolderNoticeRecheck(object? sender, EventArgs e)
    {
        RecheckPreviousAccountFolderNotice();
    }

    private void OnContactClipboardStorageStatusDetached(object? sender, EventArgs e)
    {
        Loc.Instance.CultureChanged -= RelocalizeContactClipboardStorageStatus;
    }
    private void OnApproveJoinStatusDetached(object? sender, EventArgs e)
    {
        Loc.Instance.CultureChanged -= RelocalizeApproveJoinStatusOnCultureChange;
    }
    private void OnFolderWideConfirmationDetached(object? sender, EventArgs e)
    {
        Loc.Instance.CultureChanged -= RelocalizeFolderWideConfirmation;
    }
    private void OnFolderStatusRowsDetached(object? sender, EventArgs e)
    {
        Loc.Instance.CultureChanged -= RelocalizeFolderStatusRows;
    }
    private void OnSettingsPanelsDetached(object? sender, EventArgs e)
    {
        Loc.Instance.CultureChanged -= RelocalizeSettingsPanels;
    }

    private void OnSyncCountersDetached(object? sender, EventArgs e)
    {
        Loc.Instance.CultureChanged -= RelocalizeSyncCounters;
    }
    private void OnTransferProjectionDetached(object? sender, EventArgs e)
    {
        Loc.Instance.CultureChanged -= RelocalizeTransferProjection;
    }
    private void OnFolderScopeTitleDetached(object? sender, EventArgs e)
    {
        Loc.Instance.CultureChanged -= RelocalizeFolderScopeTitle;
    }
    private void OnRelayUsageDetached(object? sender, EventArgs e)
    {
        Loc.Instance.CultureChanged -= RelocalizeRelayUsage;
    }
    private void OnInviteOverlayDetached(object? sender, EventArgs e)
    {
        Loc.Instance.CultureChanged -= RelocalizeInviteOverlay;
    }
    private void OnWaitingForApprovalStateDetached(object? sender, EventArgs e)
    {
        Loc.Instance.CultureChanged -= RelocalizeWaitingForApprovalState;
    }
    private void OnPeerPresenceDetached(object? sender, EventArgs e)
    {
        Loc.Instance.CultureChanged -= RelocalizePeerPresence;
    }
    private void OnUploadsHeldDetached(object? sender, EventArgs e)
    {
        // Removes the upload ledger change subscription when the uploads-held view detaches.
        UploadLedgerStartup.Changed -= OnUploadsHeldChanged;
    }
    private void OnDeferredResetClearStuckDetached(object? sender, EventArgs e)
    {
        // Removes the stuck deferred-reset notification when its control detaches.
        FolderKeyStore.DeferredResetClearStuck -= OnDeferredResetClearStuck;
    }
    private void OnUploadsHeldBannerDetached(object? sender, EventArgs e)
    {
        Loc.Instance.CultureChanged -= RefreshUploadsHeldBanner;
    }
    private void OnLogFilterTileClicked(object? sender, RoutedEventArgs e)
    {
        // Each log tile sets one filter; this tile shows all entries.
        SetLogFilter(LogFilter.All);
    }
    private void OnImportantTileClicked(object? sender, RoutedEventArgs e)
    {
        SetLogFilter(LogFilter.Important);
    }
    private void OnErrorsTileClicked(object? sender, RoutedEventArgs e)
    {
        SetLogFilter(LogFilter.Errors);
    }
    private void OnFolderCardRemoveClicked(object? sender, RoutedEventArgs e)
        => OpenRemoveFolderOverlay((sender as Control)?.Tag?.ToString());

    private void OnFolderCardInviteClicked(object? sender, RoutedEventArgs e)
        => OpenInviteOverlayForFolder((sender as Button)?.Tag?.ToString(), false);

    private void OnFolderCardClicked(object? sender, RoutedEventArgs e)
    {
        // Blank or missing ids are skipped. The overlay task is started and discarded, not
        // awaited.
        var scopeId = (sender as Button)?.Tag?.ToString();
        if (!string.IsNullOrWhiteSpace(scopeId))
            _ = OpenScopeOverlayAsync(scopeId, false);
    }

    private void OnFolderCardPauseClicked(object? sender, RoutedEventArgs e)
        => SetFolderPaused((sender as Control)?.Tag?.ToString(), paused: true);

    private void OnFolderCardResumeClicked(object? sender, RoutedEventArgs e)
        => SetFolderPaused((sender as Control)?.Tag?.ToString(), paused: false);

    private void OnFolderCardRenameClicked(object? sender, RoutedEventArgs e)
        => OpenRenameFolderOverlay((sender as Control)?.Tag?.ToString());

    private void OnFolderCardRecoverDeletedClicked(object? sender, RoutedEventArgs e)
        => _ = OpenRecoverDeletedDialogAsync((sender as Control)?.Tag?.ToString());

    private void OnFolderCardLocationChangeClicked(object? sender, RoutedEventArgs e)
    {
        // Started without awaiting, with the folder id taken from the sender's Tag as for the
        // other card buttons.
        _ = RebindFolderToExistingLocalCopyAsync((sender as Control)?.Tag?.ToString());
    }
}
