using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Input.Platform;
using QRCoder;
using SkiaSharp;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross {
public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// Only agent-sourced error rows qualify: Error state, a retained snapshot, and no root-binding
    /// refusal. An AccessRevoked snapshot counts only while access is still ended. Otherwise the
    /// snapshot must report incomplete agent observations or an AgentBlocked/AgentAttention row
    /// kind.
    /// </summary>
    internal static bool PaintedErrorChipNeedsRelocalize(
        FolderSyncState state,
        FolderStatusDiagnosisSnapshot? snapshot,
        bool rootBindingRefused = false,
        bool accessStillEnded = true)
    {
        // Only agent-sourced error blends are cached. Standalone blends and
        // every non-error state already share StatusRowPresentation's
        // snapshot-keyed template cache with the setter.
        return state == FolderSyncState.Error
            && snapshot != null
            && !rootBindingRefused
            && (snapshot.LocalCondition == FolderStatusLocalCondition.AccessRevoked
                ? accessStillEnded
                : snapshot.LocalCondition == FolderStatusLocalCondition.AgentObservationsIncomplete
                  || snapshot.RowKind is FolderRowKind.AgentBlocked or FolderRowKind.AgentAttention);
    }


    private void RelocalizePaintedErrorRow(FolderViewModel vm)
    {
        // A revoked-access snapshot is painted by its own routine, and the return keeps the
        // generic status text from overwriting it.
        if (_lastDiagnosisSnapshotByFolder.GetValueOrDefault(vm.FolderId)?.LocalCondition
            == FolderStatusLocalCondition.AccessRevoked)
        {
            PaintAccessRevoked(vm);
            return;
        }

        RelocalizeFolderStatusText(vm);
    }


    /// <summary>
    /// Re-label every painted folder row from the retained agent/structured input — the agent
    /// emits no language-bearing producer, so a running agent never repaints on a culture switch.
    /// </summary>
    private void RelocalizeFolderStatusRows()
    {
        // Re-labels a card for the ACTIVE culture without consuming observer transition state.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                // ToList iterates a copy, so applying a snapshot that touches the dictionary
                // cannot break the enumeration.
                foreach (var (folderId, snapshot) in _folderSubscriptionSnapshots.ToList())
                    ApplyFolderSubscriptionSnapshotToCard(folderId, snapshot);

                // Reports are re-applied after the subscription snapshots, so where both touch the
                // same field the report's value is the one left painted.
                foreach (var report in _lastStatusByFolder.Values.ToList())
                    ApplyFolderStatusReport(report, isRelocalize: true, isFreshObservation: false);
                RelocalizeRootBindingRefusals();

                foreach (var vm in _folderViewModels.ToList())
                {
                    // Add-device summaries (tooltip and truncated text) are composed by desktop code, not
                    // the agent, so re-compose them from the retained subscriptions.
                    if (vm.ShowAddDevices)
                    {
                        // Peers exclude this device and count only when the subscription has
                        // server content. With no peers the Count guard picks OnlyThis, since All
                        // is true on an empty list. Example: two peers, neither supporting full
                        // folder sync, gives OnlyThisPhonesOnly.
                        var peerDevices = FolderSubscriptionsHasServerContent(vm.FolderId, out _) && _folderSubscriptionSnapshots.TryGetValue(vm.FolderId, out var subscriptions)
                            ? subscriptions.Devices.Where(device => device.DeviceId != _deviceId).ToList()
                            : new List<FolderSubDevice>();
                        vm.DeviceSummary = Loc.T(peerDevices.Count > 0 && peerDevices.All(device => !device.SupportsFullFolderSync)
                            ? "Dash_DeviceSummary_OnlyThisPhonesOnly"
                            : "Dash_DeviceSummary_OnlyThis");
                    }
                    // The hover's excluded-name list rides the retained report's LocalExcludedPatterns,
                    // which never lands via the subscription-snapshot apply above — recompose it the same way.
                    if (_lastStatusByFolder.TryGetValue(vm.FolderId, out var report))
                    {
                        vm.ExcludedNote = DescribeExcludedNote(report);
                        vm.ExcludedNoteTooltip = DescribeExcludedTooltip(report, vm.ExcludedNote);
                    }

                    // Ledger truth needs both a retained report and an agent run that is not
                    // marked incomplete for this folder.
                    var hasLedgerTruth = _lastStatusByFolder.ContainsKey(vm.FolderId)
                        && !_agentUiRuns.IsIncomplete(vm.FolderId);
                    // The status-text path takes precedence, so a row is relabelled by at most one
                    // of these two branches per pass.
                    if (FolderStateChipNeedsRelocalize(vm.SyncState, hasLedgerTruth))
                    {
                        RelocalizeFolderStatusText(vm);
                    }
                    else if (PaintedErrorChipNeedsRelocalize(
                                 vm.SyncState,
                                 _lastDiagnosisSnapshotByFolder.GetValueOrDefault(vm.FolderId),
                                 HasRootBindingRefusal(vm.FolderId),
                                 vm.AccessEnded))
                    {
                        // Agent-sourced error: rebuild its retained snapshot's blend under the
                        // newly active culture. Every other state is already repainted by the
                        // status-text cache's snapshot-keyed template above.
                        RelocalizePaintedErrorRow(vm);
                    }
                }

                // The whole-subscription summary and active rows rebuild from their
                // retained invitation/report payloads rather than a repeated poll.
                if (_structuredFolders.Count > 0) RefreshStructuredSyncStatus();
                else RenderSyncStatusLine();
                UpdateLogCountText();
                // Not a Like binding — it drives the raw-logs toggle that already fired.
                RawLogsButton.Content = Loc.T(_rawLogView ? "Dash_LogPretty" : "Dash_LogRaw");
                // Literal rows set imperatively at various moments and otherwise re-applied only by
                // their own trigger; this language-change trigger covers the dashboard rows that have
                // no other one.
                requestTokenModeBanner.Text = Loc.T("Tmp_Banner_ExplainRequestToken");
                RefreshSecurePathBanner();
                RepaintRelayUsageForCulture();
                // Only a currently shown expired-license line is rebuilt; a blank one stays blank.
                var expiredText = (ExpiredLicenseTokenText.Text ?? string.Empty).Trim();
                if (expiredText.Length > 0)
                {
                    // The mapping advertises a human line and the technical detail in one message.
                    // Both parts are re-derived here.
                    var detail = LicenseTokenErrorCopy.TryExtractDetail(
                        expiredText, LicenseTokenErrorCopy.ExpiredDetailSeparator);
                    // Without an extractable detail the line falls back to the bare translated
                    // description.
                    ExpiredLicenseTokenText.Text = detail is null
                        ? Loc.T("Share_LicenseExpired_Description")
                        : LicenseTokenErrorCopy.Compose(Loc.T("Share_LicenseExpired_Description"), detail);
                }
                FolderStorageCapInfoText.Text = Loc.T("Dash_ServerFreeSpace_Hint");
                NotificationToastMessage.Text = _lastToastMessage;
                foreach (var vm in _folderViewModels)
                    vm.RelocalizeDerivedText();
                FolderRowIdentityPresentation.Apply(_folderViewModels);
                if (!string.IsNullOrWhiteSpace(_scopeFolderId)) RenderFolderScopeTitle();
                if (FolderAccessDrawerHost?.FolderId is { } accessDrawerFolderId)
                {
                    FolderAccessDrawerHost.UpdateFolderDisplayName(ResolveFolderDisplayLabel(accessDrawerFolderId));
                    FolderAccessDrawerHost.RelocalizePendingInvitationsWarning();
                }
                foreach (var vm in _folderViewModels)
                {
                    // Same defect class as the folder-status chip: the live progress label is
                    // Main_Folder_Progress_FilesPresent / FilesLeftAndSent, translated at PUSH
                    // time, and a culture switch otherwise leaves the old string until the next
                    // transfer update arrives.
                    var previous = vm.ProgressText;
                    // No retained transfer gives a null progress. When the helper returns null,
                    // both the progress and remaining-time labels keep their current values.
                    var progress = _lastPaintedTransferByFolder.TryGetValue(vm.FolderId, out var transfer)
                        ? (FolderTransferProgress?)transfer
                        : null;
                    if (RelocalizedFolderProgressText(previous, progress) is { } repainted)
                    {
                        vm.ProgressText = repainted;
                        // The remaining time is also derived at PUSH time.
                        vm.ProgressRemainingText = FormatFolderProgressRemaining(transfer);
                    }
                }
                // The detail overlay is repopulated only when a folder id is recorded and the
                // overlay is actually visible.
                if (_folderDetailOpenFolderId is { } openFolderId && FolderDetailOverlay.IsVisible)
                    PopulateFolderDetail(openFolderId);
            }
            catch (Exception ex)
            {
                // A throw ends the rest of this relabel pass; only the exception type name is
                // sent.
                Telemetry.CaptureNotice("Could not re-localize folder status rows after a language change: " + ex.GetType().Name, "localization", "folder-status-relabel-failed");
            }
        });
    }






    /// <summary>
    /// Posted to the UI thread and skipped once the window is closing.
    /// </summary>
    private void RelocalizeSyncCounters()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_isClosing)
            {
                return;
            }

            RenderSyncCounters();
            _telemetry.RelocalizeTransferReadout();
            RenderTransferReadout();
            RelocalizeShareUpload();
            _contactBookView?.RelocalizeSentInvitations();
            if (FolderAccessDrawerHost?.FolderId is { } accessDrawerFolderId)
            {
                FolderAccessDrawerHost.UpdateFolderDisplayName(ResolveFolderDisplayLabel(accessDrawerFolderId));
            }
            FolderAccessDrawerHost?.RelocalizePendingInvitationsWarning();
            MembershipPickerHost?.RelocalizeExistingMemberNotices();
        });
    }

    private void ReapplyDashboardButtonText()
    {
        // 2026-08-18 ("local folder syncing" stayed English after switching to Simplified Chinese).
        // Both Start button labels are chosen by LITERAL string values (Dash_Start_StopSyncingRelay/
        // WaitingForServer/StopSyncingP2P/StopSyncing/SyncingLocalNetwork/SyncingRelay/NoRelayAccess/
        // Syncing/ConnectingRelay/ConnectingP2P/Connecting/Disconnected/NotStarted),
        // which the auto Like bindings never re-resolve when the dictionaries get swapped in place.
        // Re-materialize them, together with the test button text and the connection badge,
        // deferred via Post so it can never run before the new resource source is in place.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                StartButtonText!.Text = ResolveStartButtonText(_syncRunningVisual, IsDeviceIdentityBlocked);
                if (_testingVisual)
                    TestButtonText!.Text = Loc.T("Dash_TestCancel");
                // 2026-07-06: relabel by STATE, not by flipping a bool back and forth.
                // UpdateConnectionBadge() re-materializes the current reading.
                if (ConnectionBadge != null)
                    UpdateConnectionBadge();
            }
            catch (Exception ex)
            {
                Telemetry.CaptureNotice(
                    "Could not re-apply dashboard button labels after a language change: " + ex.GetType().Name,
                    "localization", "dash-button-relabel-failed");
            }
        });
    }






    private async void StartClicked(object? sender, RoutedEventArgs e)
    {
        // While the engine runs, a start is pending, or a click is still in flight without a user
        // stop, the same button acts as Stop.
        if (_folderRunner.IsRunning || _folderRunner.HasPendingStart
            || (_startClickInFlight && !_syncStoppedByUser))
        {
            StopAgent();
            return;
        }

        // A prior Stop and this Start are deliberately allowed to clean up independently. Stop's
        // finally may run after Start already cleared its in-flight flag, while the agent receives
        // exactly one cancellation.
        if (_startClickInFlight)
        {
            // A second click while a stopped start is still unwinding is ignored, not queued.
            return;
        }

        _startClickInFlight = true;
        // The epoch is read before the await and compared after it, so a stop or newer start in
        // between makes this click's outcome moot.
        var clickEpoch = Volatile.Read(ref _agentStartRequestEpoch);
        // This click is the account under which its consequences may run. A stop/sign-out/re-sign-in
        // on ANOTHER account must not let this old click flip its buttons. Only the click observing
        // its own epoch and account reports its outcome.
        var clickAccount = _accountGeneration.Capture();
        // Starts as Faulted so that a throw before the await completes is reported as Faulted,
        // with the exception text as detail.
        var refusal = SyncStartRefusal.Faulted;
        string? failureDetail = null;
        try
        {
            refusal = await TryStartSyncAsync(clickEpoch, clickAccount);
        }
        catch (Exception ex)
        {
            failureDetail = ex.GetType().Name + ": " + ex.Message;
            DiagLog.Fail("AGENT", "start", failureDetail, ex);
            Telemetry.CaptureError("\"Start syncing\" threw before the sync engine could start.", ex);
        }
        finally
        {
            // Clearing the gate lets a fast stop+start pair run. The epoch tells a superseded
            // attempt to leave visuals owned by the newer attempt completely alone.
            if (clickEpoch == Volatile.Read(ref _agentStartRequestEpoch)) _startClickInFlight = false;
        }
        // A superseded epoch or a changed account means this click reports nothing, not even a
        // refusal.
        if (clickEpoch != Volatile.Read(ref _agentStartRequestEpoch)
            || !_accountGeneration.IsCurrent(clickAccount))
        {
            return;
        }

        // RunningAgent is the success outcome; every other value is surfaced to the user.
        if (refusal != SyncStartRefusal.RunningAgent)
            ReportSyncStartRefused(refusal, failureDetail);
    }

    /// <summary>
    /// Paused folders are never marked; a folder already Syncing or Checking keeps its state.
    /// </summary>
    internal static bool ShouldMarkFolderCheckingOnStart(FolderSyncState currentState, bool isPaused)
    {
        return !isPaused
        && currentState is not (FolderSyncState.Syncing or FolderSyncState.Checking);
    }

    /// <summary>
    /// Waits for the pending device identity check and re-runs it for an explicit user action when
    /// its stored verdict needs revalidation. Returns false as soon as the action is no longer current.
    /// </summary>
    private async Task<bool> EnsureDeviceIdentityForUserActionAsync(
        Func<bool>? admissionCurrent = null)
    {
        // Admission is checked before and after the await, because the identity check can outlast
        // a stop or sign-out.
        if (admissionCurrent?.Invoke() == false)
        {
            return false;
        }
        var identityReady = _deviceIdentityReadyTask;
        if (identityReady is null)
        {
            // No identity check was ever started, so nothing blocks the action.
            return true;
        }

        var storedVerdictUsable = await identityReady;
        if (admissionCurrent?.Invoke() == false)
        {
            return false;
        }
        if (!SyncStartGate.ShouldRevalidateIdentity(storedVerdictUsable))
        {
            return true;
        }

        DiagLog.Step("AUTH",
            "re-running the device identity check for an explicit user action");
        // The stored task is replaced, so later callers await this rerun instead of the stale
        // verdict.
        _deviceIdentityReadyTask = EnsureUniqueLocalDeviceIdentityAsync();
        return await _deviceIdentityReadyTask;
    }

    private void ReportSyncStartRefused(SyncStartRefusal refusal, string? detail)
    {
        DiagLog.Fail("AGENT", "start", detail ?? refusal.ToString());
        // A blocked device identity has its own report; every other refusal becomes a log line and
        // a sync toast. All refusals reach telemetry under a per-refusal fingerprint.
        if (refusal == SyncStartRefusal.DeviceIdentityBlocked)
        {
            ReportDeviceIdentityBlocked();
        }
        else
        {
            var message = Loc.T(SyncStartGate.MessageKey(refusal));
            AppendUserLog(message);
            ShowToast(Loc.T("Main_ToastTitle_Sync"), message);
        }
        Telemetry.CaptureNotice(
            $"\"Start syncing\" did not start the sync engine ({refusal})."
                + (string.IsNullOrWhiteSpace(detail) ? string.Empty : " " + detail),
            "launcher-sync",
            SyncStartGate.Fingerprint(refusal));
    }




    /// <summary>
    /// Drops configured folders whose ids the server no longer lists and records their removal as
    /// pending. Returns true only when stale folders were found, marked and persisted; an empty
    /// server listing never removes anything.
    /// </summary>
    private async Task<bool> RemoveStaleConfiguredFoldersAsync(
        string apiServerUrl,
        string accessToken,
        Func<bool>? admissionCurrent = null)
    {
        if (admissionCurrent?.Invoke() == false)
        {
            return false;
        }
        var live = await LoadServerFoldersAsync(apiServerUrl, accessToken);
        if (admissionCurrent?.Invoke() == false)
        {
            return false;
        }
        // Ids are trimmed, blanks dropped, and compared case-sensitively.
        var liveServerFolderIds = live.Select(f => (f.FolderId ?? string.Empty).Trim())
            .Where(id => id.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        // Dangerous if no server folder was listed (a fresh login where the listing lagged, or the
        // server is still replaying replicated rows): an empty or unrelated listing must never ERASE
        // configured folders.
        if (liveServerFolderIds.Count == 0)
            return false;
        var (keepFolders, staleFolders) = SplitConfiguredFoldersByLiveServerIds(_folders, liveServerFolderIds);
        if (staleFolders.Count == 0)
        {
            return false;
        }

        // All stale folders are logged before any is marked pending.
        foreach (var stale in staleFolders)
        {
            AppendUserLog($"Skipped stale synced folder '{stale.DisplayName}' ({stale.LocalPath}) — it no longer exists on this account. Add it again to create a fresh relay folder.");
        }
        // The folder list only changes once every stale removal is marked pending.
        foreach (var stale in staleFolders)
        {
            // The first failed mark aborts with _folders unchanged. Folders marked before it stay
            // marked pending.
            if (!_folderRemovalPersistence.MarkPending(stale.FolderId))
            {
                ReportFolderRemovalIntentPersistenceFailure(stale.FolderId);
                return false;
            }
        }
        // The in-memory list and view models change before the pending removals are persisted.
        _folders = keepFolders;
        RefreshFolderViewModels();
        await PersistPendingFolderRemovalsOnUiThreadAsync();
        return true;
    }

    /// <summary>
    /// A null folder sequence yields two empty lists, and an empty live set keeps every folder. A
    /// folder with a blank id is stale whenever the live set is non-empty. Example: live {a, b}
    /// with folders a, c and a blank id keeps a and marks c and the blank one stale.
    /// </summary>
    internal static (List<FolderEntry> ConfirmedServerFolders, List<FolderEntry> StaleFolders)
        SplitConfiguredFoldersByLiveServerIds(
            IEnumerable<FolderEntry> folders,
            IReadOnlySet<string> liveFolderIds)
    {
        var keepFolders = new List<FolderEntry>();
        var staleFolders = new List<FolderEntry>();
        if (folders is null)
        {
            return (keepFolders, staleFolders);
        }

        // Every failure mode of the server-folder listing — unreachable relay, deferred or
        // in-flight app login, revoked token, unrelated account — leaves the live id set EMPTY.
        // Only a positively covering set may let this deleter forget a configured folder.
        if (liveFolderIds.Count == 0)
        {
            keepFolders.AddRange(folders);
            return (keepFolders, staleFolders);
        }
        foreach (var folder in folders)
        {
            var folderId = (folder.FolderId ?? string.Empty).Trim();
            if (folderId.Length > 0 && liveFolderIds.Contains(folderId))
            {
                keepFolders.Add(folder);
            }
            else
            {
                staleFolders.Add(folder);
            }
        }
        return (keepFolders, staleFolders);
    }








    private bool SeedFoldersWithSession(AgentAuthSessionFile session) =>
        SeedFoldersWithSession(session.AccessToken, session.AccessTokenExpiresAtUtc,
            session.RefreshToken, session.RefreshTokenExpiresAtUtc, session.DeviceId,
            session.ServerUrl);

    /// <summary>
    /// Always captures fresh inputs over all of _folders, with account-link rehoming off.
    /// </summary>
    private bool SeedFoldersWithSession(
        string accessToken, DateTimeOffset accessTokenExpiresAtUtc,
        string refreshToken, DateTimeOffset refreshTokenExpiresAtUtc, string deviceId,
        string? serverUrl = null) =>
        SeedFoldersWithSession(accessToken, accessTokenExpiresAtUtc, refreshToken, refreshTokenExpiresAtUtc,
            deviceId, false, null, serverUrl, null, null);

    /// <summary>
    /// Uses already captured inputs, so no UI-thread capture happens here.
    /// </summary>
    private bool SeedFoldersWithSession(AgentAuthSessionFile session, SessionSeedInputs inputs) =>
        SeedFoldersWithSession(session.AccessToken, session.AccessTokenExpiresAtUtc,
            session.RefreshToken, session.RefreshTokenExpiresAtUtc, session.DeviceId,
            false, null, session.ServerUrl, null, inputs);

    private bool SeedFoldersWithSession(
        string accessToken, DateTimeOffset accessTokenExpiresAtUtc,
        string refreshToken, DateTimeOffset refreshTokenExpiresAtUtc, string deviceId,
        bool allowAccountLinkRehome, IReadOnlySet<string>? accountLinkRehomeFolderIds = null,
        string? serverUrl = null, IReadOnlyList<FolderEntry>? scope = null,
        SessionSeedInputs? inputs = null)
    {
        // Folder state is read on the UI thread; without an answer there is no seed.
        var captured = inputs ?? CaptureSessionSeedInputs(scope);
        // A null capture means the UI thread did not answer, and no folder is seeded.
        if (captured is null)
        {
            DiagLog.Warn("AUTH", "folder session seed skipped: the UI thread did not answer for the folder list");
            return false;
        }
        return SeedFoldersWithSession(
            accessToken, accessTokenExpiresAtUtc, refreshToken, refreshTokenExpiresAtUtc, deviceId,
            allowAccountLinkRehome, accountLinkRehomeFolderIds, serverUrl,
            captured.Folders, captured.VerifiedUserId, captured.KnownLiveServerFolderIds,
            captured.RefusedOrRebindingFolderIds, dispatchUiCallbacks: true);
    }

    internal System.Action<bool>? SessionSeedCaptureObserverForTests { get; set; }

    private SessionSeedInputs? CaptureSessionSeedInputs(IReadOnlyList<FolderEntry>? scope = null)
    {
        // Off the UI thread the capture is marshalled and waited on for up to 10 seconds. Closing,
        // a timeout or any exception yields null.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            if (_isClosing) return null;
            try
            {
                var read = Dispatcher.UIThread.InvokeAsync(() => CaptureSessionSeedInputs(scope)).GetTask();
                return read.Wait(TimeSpan.FromSeconds(10))
                    ? read.Result : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
        // ToArray and the new HashSet give the seed a copy that later changes to these collections
        // do not affect.
        return new SessionSeedInputs(
            (scope ?? _folders).ToArray(),
            _verifiedUserId,
            new HashSet<string>(_knownLiveServerFolderIds, StringComparer.Ordinal),
            CaptureSessionSeedRefusedFolderIds());
    }

    private HashSet<string> CaptureSessionSeedRefusedFolderIds()
    {
        // Reports whether the capture is running on the UI thread.
        SessionSeedCaptureObserverForTests?.Invoke(Dispatcher.UIThread.CheckAccess());
        // Unlike the live server id set, refused or rebinding ids match case-insensitively.
        return _folders
            .Where(folder => HasRootBindingRefusal(folder.FolderId)
                             || _pendingFolderRebinds.Contains(folder.FolderId))
            .Select(folder => folder.FolderId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    internal static bool ShouldSkipSessionSeed(
        FolderEntry folder,
        IReadOnlySet<string> refusedOrRebindingFolderIds) =>
        // Paused, locally-ended, and refused or rebinding folders are never seeded.
        folder.Paused
        || folder.AccessRemovalReason != FolderAccessRemovalReason.None
        || refusedOrRebindingFolderIds.Contains(folder.FolderId);
}
}
