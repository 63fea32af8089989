/*
 * Routes UI events from the send panel, folder list, sign-in views, timers and background agents
 * to the window's own methods. Each send entry point records its kind in _manualSendOperation, and
 * the cancel and retry handlers read that field to pick the coordinator that owns the work.
 * Starting a new clipboard or file send replaces or clears the other pending clipboard request,
 * and retires the contact send lease it held. Agent callbacks and timer ticks move onto the UI
 * thread through Dispatcher.UIThread.Post or RunOnAgentUiThread before touching controls. Many of
 * them first drop work when the window is closing or the account generation is stale.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using VellaTor.Core.Auth;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.State;
using LocStrings = VellaTor.Core.Localization.Loc;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Starts as File and is overwritten by each send entry point; Send_CancelOperationRequested
    /// and Send_RetryRequested switch on it to reach the right coordinator.
    /// </summary>
    private ManualSendOperation _manualSendOperation = ManualSendOperation.File;

    /// <summary>
    /// The row's Tag carries the folder id, and blank ids do nothing; the scope overlay runs under
    /// the row menu action key "enable-here".
    /// </summary>
    private void EnableRow_Click(object? s,Avalonia.Interactivity.RoutedEventArgs e){var id=(s as Control)?.Tag?.ToString(); if(!string.IsNullOrWhiteSpace(id))RunRowMenuActionAsync("enable-here",()=>OpenScopeOverlayToEnableThisDeviceAsync(id!));}
    private void ReviewOwnChanges_Click(object? s, RoutedEventArgs e)
    {
        var id = (s as Control)?.Tag?.ToString();
        // The review task is started and discarded, so this click handler returns at once.
        if (!string.IsNullOrWhiteSpace(id)) _ = ReviewFolderLocalChangesAsync(id!);
    }
    /// <summary>
    /// The id is forwarded even when null or blank, together with the sender as an input element.
    /// </summary>
    private void OpenManaged_Click(object? s,RoutedEventArgs a){var id=(s as Control)?.Tag?.ToString();OpenFolderDetailFromControl(id,s as IInputElement);}
    private void Folder_SaveAs(object? s,RoutedEventArgs e)=>SaveIncomingFileClicked(s,e);

    private async void Send_FileRequested(object? a,ManualSendTarget target)
    {
        // A file send retires any pending contact clipboard lease and clears the request, so a
        // later retry cannot fall into the contact clipboard branch.
        _pendingContactClipboardSend?.SendLease.Retire();
        _pendingContactClipboardSend=null;
        _manualSendOperation=ManualSendOperation.File;
        await SendManualFileAsync(target);
    }

    private async void Send_ClipboardSnapshotRequested(object? a,System.EventArgs b)
    {
        await CaptureSendClipboardSnapshotAsync();
    }

    private void Send_CancelRequested(object? a,System.EventArgs b)
    {
        // Only the panel transfer, the single collection and the contact request are cleared here;
        // the targeted clipboard request and its client event id stay in place.
        _sendPanelTransferId=null;
        _pendingSingleCollection=null;
        _pendingContactClipboardSend?.SendLease.Retire();
        _pendingContactClipboardSend=null;
    }

    private async void Send_TargetedClipboardRequested(
        object? a,TargetedClipboardSendRequest request)
    {
        _pendingContactClipboardSend?.SendLease.Retire();
        _pendingContactClipboardSend=null;
        _manualSendOperation=ManualSendOperation.Clipboard;
        _pendingTargetedClipboardSend=request;
        // A new request gets a fresh id, while Send_RetryRequested reuses the stored
        // _targetedClipboardClientEventId, so every retry of one request carries the same client
        // event id. When rich content was discarded, the id goes through MarkRichIntent first.
        var baseEventId=Guid.NewGuid().ToString("N");
        _targetedClipboardClientEventId=request.RichWasDiscarded
            ?TargetedClipboardSendService.MarkRichIntent(baseEventId)
            :baseEventId;
        // Each attempt, first send or retry, begins a new generation and passes it to the send, so
        // the operation can be tied to the attempt that started it.
        var generation=BeginTargetedClipboardOperation();
        await SendTargetedClipboardAsync(request,_targetedClipboardClientEventId,
            generation);
    }

    private async void Send_RefreshContactSecurity(object? a,string contactUserId)
    {
        // Plain refresh passes false; the verify handler below is the same call with true.
        await RefreshContactClipboardSecurityAsync(contactUserId,false,
            ContactSecurityReviewOrigin.Clipboard);
    }

    private async void Send_VerifyContactSecurity(object? a,string contactUserId)
    {
        await RefreshContactClipboardSecurityAsync(contactUserId,true,
            ContactSecurityReviewOrigin.Clipboard);
    }

    private async void Send_ReviewContactFingerprintChange(
        object? a,string contactUserId)
    {
        // Same verifying call as above, but tagged with the FileKeyChange origin instead of
        // Clipboard.
        await RefreshContactClipboardSecurityAsync(contactUserId,true,
            ContactSecurityReviewOrigin.FileKeyChange);
    }

    private async void Send_ContactClipboardRequested(
        object? a,ContactClipboardSendRequest request)
    {
        // Clearing the targeted request matters because retry checks the targeted branch before
        // the contact branch; without this, a retry would resend the older targeted clipboard
        // request.
        _pendingContactClipboardSend?.SendLease.Retire();
        _pendingTargetedClipboardSend=null;
        _manualSendOperation=ManualSendOperation.Clipboard;
        _pendingContactClipboardSend=request;
        var generation=BeginTargetedClipboardOperation();
        await SendContactClipboardAsync(request,generation);
    }

    private void Send_CancelOperationRequested(object? a,EventArgs b)
    {
        // Cancellation goes in a fixed order and stops at the first match: fan-out send, then
        // single collection, then foreground batch, and only then the manual operation kind.
        if(CancelSendFanOut())return;
        // The field is copied to a local so the null check and the Cancel call use the same
        // instance.
        var singleCollectionCancellation=_singleCollectionCancellation;
        if(singleCollectionCancellation!=null)
        {
            singleCollectionCancellation.Cancel();return;
        }
        if(_foregroundBatchOperationId!=null)
        {
            _desktopBatchSend?.Cancel(_foregroundBatchOperationId);
            return;
        }
        // ShareLink stops the upload, Clipboard ends the targeted or contact operation, and File
        // cancels the file coordinator; other values do nothing.
        switch(_manualSendOperation)
        {
            case ManualSendOperation.ShareLink:
                _shareLinkCoordinator.CancelUpload();break;
            case ManualSendOperation.Clipboard:
                CancelTargetedClipboardOperation();break;
            case ManualSendOperation.File:
                _fileSendCoordinator.Cancel();break;
        }
    }

    private async void Send_RetryRequested(object? a,EventArgs b)
    {
        // Share link retries reuse the saved inline request. Clipboard retries need both the
        // targeted request and its event id, and otherwise fall back to a pending contact request.
        // File retries try the single collection first.
        if(_manualSendOperation==ManualSendOperation.ShareLink)
            await StartInlineShareLinkUploadAsync(_inlineShareRetryRequest);
        else if(_manualSendOperation==ManualSendOperation.Clipboard&&
                _pendingTargetedClipboardSend!=null&&
                _targetedClipboardClientEventId!=null)
        {
            var generation=BeginTargetedClipboardOperation();
            await SendTargetedClipboardAsync(_pendingTargetedClipboardSend,
                _targetedClipboardClientEventId,generation);
        }
        else if(_manualSendOperation==ManualSendOperation.Clipboard&&
                _pendingContactClipboardSend!=null)
        {
            var generation=BeginTargetedClipboardOperation();
            await SendContactClipboardAsync(_pendingContactClipboardSend,generation);
        }
        else if(_manualSendOperation==ManualSendOperation.File)
        {
            // RetrySingleCollectionAsync returning true means it handled the retry, so the plain
            // manual send retry is skipped.
            if(await RetrySingleCollectionAsync())return;
            await RetryManualSendAsync();
        }
    }

    /// <summary>
    /// A null request starts a fresh inline share upload rather than a retry.
    /// </summary>
    private async void Send_UploadInlineShareRequested(object? a, EventArgs b) => await StartInlineShareLinkUploadAsync(null);
    private async void Send_RetryManualTransferKeyRefresh(object? a,string code)
    {
        // The refusal code decides the path: codes that need local key recovery rebuild this
        // account's keys, and all others ask for device key approval.
        if (VellaTor.Launcher.Cross.Services.ManualTransferE2eRefusal.NeedsLocalKeyRecovery(code))
            await RecoverOwnAccountKeysAsync(false);
        else await RequestOwnDeviceKeyApprovalObservedAsync(true,false);
    }
    /// <summary>
    /// Refreshes the share links and opens their management once the revoke is done.
    /// </summary>
    private async void Send_RevokeRelayHold(object? a,EventArgs b)
        => await RefreshShareLinksAsync(manageAfterRevoke:true);
    /// <summary>
    /// The failure text is formatted into the localized "couldn't open file" message.
    /// </summary>
    private void Send_ActionFailed(object? a,string msg) => ShowToast(LocStrings.T("Send_Title"),LocStrings.TF("Main_CouldntOpenFile",msg));

    private void AddFolder_Click(object? s, EventArgs e) => AddFolderAsync();
    /// <summary>
    /// AddServerFolderClicked gets a freshly created args instance because this event carries plain
    /// EventArgs.
    /// </summary>
    private void Folders_AddRequested(object? s,EventArgs a) => AddServerFolderClicked(s,new());
    private void Folders_PauseRequested(object? a,string folderId) => SetFolderPaused(folderId,true);
    private void Folders_ResumeRequested(object? a,string folderId) => SetFolderPaused(folderId,false);
    private void Folders_JoinRequested(object? a,EventArgs b) => OpenJoinFolderOverlay();
    private void Folders_InviteRequested(object? a,string folderId) => OpenInviteOverlayForFolder(folderId);
    private void Folders_RenameRequested(object? a,string folderId) => OpenRenameFolderOverlay(folderId);
    /// <summary>
    /// The overlay task is discarded; the handler does not wait for the overlay.
    /// </summary>
    private void Folders_ScopeRequested(object? a,string folderId) => _=OpenScopeOverlayAsync(folderId);
    private void Folders_RemoveRequested(object? a,string folderId) => OpenRemoveFolderOverlay(folderId);
    /// <summary>
    /// Row menu actions run under a string key, here the same "enable-here" key used by the row
    /// button above.
    /// </summary>
    private void Folders_EnableThisDeviceRequested(object? a,string folderId)
        => RunRowMenuActionAsync("enable-here",() => OpenScopeOverlayToEnableThisDeviceAsync(folderId));
    /// <summary>
    /// Re-points the folder at an existing local copy under the "reselect-folder" key.
    /// </summary>
    private void Folders_RelinkRequested(object? a,string folderId)
        => RunRowMenuActionAsync("reselect-folder",() => RebindFolderToExistingLocalCopyAsync(folderId));
    private void Update_Keep(object s, string localPath) => ReviewFolderLocalChangesAsync(localPath);
    private void Folders_DetailsRequested(object? a,string folderId) => OpenFolderDetail(folderId);
    private void Send_FailedInLocalizationResources(
        object? a,string b) => ShowToast(LocStrings.T("Main_ToastTitle_Folders"),
            LocStrings.T("Folders_OpenFolderFailed"));
    private void Folders_OpenLocalFailedInLocalizationResources(
        object? a,string b) => ShowToast(LocStrings.T("Main_ToastTitle_Folders"),
            LocStrings.T("Folders_OpenFolderFailed"));
    /// <summary>
    /// A change to the peer list re-runs the clipboard peer readiness check with true.
    /// </summary>
    private void Send_PeerListDidChange(object? a,EventArgs b)
        => EnsureManualClipboardPeerReadinessAsync(true);

    private void Dashboard_DidBecomeVisible(object? a,EventArgs b)
    {
        // Skipped while closing; otherwise every time the dashboard becomes visible, sync status
        // and contact offer clocks are recomputed.
        if(_isClosing)return;
        RefreshSyncUiTruth();
        RefreshContactOfferClocks();
    }

    /// <summary>
    /// True only when there is no deliberate sign-out, no sign-out in progress, the window is not
    /// closing, and the generation still matches. The flags are read with Volatile.Read so values
    /// written on other threads are seen.
    /// </summary>
    private bool EnvironmentIsCurrent(long generation)
        => !Volatile.Read(ref _signedOutDeliberately)
           && !Volatile.Read(ref _signOutInProgress)
           && !Volatile.Read(ref _isClosing)
           && _accountGeneration.IsCurrent(generation);


    /// <summary>
    /// A device target needs a listed device that is not this device, with the id compared ignoring
    /// case, so "ABC" matches "abc". A contact target needs an exact ordinal id match, and any
    /// other kind is never authorized.
    /// </summary>
    private bool TargetStillAuthorized(ManualSendTarget target)
        => target.Kind switch
        {
            ManualSendTargetKind.Device=>_manualTransferTargets.Any(device=>!device.IsThisDevice&&
                string.Equals(device.DeviceId,target.Id,StringComparison.OrdinalIgnoreCase)),
            ManualSendTargetKind.Contact=>_contactSendTargets.Any(contact=>string.Equals(contact.ContactUserId,target.Id,StringComparison.Ordinal)),
            _=>false
        };

    /// <summary>
    /// The fresh token is resolved with the session candidate folders built from the current folder
    /// set.
    /// </summary>
    private Task<string?> ResolveManualTransferSessionTokenAsync(string apiServerUrl)
        => _auth.ResolveFreshAccountAccessTokenAsync(
            apiServerUrl,BuildSessionCandidateFolders());
    /// <summary>
    /// Returns null when the window has no top level.
    /// </summary>
    private Avalonia.Input.Platform.IClipboard? ResolveManualClipboardProvider()
        => TopLevel.GetTopLevel(this)?.Clipboard;

    // A manual clipboard peer push observed the relay. Post to the UI thread,
    // where the relay indicator takes the health observation.
    private void OnPeerWakeObserved(bool? healthy,string detail)
    {
        Dispatcher.UIThread.Post(()=>ObserveClipboardRelayHealth(healthy,detail));
    }

    // The session was rejected. Post to the UI thread. Only the sign-in banner
    // shows; the email reminder banner is hidden.
    private void OnSessionExpired()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // The log wording depends on whether the account is bound to an email.
            AppendLog(IsEmailBound
                ? "Session expired — sign in via email to restore sync."
                : "Session expired — reconnect to restore sync (continue without an email).");
            EmailReminderBanner.IsVisible = false;
            SetSessionExpiredBannerVisible(true);
        });
    }

    private void ClipboardSync_StopNeedsAttentionInLocalizationResources(
        object? a,EventArgs b)
    {
        // The stopped flag is read when the posted callback runs on the UI thread, not when the
        // event fires.
        Dispatcher.UIThread.Post(() =>
            _dashboard.SetClipboardRegistrationStopped(
                _clipboardSync.RegistrationStopped));
    }

    /// <summary>
    /// Binds the manual transfer client to this device's id as well as the token.
    /// </summary>
    private HttpClient CreateManualTransferClientForApi(string token,TimeSpan timeout)
        => BuildManualTransferClient(token,timeout,_deviceId);

    /// <summary>
    /// Hands the single collection flow three providers: an app token getter, a cancellable token
    /// getter, and a client factory built from token and timeout.
    /// </summary>
    private (Func<Task<string?>> App,
        Func<CancellationToken,Task<string?>> ExactAction,
        Func<string,TimeSpan,HttpClient> Client) CreateSingleCollectionProviders(string server)
        => CreateManualTransferBearerProviders(server);

    private void OnAgentUiEventReceived(AgentUiEvent item)
    {
        // Stopping events bypass Admit: the stop is recorded, the probe logs it together with
        // whether its generation is current, and a log flush is requested.
        if(item.Kind==AgentUiEventKind.Stopping)
        {
            _agentUiAdmission.RecordStop(item);
            _agentUiBoundaryProbe.Observe(item,"admission","stop-recorded",
                _accountGeneration.IsCurrent(item.AccountGeneration));
            RequestLogFlush();return;
        }
        // Output lines shaped like per-file sync audit lines that do not parse as a
        // SyncStatusReport are dropped before admission, and no flush is requested for them.
        if(item.Kind==AgentUiEventKind.Output&&IsPerFileSyncAuditLine(item.Line)&&
           !SyncStatusReport.TryParse(item.Line,out _))return;
        // Admit is told whether this call is already on the UI thread.
        var admitted=_agentUiAdmission.Admit(item,Dispatcher.UIThread.CheckAccess());
        _agentUiBoundaryProbe.Observe(item,"admission",
            admitted?"admitted":"not-admitted",_accountGeneration.IsCurrent(item.AccountGeneration),
            admitted:admitted);
        RequestLogFlush();
    }

    private void OnFolderAuxiliaryAgentStarted(
        string folderId,string folderPath,long accountGeneration)
    {
        // On the UI thread the start is ignored when closing or for a stale generation. The folder
        // must still exist (id ignoring case) and its path, after trailing backslashes are
        // trimmed, must equal the reported path exactly. Stored "C:\Data\" matches "C:\Data", but
        // "c:\data" does not.
        Dispatcher.UIThread.Post(() =>
        {
            if(_isClosing||!_accountGeneration.IsCurrent(accountGeneration))return;
            var current=_folders.FirstOrDefault(folder=>string.Equals(folder.FolderId,folderId,
                StringComparison.OrdinalIgnoreCase));
            if(current==null||!string.Equals(
                current.LocalPath?.TrimEnd('\\'),folderPath,StringComparison.Ordinal))return;
            StartDeferredFolderAgent(folderId);
        });
    }

    private void OnFolderTransferAgentSnapshotReceived(
        TransferSnapshot snap)
        => RunOnAgentUiThread(() => SetFolderTransferReadout(snap));

    private void OnFileCountsAgentSnapshotReceived(int synced,int unsynced)
        => RunOnAgentUiThread(() =>
        {
            // While the QA visual fixture is active, agent counts do not overwrite the displayed
            // counters.
            if(_qaVisualFixtureActive)return;
            _syncedFileCount=synced;
            _unsyncedFileCount=unsynced;
            RenderSyncCounters();
        });

    private void OnStructuredPrimaryAgentSyncStatusChanged(
        string state, string? details)
        => RunOnAgentUiThread(() =>
        {
            // With structured folders present, status is rebuilt from them, and the state and
            // details passed in are ignored.
            if (_structuredFolders.Count > 0)
                RefreshStructuredSyncStatus();
            else
                UpdateSyncStatus(state, details);
        });

    private void OnRelayClosedAgentNotificationReceived(bool visible,string? cause)
        => RunOnAgentUiThread(()=>
        {
            // Only a visible notice on a free plan with monetization on shows the banner; a hidden
            // notice changes nothing here.
            if(visible&&FeatureFlags.Monetization&&IsFreePlan())
            {
                // "file_too_big" and "server_limit" map to the file-too-big moment; any other
                // cause, null included, maps to buffer full.
                var moment=string.Equals(cause,"file_too_big",StringComparison.Ordinal)||
                    string.Equals(cause,"server_limit",StringComparison.Ordinal)
                    ?"Moment_RelayFileTooBig":"Moment_RelayBufferFull";
                RelayUpgradeBanner?.ShowLocalized("relay_limit_hit","relay_card",moment);
            }
        });

    private void OnIncomingFilesAgentNotificationReceived(int count, string? fileName)
        => RunOnAgentUiThread(() =>
        {
            var title = LocStrings.TP("Notify_FilesReceived", count);
            // One file shows its name as the body. More files show the latest name, or an empty
            // body when none was given.
            var body = count == 1
                ? fileName
                : string.IsNullOrEmpty(fileName)
                    ? string.Empty
                    : LocStrings.TF("Notify_FilesReceived_Latest", fileName);
            // The card count is clamped to at least 1, so a count of 0 still shows as 1.
            ShowNotificationCard(NotificationCategory.SyncDownload, title, body, Math.Max(1, count));
        });

    private void OnSyncAttentionAgentNotificationReceived(string message)
        => RunOnAgentUiThread(() =>
            ShowNotificationCard(
                NotificationCategory.Attention,
                LocStrings.T("Notify_SyncNeedsAttention"),
                message,
                1));

    private void OnOwnWriteConflictCopySaved()
        => RunOnAgentUiThread(() =>
            ShowNotificationCard(
                NotificationCategory.Attention,
                LocStrings.T("Notify_ConflictCopySaved"),
                LocStrings.T("Notify_ConflictCopySaved_Body"),
                1));

    private void OnFolderAgentDeathObserved()
        => RunOnAgentUiThread(() =>
            ShowNotificationCard(
                NotificationCategory.Attention,
                LocStrings.T("Notify_OwnEditCopySaved"),
                LocStrings.T("Notify_OwnEditCopySaved_Body"),
                1));

    private void OnFolderConflictCountObserved(int conflicts,int _)
        => RunOnAgentUiThread(()=>
        {
            // The second count is ignored; a recount is requested only when
            // ShouldRecountOnAttention finds the new conflict count differs enough from the cached
            // one.
            if(ShouldRecountOnAttention(conflicts,_conflictFileCount))
                RequestConflictCountRefresh();
        });

    private void OnClipboardBackendFlapAgentSignalReceived()
        => RunOnAgentUiThread(UpdateConnectionBadge);

    private void OnFolderTransferAgentUpdateReceived(
        string folderId,FolderTransferProgress progress)
        => RunOnAgentUiThread(() => OnFolderTransferUpdated(folderId,progress));

    private void OnLogFlushTimerElapsed(object? a,EventArgs b)
    {
        // Each tick flushes pending log lines, then drains the boundary probe into DiagLog. The
        // timer stops only when the gate reports no pending log work.
        FlushPendingLogs();
        _agentUiBoundaryProbe.Drain(VellaTor.Launcher.Cross.Diagnostics.DiagLog.Write,16);
        if(_logFlushGate.ShouldStopAfterTick(HasPendingLogWork))
            _logFlushTimer.Stop();
    }

    private void OnLogScrollChanged(object? a,EventArgs b)
    {
        RefreshVisibleLogSurface();
    }

    private void OnLogScrollGestureEnded(object? a,EventArgs b)
    {
        // Ends the user-initiated refresh mode once the scroll gesture finishes.
        _logRefreshRequestedByUser=false;
    }

    private void OnTransferUiTimerElapsed(object? a,EventArgs b)
    {
        _telemetry.TickTransferUi();
        // The readout is redrawn only while manual uploads exist, but telemetry ticks every time;
        // the timer stops when the gate reports no pending work.
        if(_manualUploads.Count>0)RenderTransferReadout();
        if(_transferUiGate.ShouldStopAfterTick(HasPendingTransferUiWork))
            _transferUiTimer.Stop();
    }

    private void OnPresenceObservationClockElapsed(object? a,EventArgs b)
        => ObservePresenceClockForRelayHealth();

    private async void OnDevicePresenceClockElapsed(object? a,EventArgs b)
    {
        // The whole tick sits in try/catch because an async void timer handler cannot pass an
        // exception to its caller.
        try
        {
            UpdateThisDeviceCoherence();
            RetryPendingFolderSessions();
            RestateFoldersOffIfDue();
            // A tick that came more than 90 s after the previous one counts as
            // a wake between ticks.
            var nowUtc=DateTimeOffset.UtcNow;
            // For example, a tick arriving 120 s after the previous one gives 120 > 90, so the
            // session refresh is told the machine may have slept.
            var wokeBetweenTicks=nowUtc-_lastDeviceTimerTickUtc>TimeSpan.FromSeconds(90);
            _lastDeviceTimerTickUtc=nowUtc;
            MaybeRefreshSessionProactivelyAsync(wokeBetweenTicks);
            // The first delegate starts the live polls; the second runs the membership cycle,
            // where CheckFolderMembersAsync learns whether the devices were refreshed.
            await RunDeviceRefreshTickAsync(() =>
            {
                RecoverRehomedTransfersAndPollAsync();
                // Contacts and their projection are polled only when the contacts feature flag and
                // the current route allow it.
                if (ShouldRefreshContactsOnLivePoll(
                    FeatureFlags.Contacts,Shell.CurrentRoute))
                    _=RefreshContactsAsync();
                if (ShouldRefreshContactProjectionOnLivePoll(
                    FeatureFlags.Contacts,Shell.CurrentRoute))
                    PollContactProjectionAsync();
                RefreshPendingDeliveryReceiptAsync();
                RefreshOutstandingDeliveryReceiptsAsync();
                PollContactClipboardOffersAsync();
                RefreshOpenRemoteTunnelStatesAsync();
            },() => RunLiveAuthoritativeMembershipCycleAsync(
                    devicesRefreshed => CheckFolderMembersAsync(devicesRefreshed),
                    RefreshDevicesAsync));
        }
        catch (Exception ex)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("DEVICES","device refresh timer skipped after exception: "
                + ex.GetType().Name+": "+ex.Message);
            // Transient network failures get a retry message; other errors are logged with their
            // text.
            AppendLog(IsTransientNetworkError(ex)
                ? "Device refresh timed out; retrying on the next poll."
                : "Device refresh skipped: "+ex.Message);
        }
        finally
        {
            // The supervisors run in finally, so the listener, browse and offline agent checks
            // happen even when the refresh threw.
            SuperviseRemoteAccessListener();
            SuperviseSharedFolderBrowse();
            SuperviseMissingFolderAgentsOffline();
            if(_structuredFolders.Count>0)RefreshStructuredSyncStatus();
        }
    }

    private void OnMemoryDiagnosticsHeartbeatElapsed(object? s,EventArgs e)
    {
        try{VellaTor.Launcher.Cross.Diagnostics.ContactClipboardMemoryDiagnostics.Poll();}
        // The diagnostic path must never break its host.
        catch(Exception ex){VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("MEMORY","memory heartbeat sample failed: "+ex.GetType().Name);}
        // The heartbeat counter advances and the relay refreshes start even when the memory sample
        // failed.
        _relayHeartbeatTicks++;
        RefreshRelayHealthIndicatorAsync();
        RefreshRelayUsageAsync();
    }

    private async void OnUploadBudgetRetryTimerElapsed(object? a, EventArgs b)
    {
        // The in-progress flag blocks overlapping ticks across the awaits below and is cleared in
        // finally, so a failed attempt does not block later ones.
        if (_isClosing || _uploadBudgetRetryInProgress) return;
        _uploadBudgetRetryInProgress = true;
        try
        {
            if (!AgentProcessFactory.UploadBudgetReady)
            {
                // While the budget is not ready, the interval follows the probe interval for the
                // held kind; a null interval stops the timer for good.
                if (UploadLedgerStartup.AutomaticProbeInterval(
                    UploadLedgerStartup.HeldKind) is TimeSpan interval)
                    _uploadBudgetRetryTimer.Interval = interval;
                else { _uploadBudgetRetryTimer.Stop(); return; }
                // The blocked state is captured before the probe so ShouldStartAgentsWhileHeld can
                // compare it with the state after.
                var blockedBeforeCheck=UploadLedgerStartup.BlocksFolderAgents;
                // Initialization runs on the thread pool, so closing is checked again after the
                // await.
                var ready = await Task.Run(()=>
                    Program.TryInitializeUploadBudget(out _,out _));
                if (_isClosing) return;
                if (!ready)
                {
                    // Even when the budget is still held, agents may resume, with false passed, if
                    // the held-state check allows it given user stop, the runner state and
                    // onboarding.
                    if(UploadLedgerStartup.ShouldStartAgentsWhileHeld(
                        blockedBeforeCheck,UploadLedgerStartup.BlocksFolderAgents,
                        _syncStoppedByUser,
                        _folderRunner.IsRunning||_folderRunner.HasPendingStart,
                        OnboardingOverlay.IsVisible))
                        await ResumePersistedSyncOnLaunchAsync(false);
                    return;
                }
                // Once ready, the flag is set, polling drops to one minute, and the user is told
                // uploads resume.
                AgentProcessFactory.SetUploadBudgetReady(true);
                _uploadBudgetRetryTimer.Interval=TimeSpan.FromMinutes(1);
                AppendUserLog("Local upload ledger is ready. Uploads resume.");
            }
            // A user stop counts as adopted without resuming. Otherwise persisted sync resumes,
            // and the timer keeps ticking until that resume reports adoption.
            var adopted=_syncStoppedByUser
                ||await ResumePersistedSyncOnLaunchAsync(true);
            if(adopted)_uploadBudgetRetryTimer.Stop();
        }
        catch(Exception ex)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn("STARTUP","upload budget retry failed: "+ex.GetType().Name+": "+ex.Message);
        }
        finally{_uploadBudgetRetryInProgress=false;}
    }

    private void OnNetworkConnectivityAvailable(object? a, EventArgs b)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // When connectivity returns, the failure streak resets and the next probe time moves
            // to the earliest value before relay health is refreshed.
            _clipboardSync.NotifyConnectivityChanged();
            _consecutiveRelayConnectivityFailures=0;
            _nextRelayHealthProbeUtc=DateTimeOffset.MinValue;
            RefreshRelayHealthIndicatorAsync();
        });
    }

    private void OnDeepLinkReceived(string url)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // The window is activated before the link is handled.
            Activate();
            HandleDeepLinkUrl(url);
        });
    }

    private void SignIn_SignedIn(object? a,EmailVerifyOutcome value)
        => HandleSignedIn(value,false,false);
    /// <summary>
    /// The overlay variant passes true for the first flag; the inline sign-in passes false.
    /// </summary>
    private void SignInOverlay_SignedIn(object? a,EmailVerifyOutcome value)
        => HandleSignedIn(value,true,false);
    private void SignIn_DeviceLimitPlansRequested(object? a,EventArgs b) => OpenDeviceLimitPlans();
    private void SignInOverlay_DeviceLimitPlansRequested(object? a,EventArgs b) => OpenDeviceLimitPlans();
    private void SignIn_InviteLinkPasted(object? a,string link) => HandleInviteLinkPastedFromSignIn(link);
    private void SignInOverlay_InviteLinkPasted(object? a,string link) => HandleInviteLinkPastedFromSignIn(link);
    /// <summary>
    /// Both sign-in surfaces wait for sign-out to settle under the same "email sign-in" label.
    /// </summary>
    private Task SignIn_AwaitSignOutSettledAsync() => AwaitSignOutSettledAsync("email sign-in");
    private Task SignInOverlay_AwaitSignOutSettledAsync() => AwaitSignOutSettledAsync("email sign-in");
}
