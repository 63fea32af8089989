/*
 * Partial MainWindow logic for several launcher flows: rechecking folders refused by the
 * root-binding check, deciding when that refusal may own a folder's diagnosis, sending to several
 * recipients, the manual-upload and folder transfer readout, a timed refresh of send recipients,
 * adding a folder hosted on a server agent, and opening the dialog that enrolls a new server
 * agent. The async flows capture an account generation, and sometimes a lifecycle token, before
 * their first await. After each await they check that snapshot and drop their work silently if the
 * window is closing or the account changed. The add-server-folder flow runs in a fixed order:
 * session, agent list, dialog, folder binding, optional local activation, folder key and E2E,
 * invite, key envelope, agent command, poll.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using VellaTor.Launcher.Cross.Services;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia.Controls.ApplicationLifetimes;
using SkiaSharp;
using System.Collections.Generic;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.ViewModels;
using AgentSyncStatusReport = VellaTor.Core.Sync.SyncStatusReport;
using AgentSyncCause = VellaTor.Core.Sync.SyncCause;
using AgentSyncStatusIssueProjection = VellaTor.Core.Sync.SyncStatusIssueProjection;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Does nothing while another operation on this folder is busy. Otherwise it runs the real
    /// preflight check, and on a safe result restarts agents for discovered folders, but only when
    /// the stored account session has a non-blank access token.
    /// </summary>
    private async Task RecheckRootBindingAsync(string folderId)
    {
        if (RefuseWhileFolderOperationBusy(folderId))
        {
            return;
        }
        await RecheckRootBindingWithCheckAsync(
            folderId,
            path => Services.RootBindingPreflightProcess.CheckAsync(path),
            () =>
            {
                var token = _auth.ReadAccountSession()?.AccessToken;
                if (!string.IsNullOrWhiteSpace(token))
                {
                    StartAgentsForDiscoveredFolders(token);
                }
            });
    }

    /// <summary>
    /// The check and the follow-up action are passed in, so the caller decides what runs. Returns
    /// at once unless the folder is listed and currently carries a root-binding refusal.
    /// </summary>
    private async Task RecheckRootBindingWithCheckAsync(
        string folderId,
        Func<string, Task<Services.RootBindingCheck>> checkRoot,
        Action startAfterCheck)
    {
        var entry = _folders.FirstOrDefault(folder => folder.FolderId == folderId);
        if (entry == null || !HasRootBindingRefusal(folderId))
        {
            return;
        }

        // Generation, path and agent run id are captured before the await so the result can be
        // thrown away if any of them moved while the check ran.
        var generation = _accountGeneration.Capture();
        var path = entry.LocalPath;
        var checkedRun = _agentUiRuns.CurrentRunId(folderId);
        var check = await checkRoot(path);
        // The entry is matched by reference, so a folder removed and re-added under the same id
        // counts as gone. A changed local path or a new agent run also discards the result.
        if (_isClosing || !_accountGeneration.IsCurrent(generation) ||
            !_folders.Any(folder => ReferenceEquals(folder, entry)) ||
            !string.Equals(entry.LocalPath, path, StringComparison.Ordinal) ||
            _agentUiRuns.CurrentRunId(folderId) != checkedRun)
        {
            return;
        }
        // A non-safe result changes no state, so the refusal stays. BindingRefused gets the
        // root-binding explanation; any other non-safe value is reported as the check being
        // unavailable.
        if (check != Services.RootBindingCheck.Safe)
        {
            ShowToast(
                Loc.T("Main_ToastTitle_Folders"),
                Loc.T(check == Services.RootBindingCheck.BindingRefused
                    ? "FolderDiagnosis_Why_RootBinding"
                    : "FolderDiagnosis_RootCheckUnavailable"));
            return;
        }
        // The current run id, when there is one, is stored as the run whose refusal is now
        // retired. This happens before the safe line is applied and agents restart.
        var retiredRun = _agentUiRuns.CurrentRunId(folderId);
        if (retiredRun is not null)
            _rootBindingRetiredRefusalRuns[folderId] = retiredRun;
        ApplyRootBindingLine(folderId, "[sync][ROOT-BINDING] result=safe");
        startAfterCheck();
    }

    /// <summary>
    /// Rebuilds the canonical diagnosis only for folders that still have a refusal and whose shown
    /// code is folder.root_binding_refused. The row kind falls back to RowKindForState when none
    /// was recorded, and the detail pane is redrawn if it shows that folder.
    /// </summary>
    private void RelocalizeRootBindingRefusals()
    {
        foreach (var folder in _folderViewModels)
        {
            if (!HasRootBindingRefusal(folder.FolderId))
                continue;
            if (folder.StatusDiagnosis?.Code != "folder.root_binding_refused")
                continue;
            var report = _lastStatusByFolder.GetValueOrDefault(folder.FolderId);
            var rowKind = _lastFolderRowKindByFolder.GetValueOrDefault(
                folder.FolderId,
                RowKindForState(folder.SyncState, report));
            ApplyCanonicalFolderDiagnosis(folder, rowKind, report);
            if (_folderDetailOpenFolderId == folder.FolderId)
                PopulateFolderDetail(folder.FolderId);
        }
    }

    /// <summary>
    /// True only when access is not revoked, and the state (the override, or else the view model's)
    /// is not Stopped, Missing, Revoked or Unrecognized. A fresh status report naming RootMissing,
    /// RecoveryStale, RecoveryTreeRace or a blocked folder key also wins over it. Example: a
    /// Syncing folder with a fresh RootMissing report gives false; with the same report stale, it
    /// gives true.
    /// </summary>
    private bool RootBindingMayOwnDiagnosis(
        FolderViewModel vm,
        AgentSyncStatusReport? report,
        FolderSyncState? state = null)
    {
        var statusFresh = FolderPresentationReducer.IsStatusReportFresh(
            _lastStatusReceivedUtcByFolder.GetValueOrDefault(vm.FolderId),
            DateTimeOffset.UtcNow);
        return vm.StatusDiagnosis?.Code != "folder.access_revoked" &&
               (state ?? vm.SyncState) is not (
                   FolderSyncState.Stopped or FolderSyncState.Missing or
                   FolderSyncState.Revoked or FolderSyncState.Unrecognized) &&
               !(statusFresh &&
                 (report?.Cause is AgentSyncCause.RootMissing or
                      AgentSyncCause.RecoveryStale or
                      AgentSyncCause.RecoveryTreeRace ||
                  AgentSyncStatusIssueProjection.ReportsFolderKeyBlocked(report)));
    }

    private void InitializeSendFanOut()
    {
        _manualSendView.FanOutRequested += async (_, request) =>
        {
            try
            {
                await RunSendFanOutAsync(request);
            }
            catch (Exception error)
            {
                // An uncaught error in this async-void handler would end the
                // process; report it and keep running.
                VellaTor.Core.Diagnostics.Telemetry.CaptureError(
                    "Send to several recipients could not start",
                    error);
            }
        };
    }

    /// <summary>
    /// Reads the field once so the source that is checked is the one cancelled. Returns whether
    /// there was a send to cancel; the field is not cleared here.
    /// </summary>
    private bool CancelSendFanOut()
    {
        var cancellation = _sendFanOutCancellation;
        if (cancellation == null)
            return false;
        cancellation.Cancel();
        return true;
    }

    /// <summary>
    /// Today is taken as the UTC date, to match the date stored with the server's remaining count.
    /// </summary>
    private System.Nullable<int> TransfersLeftTodayForFanOut(string serverUrl)
    {
        var cap = _manualSendView.DailySendCap;
        return ResolveTransfersLeftToday(
            _fileSendCoordinator.IsDailyLimitRemembered(serverUrl),
            _transfersLeftToday,
            DateOnly.FromDateTime(DateTime.UtcNow),
            cap);
    }

    /// <summary>
    /// Order of rules: a remembered daily limit always gives 0. A server figure dated today gives
    /// that figure floored at 0. Anything else gives the cap, which may be null. Example: (-3,
    /// today) gives 0; (5, yesterday) with cap 20 gives 20.
    /// </summary>
    internal static int? ResolveTransfersLeftToday(
        bool dailyLimitRemembered,
        (int Remaining, DateOnly Quota)? server,
        DateOnly today,
        int? cap)
    {
        if (dailyLimitRemembered)
            return 0;
        if (server is var (remaining, quota) && quota == today)
            return Math.Max(0, remaining);
        // No server figure for today: fall back to the cap.
        return cap;
    }

    /// <summary>
    /// Begin returns the attempt number; later reports and End must pass it back so that reports
    /// from older attempts can be told apart.
    /// </summary>
    internal long BeginManualUploadProgress(string fileName)
    {
        var attempt = _manualUploads.Begin(fileName);
        RenderTransferReadout();
        RequestTransferUiTick();
        return attempt;
    }

    /// <summary>
    /// The attempt is read through a delegate on every report, so the newest attempt number is
    /// used. Reports arriving after the window closes or the account changes are dropped.
    /// </summary>
    private IProgress<VellaTor.Core.Transfers.UploadByteProgress> ManualUploadProgress(Func<long> attempt, long accountGeneration, string fileName)
    {
        return new DispatchProgress<VellaTor.Core.Transfers.UploadByteProgress>(value =>
        {
            if (_isClosing || !_accountGeneration.IsCurrent(accountGeneration))
                return;
            ApplyManualUploadProgress(attempt(), value, fileName);
        });
    }

    /// <summary>
    /// When Report rejects the value, as for an attempt that is no longer current, nothing on
    /// screen changes and false is returned. Otherwise the send view and the send bar, now
    /// determinate, take the percent.
    /// </summary>
    internal bool ApplyManualUploadProgress(
        long attempt, VellaTor.Core.Transfers.UploadByteProgress value, string fileName)
    {
        if (!_manualUploads.Report(attempt, value))
        {
            return false;
        }
        _manualSendView.SetFileUploadProgress(value, fileName, batchStatus: null);
        SendProgressBar.IsIndeterminate = false;
        SendProgressBar.Value = value.Percent;
        return true;
    }

    internal void EndManualUploadProgress(long attempt)
    {
        _manualUploads.End(attempt);
        RenderTransferReadout();
    }

    private void ResetManualUploadProgress()
    {
        _manualUploads.Reset();
        RenderTransferReadout();
    }

    /// <summary>
    /// Keeps the latest folder snapshot so later manual-upload updates can be merged onto it in
    /// RenderTransferReadout.
    /// </summary>
    private void SetFolderTransferReadout(Services.TransferSnapshot snapshot)
    {
        _folderTransferReadout = snapshot;
        RenderTransferReadout();
    }

    /// <summary>
    /// Returns while closing or before the progress panel exists. The folder snapshot is composed
    /// with the manual uploads, and the panel shows only while the result is active.
    /// </summary>
    internal void RenderTransferReadout()
    {
        if (_isClosing || SyncProgressPanel is null)
            return;
        var snapshot = _manualUploads.Compose(_folderTransferReadout);
        SpeedTextBlock.Text = snapshot.SpeedText;
        ProgressTextBlock.Text = snapshot.ProgressText;
        TotalTextBlock.Text = snapshot.TotalText;
        SyncProgressBar.Value = snapshot.ProgressPercent;
        SyncProgressPanel.IsVisible = snapshot.IsActive;
    }

    /// <summary>
    /// Every 10 seconds, skips the tick when closing, when a previous tick is still awaiting, when
    /// off the Send route, when neither the clipboard destination nor share-link details are
    /// visible, or when there is no live session.
    /// </summary>
    private void InitializeSendRecipientRefresh()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        timer.Tick += async (_, _) =>
        {
            if (_isClosing || _sendRecipientRefreshBusy || Shell.CurrentRoute != SendRoute ||
                (!_manualSendView.IsClipboardDestination &&
                 !_manualSendView.HasVisibleShareLinkDetails) ||
                !_auth.HasLiveAccountSession())
                return;
            // The Tick handler awaits, so this flag stops a slow refresh from overlapping the next
            // tick; finally clears it even when a refresh throws.
            _sendRecipientRefreshBusy = true;
            try
            {
                if (_manualSendView.IsClipboardDestination)
                    await RefreshDevicesAsync();
                // Route and visibility are checked again after the device refresh, because the
                // user may have left Send during that await.
                if (!_isClosing && Shell.CurrentRoute == SendRoute &&
                    _manualSendView.HasVisibleShareLinkDetails)
                    await RefreshShareLinksAsync();
            }
            finally
            {
                _sendRecipientRefreshBusy = false;
            }
        };
        // Stopping on Closed keeps ticks from firing after the window is gone.
        Closed += (_, _) => timer.Stop();
        timer.Start();
    }

    internal void QaOpenAddServerFolder()
    {
        // Test-driver seam: only the QA process may open the flow without a
        // physical click. Inert unless a QA control port is configured.
        if (!LauncherRuntimeOptions.QaControlPort.HasValue)
            return;
        _ = AddServerFolderAsync();
    }

    private async void AddServerFolderClicked(object? sender, RoutedEventArgs e)
    {
        await AddServerFolderAsync();
    }

    /// <summary>
    /// Every exit after a failure shows a folder toast; an exit on IsAddServerFolderStillOpen
    /// returning false is silent.
    /// </summary>
    private async Task AddServerFolderAsync()
    {
        var generation = _accountGeneration.Capture();
        var lifecycleCancellationToken = CaptureFolderE2eLifecycleToken();
        bool IsAddServerFolderStillOpen() =>
            !_isClosing && _accountGeneration.IsCurrent(generation) &&
            !lifecycleCancellationToken.IsCancellationRequested;
        if (!IsAddServerFolderStillOpen())
            return;
        var rawServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(rawServerUrl) || !Uri.TryCreate(rawServerUrl, UriKind.Absolute, out _))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_ServerUrlInvalidCheckSettings"));
            return;
        }

        var session = await EnsureBootstrapSessionAsync(rawServerUrl);
        if (!IsAddServerFolderStillOpen())
            return;
        if (session == null || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_CouldntReachServerSetup"));
            return;
        }

        // The raw URL is used only for the bootstrap session; every service call below uses the
        // resolved API base.
        var serverUrl = Services.RelayEndpointResolver.ResolveApiBaseUrl(rawServerUrl);
        var accessToken = session.AccessToken;

        InviteService inviteService = new(serverUrl, string.Empty, AppendLog);
        var devicesResult = await inviteService.GetMyDevicesAsync(accessToken, forceRefresh: true);
        if (!IsAddServerFolderStillOpen())
            return;
        // Only server agents that are not revoked are offered. A failed device lookup is treated
        // the same as an empty list.
        var agents = devicesResult.IsSuccess && devicesResult.Value != null
            ? devicesResult.Value.Devices
                .Where(d => d.IsServerAgent && !d.IsRevoked)
                .Select(d => new AddServerFolderDialog.AgentChoice(d.DeviceId, d.DeviceName))
                .ToList()
            : new List<AddServerFolderDialog.AgentChoice>();

        // With no agent to host the folder, the user is taken into the connect-server flow instead
        // of the dialog.
        if (agents.Count == 0)
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("AddServerFolder_NoAgentsConnectFirst"));
            if (!IsAddServerFolderStillOpen())
                return;
            await ConnectServerAsync();
            return;
        }

        var serverFolders = new ServerFolderService(serverUrl, AppendLog);
        var dialog = new AddServerFolderDialog();
        // Both browse callbacks capture this session's access token. The path normalizer ignores
        // the device id.
        dialog.Configure(
            agents,
            (deviceId, virtualPath) => serverFolders.BrowseAsync(accessToken, deviceId, virtualPath),
            (deviceId, virtualPath, uiProtocol) => serverFolders.BrowseAsync(
                accessToken, deviceId, virtualPath, uiProtocol),
            (deviceId, virtualPath) => NormalizeVirtualPath(virtualPath),
            onSeed: null,
            lifecycleToken: null);

        await dialog.ShowDialog(this);
        if (!IsAddServerFolderStillOpen())
            return;
        // A cancelled dialog, or one with no agent or remote path, ends the flow without a
        // message.
        if (!dialog.Confirmed || string.IsNullOrWhiteSpace(dialog.SelectedDeviceId) || string.IsNullOrWhiteSpace(dialog.VirtualPath))
            return;

        // A blank local path becomes null, and the local activation and agent session steps below
        // are then skipped.
        var localPath = string.IsNullOrWhiteSpace(dialog.LocalPath) ? null : dialog.LocalPath.Trim();
        if (localPath != null && IsInternalVellatorPath(localPath))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_InternalControlFolder"));
            return;
        }

        // Name precedence: the name typed in the dialog, then the last segment of the local path
        // with trailing separators trimmed ("/data/Photos/" gives "Photos"), then a name derived
        // from the remote path.
        var displayName = !string.IsNullOrWhiteSpace(dialog.DisplayName)
            ? dialog.DisplayName.Trim()
            : localPath != null
                ? Path.GetFileName(localPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                : DeriveServerFolderName(dialog.VirtualPath);

        ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("AddServerFolder_Working"));

        // Idempotency: if an equivalent server folder (same agent + remote
        // path) is already bound, reuse it instead of creating a duplicate.
        // Otherwise create it and record the binding for future retries.
        var existingBinding = FindServerBinding(dialog.SelectedDeviceId, dialog.VirtualPath);
        if (!IsAddServerFolderStillOpen())
            return;
        string folderId;
        string effectiveName;
        // When reusing a binding, a typed name overrides the stored one; otherwise the stored name
        // is kept.
        if (existingBinding != null)
        {
            folderId = existingBinding.FolderId;
            effectiveName = !string.IsNullOrWhiteSpace(dialog.DisplayName)
                ? displayName
                : existingBinding.DisplayName;
            AppendUserLog($"Server folder already bound at '{dialog.VirtualPath}' on agent {dialog.SelectedDeviceId} -> reusing folder {folderId} (no duplicate created).");
        }
        else
        {
            // The fourth argument is a JSON array of three strings: "server-folder", the agent id
            // and the remote path.
            var created = await CreateServerFolderAsync(
                serverUrl,
                accessToken,
                displayName,
                JsonSerializer.Serialize(new[] { "server-folder", dialog.SelectedDeviceId, dialog.VirtualPath }),
                lifecycleCancellationToken);
            if (!IsAddServerFolderStillOpen())
                return;
            if (created == null || string.IsNullOrWhiteSpace(created.FolderId))
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_CouldNotCreateFolder"));
                return;
            }
            folderId = created.FolderId;
            // The server's name is preferred when it returned a non-blank one.
            effectiveName = string.IsNullOrWhiteSpace(created.DisplayName) ? displayName : created.DisplayName;
        }
        if (!IsAddServerFolderStillOpen())
            return;
        // The binding is recorded before the slower steps, so a retry after a later failure finds
        // and reuses this folder instead of creating another.
        RecordServerBinding(dialog.SelectedDeviceId, dialog.VirtualPath, folderId, effectiveName);

        if (localPath != null)
        {
            if (!await UpsertAndActivateFolderWithCancellationAsync(
                    localPath, folderId, effectiveName,
                    lifecycleCancellationToken))
            {
                ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_CouldNotCreateFolder"));
                return;
            }
            if (!IsAddServerFolderStillOpen())
                return;
            // The agent session is written for the local path from the bootstrap session. A
            // missing device or owner id falls back to this launcher's own values, and settings
            // are saved afterwards.
            _auth.WriteAgentAuthSession(
                session.AccessToken,
                session.AccessTokenExpiresAtUtc,
                session.RefreshToken,
                session.RefreshTokenExpiresAtUtc,
                localPath,
                session.DeviceId ?? _deviceId,
                session.OwnerUserId ?? _verifiedUserId,
                true,
                true,
                session.ServerUrl);
            SaveSettings();
            if (!IsAddServerFolderStillOpen())
                return;
        }

        // Establish the folder's end-to-end key here, since this flow does not
        // go through the regular add-folder path.
        var keyFolderPath = localPath ?? string.Empty;
        var encrypted = EnsureFolderEncryptionKey(folderId, keyFolderPath);
        if (!IsAddServerFolderStillOpen())
            return;
        var serverUrlForE2e = serverUrl;
        var accessTokenForE2e = accessToken;
        var folderIdForE2e = folderId;
        var encryptedForE2e = encrypted;
        var lifecycleToken = lifecycleCancellationToken;
        // The liveness check is passed as a delegate, so the E2E call can consult the same
        // conditions as this flow.
        var isCurrent = new Func<bool>(IsAddServerFolderStillOpen);
        // The publication binding is captured first, and its enabled-state key for this folder
        // goes to the E2E call.
        var publicationBinding = await CaptureDeviceE2ePublicationBindingAsync();
        await TryEnableFolderE2eAsync(
            serverUrlForE2e,
            accessTokenForE2e,
            folderIdForE2e,
            true,
            encryptedForE2e,
            lifecycleToken,
            isCurrent,
            publicationBinding.EnabledStateKey(folderId));
        if (!IsAddServerFolderStillOpen())
            return;

        var localHint = EnsureLocalDeviceName();
        InviteResult<CreateInviteResponse> inviteResult;
        try
        {
            // The invite lasts 7 * 24 * 60 = 10080 minutes, one week. Only a cancellation from the
            // lifecycle token is swallowed; other cancellations propagate.
            inviteResult = await inviteService.CreateInviteAsync(
                folderId, _deviceId, localHint, expiresInMinutes: 7 * 24 * 60,
                accessToken: accessToken,
                cancellationToken: lifecycleCancellationToken);
        }
        catch (OperationCanceledException) when (lifecycleCancellationToken.IsCancellationRequested)
        {
            return;
        }
        if (!IsAddServerFolderStillOpen())
            return;
        // The secret is taken from the join URL only on success. A failed call or a blank secret
        // both end with the invite-failed toast.
        var inviteSecret = inviteResult.IsSuccess && inviteResult.Value != null
            ? ExtractInviteSecret(inviteResult.Value.JoinUrl)
            : null;
        if (!inviteResult.IsSuccess || inviteResult.Value == null || string.IsNullOrWhiteSpace(inviteSecret))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("AddServerFolder_InviteFailed"));
            return;
        }

        // Upload the folder-key wrap envelope for this server folder's invite so
        // the agent can install the folder key. Best effort: when it is skipped
        // or declined, the command goes out without a wrap secret.
        var envelopeWrapSecret = await TryUploadServerFolderInviteEnvelopeAsync(
            inviteService,
            folderId,
            inviteResult.Value,
            accessToken,
            lifecycleCancellationToken,
            IsAddServerFolderStillOpen);
        if (!IsAddServerFolderStillOpen())
            return;

        // The command to the chosen agent carries the invite id and secret, the remote path and
        // the folder id. The wrap secret is included only when the envelope upload succeeded.
        var commandId = await serverFolders.EnqueueAddFolderAsync(
            accessToken,
            dialog.SelectedDeviceId,
            inviteResult.Value.InviteId,
            inviteSecret,
            dialog.VirtualPath,
            folderId,
            envelopeWrapSecret,
            lifecycleCancellationToken);
        if (!IsAddServerFolderStillOpen())
            return;
        // A blank command id means the relay did not accept the command.
        if (string.IsNullOrWhiteSpace(commandId))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("AddServerFolder_CommandFailed"));
            return;
        }

        AgentCommandResult result;
        try
        {
            // Polls for up to 90 seconds; cancellation by the lifecycle token ends the flow
            // silently.
            result = await serverFolders.PollCommandAsync(
                accessToken, commandId, TimeSpan.FromSeconds(90),
                lifecycleCancellationToken);
        }
        catch (OperationCanceledException) when (lifecycleCancellationToken.IsCancellationRequested)
        {
            return;
        }
        if (!IsAddServerFolderStillOpen())
            return;
        if (result.Ok)
        {
            if (!IsAddServerFolderStillOpen())
                return;
            // The binding is recorded again after the agent confirms. The toast and log use
            // displayName, not effectiveName.
            RecordServerBinding(dialog.SelectedDeviceId, dialog.VirtualPath, folderId, effectiveName);
            if (!IsAddServerFolderStillOpen())
                return;
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("AddServerFolder_Success", displayName));
            AppendUserLog($"Added server folder '{displayName}' at '{dialog.VirtualPath}' on agent {dialog.SelectedDeviceId}.");
        }
        else
        {
            // The failure text prefers the error code, then the error message, then the status.
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("AddServerFolder_Failed", result.ErrorCode ?? result.Error ?? result.Status));
            AppendUserLog($"Server folder add failed: status={result.Status} code={result.ErrorCode} error={result.Error}");
        }
    }

    // Wrap the new folder's key into its own invite and upload the sealed envelope
    // to the relay, so the agent can install the folder key. Returns the wrap
    // secret when the relay accepted the envelope; returns null when skipped or
    // declined. Never throws.
    private async Task<string?> TryUploadServerFolderInviteEnvelopeAsync(
        InviteService service,
        string folderId,
        CreateInviteResponse created,
        string accessToken,
        CancellationToken cancellationToken,
        Func<bool> isCurrent)
    {
        try
        {
            if (!isCurrent() || string.IsNullOrWhiteSpace(folderId) ||
                string.IsNullOrWhiteSpace(created.JoinUrl))
                return null;
            // 32 random bytes rendered as a 64-character hex string.
            var wrapSecret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            if (!isCurrent())
                return null;
            // The key store is created on first use and kept in the field for later calls.
            _folderKeyStore ??= Services.FolderKeyStore.Create();
            // GetOrCreate means a reused binding wraps the folder's existing key rather than a new
            // one.
            var folderKey = RunOwnKeyOperation(
                $"folder-key.{folderId}",
                () => _folderKeyStore.GetOrCreateFolderKey(folderId));
            if (!isCurrent())
                return null;
            // The liveness check runs between steps, so once the flow is abandoned no further step
            // runs. The handoff may already have been written by then.
            WriteGlobalFolderKeyHandoff(folderId, folderKey);
            if (!isCurrent())
                return null;
            // The key is sealed with the wrap secret and folder id; only the ciphertext and nonce
            // go to the relay, and the secret travels separately in the agent command.
            var sealed_ = VellaTor.Core.Crypto.InviteEnvelope.Wrap(folderKey, wrapSecret, folderId);
            var upload = await service.SetInviteEnvelopeAsync(
                created.InviteId, sealed_.CiphertextBase64, sealed_.NonceBase64, accessToken, cancellationToken);
            if (!isCurrent())
                return null;
            if (upload.IsSuccess)
            {
                VellaTor.Launcher.Cross.Diagnostics.DiagLog.Ok(
                    "E2E", $"server-folder invite envelope uploaded invite={created.InviteId}");
                return wrapSecret;
            }
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn(
                "E2E", $"server-folder envelope upload failed invite={created.InviteId}: {upload.FailureReason}");
            return null;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception ex)
        {
            VellaTor.Launcher.Cross.Diagnostics.DiagLog.Warn(
                "E2E", $"server-folder envelope upload error: {ex.Message}");
            return null;
        }
    }

    private async void ConnectServerClicked(object? sender, RoutedEventArgs e)
    {
        await ConnectServerAsync();
    }

    private bool _connectServerMintInFlight;

    // Non-reentrant gate: ConnectServerCoreAsync awaits several times, so a
    // second request while the first is still running is ignored.
    private async Task ConnectServerAsync()
    {
        if (_connectServerMintInFlight)
            return;
        _connectServerMintInFlight = true;
        try
        {
            await ConnectServerCoreAsync();
        }
        finally
        {
            // Cleared in finally, so a throwing attempt does not block every later connect
            // request.
            _connectServerMintInFlight = false;
        }
    }

    /// <summary>
    /// A null plan, or sales not being live, never requires Pro. Otherwise Pro is required exactly
    /// when the plan lacks remote browse.
    /// </summary>
    internal static bool RequiresProForServerEnroll(PlanState? state) =>
        state != null && state.SalesLive && !state.Limits.RemoteBrowse;

    /// <summary>
    /// CurrentAccessToken returns an empty string once the account has changed, and the dialog's
    /// usage text depends on it.
    /// </summary>
    private async Task ConnectServerCoreAsync()
    {
        var generation = _accountGeneration.Capture();
        bool IsConnectServerStillOpen() =>
            !_isClosing && _accountGeneration.IsCurrent(generation);
        string CurrentAccessToken() =>
            _accountGeneration.IsCurrent(generation)
                ? _auth.ReadAccountSession()?.AccessToken ?? string.Empty
                : string.Empty;
        var rawServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(rawServerUrl) || !Uri.TryCreate(rawServerUrl, UriKind.Absolute, out _))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_ServerUrlInvalidCheckSettings"));
            return;
        }
        // Beyond being a valid absolute URI, the relay URL must also pass IsSafeRelayUrl.
        if (!IsSafeRelayUrl(rawServerUrl))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("ConnectServer_RelayUrlUnsafe"));
            return;
        }

        // The enroll invite is created for the active folder, so there must be one.
        var folderId = GetActiveFolderId();
        if (string.IsNullOrWhiteSpace(folderId))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("ConnectServer_NeedFolder"));
            return;
        }

        var session = await EnsureBootstrapSessionAsync(rawServerUrl);
        if (session == null || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_CouldntReachServerSetup"));
            return;
        }
        if (!IsConnectServerStillOpen())
            return;

        // Enrolling a server agent needs the plan's remote browse entitlement;
        // refresh usage first so the check sees the current plan.
        await RefreshRelayUsageAsync();
        if (!IsConnectServerStillOpen())
            return;
        if (RequiresProForServerEnroll(_planState))
        {
            OpenPlansScreen(
                "settings",
                () => Loc.T("ConnectServer_RequiresPro"));
            ShowToast(Loc.T("ConnectServer_Title"), Loc.T("ConnectServer_RequiresPro"));
            return;
        }
        // At the device cap, the toast reports the plan's device limit and no invite is made.
        if (IsAtDeviceCap(_planState))
        {
            ShowToast(Loc.T("ConnectServer_Title"),
                Loc.TF("Moment_DeviceCapAtLimitFmt", _planState.Limits.Devices));
            return;
        }

        var serverUrl = Services.RelayEndpointResolver.ResolveApiBaseUrl(rawServerUrl);
        InviteService inviteService = new InviteService(serverUrl, string.Empty, AppendLog);
        // An account-grant invite valid for 60 minutes, fetched with a forced refresh.
        var inviteResult = await inviteService.CreateInviteAsync(
            folderId, _deviceId, EnsureLocalDeviceName(),
            expiresInMinutes: 60, bootstrapToken: null,
            grantType: "account", accessToken: session.AccessToken,
            forceRefresh: true);
        if (!IsConnectServerStillOpen())
            return;
        var inviteSecret = inviteResult.IsSuccess && inviteResult.Value != null
            ? ExtractInviteSecret(inviteResult.Value.JoinUrl)
            : null;
        if (!inviteResult.IsSuccess || inviteResult.Value == null || string.IsNullOrWhiteSpace(inviteSecret))
        {
            ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("AddServerFolder_InviteFailed"));
            return;
        }

        // The install and enroll commands are built from the raw URL the user entered, not the
        // resolved API base.
        var (releaseUrl, upgradeUrl) = BuildServerInstallCommands(rawServerUrl);
        var enrollCommand = BuildServerEnrollCommand(inviteResult.Value.InviteId, inviteSecret, rawServerUrl);
        // Only one connect dialog is kept. Any earlier one is closed before the new one is shown.
        _connectServerDialog?.Close();
        var dialog = new ConnectServerDialog();
        dialog.Configure(
            releaseUrl, upgradeUrl, enrollCommand,
            planUsageSource: () => CurrentAccessToken().Length > 0 && _planState is { Plan: "free" } plan ? FormatFreePlanUsage(plan) : string.Empty);
        dialog.Closed += (_, _) =>
        {
            // The reference check keeps the close of an older dialog from clearing the field after
            // a newer dialog has taken it.
            if (!ReferenceEquals(_connectServerDialog, dialog))
                return;
            _connectServerDialog = null;
            CloseServerSessionManage();
        };
        _connectServerDialog = dialog;
        // Show(this) opens the dialog without blocking, so this method returns while it stays
        // open.
        dialog.Show(this);
    }
}
