/*
 * Keeps the Home sync status line and its attention action in step with the per-folder agent
 * state. Folder events, such as an agent exiting or a key wait ending, clear or repaint per-folder
 * state. RefreshStructuredSyncStatus then builds one observation per folder view model, and
 * ProjectHomeSyncStatus reduces those observations to a state/detail token plus an optional
 * attention target. UpdateSyncStatus stores the result in the _lastSync fields, and
 * RenderSyncStatusLine paints it. Rendering gives precedence to identity or session problems, then
 * to server unreachability, and only then to the stored summary. AcceptStatusEnvelope decides
 * whether a new agent status report replaces the previous one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    /// <summary>
    /// The lambdas read role, pause and running state each time they are invoked, not when the
    /// context is built, so the context sees later changes. _verifiedUserId is passed twice: once
    /// as a value captured now and once as a lambda that reads the field later. With no runner, the
    /// pause and running lambdas yield false.
    /// </summary>
    internal VellaTor.Launcher.Cross.FolderVersions.FolderVersionsContext BuildFolderVersionsContext(
        string folderId, string localPath, string displayName)
    {
        return new VellaTor.Launcher.Cross.FolderVersions.FolderVersionsContext(
            localPath,
            displayName,
            folderId,
            _verifiedUserId,
            VellaTor.Launcher.Cross.Services.FolderRunnerService.GetFolderRoleHandoffPath(folderId),
            () => VellaTor.Launcher.Cross.Models.ContactFolderVocabulary.ParseRole(ReadAuthoritativeFolderRole(folderId)),
            () => _folderRunner?.IsPaused(folderId) == true,
            () => _folderRunner?.IsRunningFor(folderId) == true,
            VellaTor.Launcher.Cross.FolderVersions.VersionRevertDrain.RunAgentProcessAsync,
            () => _verifiedUserId);
    }

    private void CloseConflictsReportClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => ConflictsReportOverlay.IsVisible = false;

    // Stores the latest summary and attention target, then re-renders the Home line.
    private void UpdateSyncStatus(string state, string details,
        SyncAttentionTarget? attention = null)
    {
        // RenderSyncStatusLine reads only these stored fields, so other callers such as
        // SetFirstRunSetupActive can repaint the line without a new summary.
        _lastSyncState = state;
        _lastSyncDetails = details;
        _lastSyncAttentionTarget = attention;
        RenderSyncStatusLine();
    }

    // Rebuilds the Home summary from one structured observation per folder.
    private void RefreshStructuredSyncStatus()
    {
        // While sync is stopping, no new summary is built and the previous Home line stays as
        // painted.
        if (_syncStopping)
            return;

        var now = DateTimeOffset.UtcNow;
        // A folder missing from the status dictionaries gets a null report and a default
        // timestamp. A user stop marks every folder as paused. NotStartableHere is only evaluated
        // when no agent is running for that folder.
        var observations = _folderViewModels.Select(vm => new StructuredFolderStatusObservation(
            vm.FolderId,
            _folderRunner.IsRunningFor(vm.FolderId),
            _lastStatusByFolder.GetValueOrDefault(vm.FolderId),
            _lastStatusReceivedUtcByFolder.GetValueOrDefault(vm.FolderId),
            _syncStoppedByUser || vm.IsPaused,
            !_folderRunner.IsRunningFor(vm.FolderId) && IsFolderNotStartableHere(vm),
            vm.StatusDiagnosis?.Code == "folder.agent_not_running",
            vm.SyncState == FolderSyncState.NotSyncedHere ||
                IsFolderExcludedFromThisDevice(vm.FolderId))).ToList();
        // One timestamp is taken for the whole pass, so every folder's freshness is judged against
        // the same moment.
        var projection = ProjectHomeSyncStatus(_folderViewModels, observations, now);
        UpdateSyncStatus(projection.Status.State, projection.Status.Details, projection.Attention);
    }

    private bool IsFolderNotStartableHere(FolderViewModel vm)
    {
        // The row-level blocks are checked before the configured folder list is searched, so they
        // decide without a lookup.
        if (vm.SyncState is FolderSyncState.NotThisDevice or FolderSyncState.NotSyncedHere
            || vm.IsRootOverlapBlocked
            || _folderRunner.IsAccessParked(vm.FolderId)
            || IsFolderExcludedFromThisDevice(vm.FolderId))
            return true;
        // The lookup here ignores case. A view model with no matching configured folder counts as
        // not startable.
        var folder = _folders.FirstOrDefault(f => string.Equals(f.FolderId, vm.FolderId, StringComparison.OrdinalIgnoreCase));
        return folder is null || folder.RootMissingParked || folder.AccessRemovalReason != FolderAccessRemovalReason.None;
    }

    /// <summary>
    /// Drops the folder's structured status. Per-folder bookkeeping such as
    /// held changes, root-binding refusals and key-offer watches is only
    /// discarded once the folder is no longer configured.
    /// </summary>
    private void InvalidateStructuredFolderStatus(string folderId)
    {
        // The per-run status is dropped unconditionally, so the next projection treats this folder
        // as having no report.
        _folderScans.Remove(folderId);
        InvalidateSyncCheckProof(folderId);
        _structuredFolders.Remove(folderId);
        _lastStatusByFolder.Remove(folderId);
        _agentUiStatusOrderingBeforeGap.Remove(folderId);
        // A folder that is still configured, for example one being restarted, keeps its held
        // changes, refusals and key-offer watch. These are discarded only after the folder has
        // left the configured list.
        if (!IsFolderConfigured(folderId))
        {
            _heldLocalChangesByFolder.Remove(folderId);
            _rootBindingRefusals.Remove(folderId);
            _rootBindingRetiredRefusalRuns.Remove(folderId);
            _folderKeyOfferWatch.Clear(folderId);
            _agentUiRuns.Forget(folderId);
        }
        _statusEnvelopeStateByFolder.Remove(folderId);
        _lastFolderRowKindByFolder.Remove(folderId);
        _lastLegacyStatusByFolder.Remove(folderId);
        _lastStatusReceivedUtcByFolder.Remove(folderId);
    }

    private bool IsFolderConfigured(string folderId)
        => _folders.Any(folder =>
            string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase));

    private void HandleFolderProcessExited(string folderId, bool replacementIsRunning)
    {
        // The sync-check proof is dropped even when a replacement agent is already running. The
        // structured status is kept in that case, because the new agent will report on its own.
        InvalidateSyncCheckProof(folderId);
        if (!replacementIsRunning)
        {
            _telemetry.NoteFolderIdle(folderId);
            // An exited agent is no proof of connectivity: clear its structured
            // status and let the Home summary re-resolve from the remaining folders.
            InvalidateStructuredFolderStatus(folderId);
            // This runs after the invalidation, so the projection no longer sees the exited
            // agent's report.
            RefreshStructuredSyncStatus();
            // Do not wait for the next heartbeat to show that the folder stopped.
            PaintFolderRowAfterUnexpectedAgentExit(folderId);
        }
        // A rearm is queued in both cases, whether or not a replacement is running.
        QueueFolderAgentRearm(folderId);
    }

    private void PaintFolderRowAfterUnexpectedAgentExit(string folderId)
    {
        // A closing window or a user stop keeps the current rows. An exit in those states is
        // expected, not a fault to paint.
        if (_isClosing || _syncStoppedByUser)
            return;
        var folder = _folderViewModels.FirstOrDefault(f => f.FolderId == folderId);
        if (folder is null || folder.IsPaused)
            return;
        // Keep fault states visible instead of replacing them with the generic
        // agent-not-running row; a key-wait error row is not such a fault.
        bool keepsFaultState = folder.SyncState == FolderSyncState.Error && !IsFolderKeyWaitRow(folder)
            || folder.SyncState is FolderSyncState.NotSyncedHere or FolderSyncState.NotThisDevice
                or FolderSyncState.StorageFull or FolderSyncState.DiskError;
        if (keepsFaultState)
            return;
        var hydrated = _folders.FirstOrDefault(f =>
            string.Equals(f.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        // A folder parked because its root is missing keeps that row rather than switching to
        // agent-not-running.
        if (hydrated?.RootMissingParked == true)
            return;
        ApplyFolderState(folder, FolderSyncState.AgentNotRunning);
    }

    // A row waiting for the folder key is identified by its diagnosis code.
    private static bool IsFolderKeyWaitRow(FolderViewModel vm)
        => vm.StatusDiagnosis?.Code == "folder.key_unavailable";

    // Clear the key-offer watch and, if one was active, repaint the row.
    private void EndFolderKeyWait(string folderId)
    {
        if (_folderKeyOfferWatch.Clear(folderId))
            RepaintFolderRowAfterKeyWaitEnded(folderId);
    }

    private void RepaintFolderRowAfterKeyWaitEnded(string folderId)
    {
        // Calls from other threads re-post themselves, so the rest of the method always runs on
        // the UI thread. The repaint therefore happens later, not before this call returns.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => RepaintFolderRowAfterKeyWaitEnded(folderId));
            return;
        }
        if (_isClosing || _syncStoppedByUser)
            return;
        var folder = _folderViewModels.FirstOrDefault(f => f.FolderId == folderId);
        // Only rows still showing the key-wait diagnosis are repainted. A row that a newer report
        // has already replaced is left alone.
        if (folder is null || folder.IsPaused || !IsFolderKeyWaitRow(folder))
            return;
        // A running agent with a retained report repaints from that report;
        // otherwise the row falls back to agent-not-running.
        if (_folderRunner.IsRunningFor(folderId)
            && _lastStatusByFolder.TryGetValue(folderId, out var report))
            ApplyFolderStatusReport(report, false, false);
        else
            ApplyFolderState(folder, FolderSyncState.AgentNotRunning);
        // The Home summary is rebuilt after the row changes, so a cleared key wait can also clear
        // Home's attention.
        RefreshStructuredSyncStatus();
    }

    /// <summary>
    /// The setup flag stops counting once the user has signed out deliberately.
    /// </summary>
    private bool IsFirstRunSetupActive => _firstRunSetupActive && !_signedOutDeliberately;

    private void SetFirstRunSetupActive(bool active)
    {
        // An unchanged value returns early, so repeated calls cause no repaint.
        if (_firstRunSetupActive == active)
            return;
        _firstRunSetupActive = active;
        // The flag is still recorded while closing, but the UI is no longer touched.
        if (_isClosing)
            return;
        RenderSyncStatusLine();
        UpdateConnectionBadge();
    }

    /// <summary>
    /// The order of checks sets the precedence. Transient identity blocking reads as server
    /// unreachable: identityBlocked=true and identityBlockTransient=true returns the unreachable
    /// key. First-run setup outranks the signed-out banner unless the session-expired banner is
    /// visible. So firstRun=true with sessionExpired=true and neither signed-out flag falls through
    /// to the session-expired key. If signed-out is also set, the signed-out key wins.
    /// </summary>
    internal static string ResolveUnavailableSyncLineKey(
        bool identityBlocked,
        bool signedOutBannerVisible,
        bool accountSessionAbsent,
        bool sessionExpiredVisible,
        bool firstRunSetupActive,
        bool identityBlockTransient = false)
    {
        if (identityBlocked && identityBlockTransient)
            return "Devices_Coherence_ServerUnreachable";
        if (identityBlocked)
            return "Devices_Coherence_IdentityBlocked";
        if (firstRunSetupActive && !sessionExpiredVisible)
            return "Main_SyncDetail_SettingUp";
        if (signedOutBannerVisible || accountSessionAbsent)
            return "Dash_Attention_SignedOut";
        if (sessionExpiredVisible)
            return "Main_SessionExpiredBanner";
        return "Main_SyncDetail_Unknown";
    }

    private void RenderSyncStatusLine()
    {
        // The public IP is refreshed first, regardless of which branch below paints the line.
        RenderPublicIp();
        // A known identity/session problem owns the Home line before the
        // regular status is rendered.
        if (this.IsSyncUiUnavailable)
        {
            var unavailableKey = ResolveUnavailableSyncLineKey(
                IsDeviceIdentityBlocked,
                SignedOutBanner.IsVisible,
                AccountSessionForUi == false,
                SessionExpiredBanner.IsVisible,
                IsFirstRunSetupActive,
                IsDeviceIdentityBlockTransient);
            // The anonymous-session banner variants replace the generic expired key, so the Home
            // line uses the same key as the banner.
            if (unavailableKey == "Main_SessionExpiredBanner"
                && _sessionExpiredBannerKey is "Main_AnonymousSessionEndedBanner"
                    or "Main_AnonymousSessionEndedFoldersBanner")
                unavailableKey = _sessionExpiredBannerKey;
            SyncStatusTextBlock.Text = Loc.T(unavailableKey);
            // No attention action is offered while sync UI is unavailable.
            SetSyncAttentionAction(null);
            return;
        }

        var serverUnreachableKey = ResolveServerUnreachableSyncLineKey(
            CurrentDeviceServerUnreachable());
        if (serverUnreachableKey is not null)
        {
            // Latency is passed as null here, so the unreachable line never shows a relay latency.
            // The stored attention target is still shown.
            SyncStatusTextBlock.Text = FormatSyncStatusLine(
                Loc.T(serverUnreachableKey), null, _lastSyncAttentionTarget);
            SetSyncAttentionAction(_lastSyncAttentionTarget);
            return;
        }

        // State and detail tokens are turned into text separately, then joined, then decorated
        // with latency and attention.
        var state = ResolveSyncStateText(_lastSyncState);
        var detail = ResolveSyncDetailText(_lastSyncDetails);
        var core = FormatSyncStatusCore(state, detail);
        SyncStatusTextBlock.Text = FormatSyncStatusLine(
            core, _lastRelayLatencyMs, _lastSyncAttentionTarget);
        SetSyncAttentionAction(_lastSyncAttentionTarget);
    }

    /// <summary>
    /// When this computer cannot reach the server, the Home line shows only
    /// that. Returns null when the device is reachable.
    /// </summary>
    internal static string? ResolveServerUnreachableSyncLineKey(bool serverUnreachable)
    {
        return serverUnreachable
            ? "Devices_Coherence_ServerUnreachable"
            : null;
    }

    /// <summary>
    /// Attention comes from up to four sources, each tried only while attention is still null.
    /// First, a summary whose detail is retrying or disk-full uses per-report selection. Second, a
    /// refused root binding returns at once. Third, come not-startable folders with an Attention
    /// diagnosis. Fourth, while retrying, come agents diagnosed as not running.
    /// </summary>
    internal static HomeSyncStatusProjection ProjectHomeSyncStatus(
        IEnumerable<FolderViewModel> folders,
        IReadOnlyCollection<StructuredFolderStatusObservation> observations,
        DateTimeOffset nowUtc)
    {
        // The folders are materialised once for the repeated scans below.
        var folderList = folders.ToList();
        var status = StructuredSyncStatusProjection.FromObservations(observations, nowUtc);
        // An "applied" summary becomes pending/running while any row is still checking, syncing or
        // in a version transition. The Home line then does not claim completion ahead of the rows.
        if (string.Equals(status.State, "applied", StringComparison.Ordinal)
            && folderList.Any(folder => folder.SyncState is FolderSyncState.Checking
                or FolderSyncState.Syncing or FolderSyncState.VersionTransition))
        {
            status = new StructuredSyncStatusToken("pending", "running");
        }
        // A disk-full summary only looks for attention among storage-full reports.
        var causeFilter = string.Equals(status.Details, "disk-full", StringComparison.Ordinal)
            ? SyncCause.StorageFull
            : (SyncCause?)null;
        // Only the retrying and disk-full details look for a per-report attention target.
        var attention = status.Details is "retrying" or "disk-full"
            ? SelectSyncAttentionTarget(folders, observations, nowUtc, causeFilter)
            : null;
        // A refused root binding becomes Home's attention when nothing else claims it.
        var rootBindingRefused = folderList.FirstOrDefault(folder =>
            folder.StatusDiagnosis?.Code == "folder.root_binding_refused"
            && folder.SyncState == FolderSyncState.Error);
        // This branch also replaces the status token with pending/retrying, even when the summary
        // was applied. Its target has a count of 1 and no folder id list.
        if (attention is null && rootBindingRefused is not null)
        {
            var reason = rootBindingRefused.StatusDiagnosis!.HomeReason
                        ?? rootBindingRefused.StatusDiagnosis.WhatHappened;
            return new HomeSyncStatusProjection(
                new StructuredSyncStatusToken("pending", "retrying"),
                new SyncAttentionTarget(
                    rootBindingRefused.FolderId,
                    rootBindingRefused.DisplayName,
                    reason,
                    $"{rootBindingRefused.DisplayName}: {reason}",
                    1,
                    null));
        }
        // Folders that cannot start here and carry an attention diagnosis.
        if (attention is null)
        {
            // Both sets compare ids ordinally, matching the ordinal id comparison in the ordering
            // below.
            var notStartable = observations.Where(observation => observation.NotStartableHere)
                                           .Select(observation => observation.FolderId)
                                           .ToHashSet(StringComparer.Ordinal);
            var scopeExcluded = observations.Where(observation => observation.NotSyncedHere)
                                            .Select(observation => observation.FolderId)
                                            .ToHashSet(StringComparer.Ordinal);
            // Voluntary leaves never count. Agent-not-running rows are skipped for folders not
            // synced here, since no agent is expected there. Sorting by display name ignoring
            // case, then by id, makes the first entry stable. For example, "beta" and "Alpha"
            // yield Alpha first.
            var affected = folderList
                .Where(folder => notStartable.Contains(folder.FolderId)
                               && folder.StatusDiagnosis is
                               {
                                   Severity: FolderStatusSeverity.Attention
                               } diagnosis
                               && diagnosis.Code != "folder.voluntary_leave"
                               && (diagnosis.Code != "folder.agent_not_running"
                                   || !scopeExcluded.Contains(folder.FolderId)))
                .OrderBy(folder => folder.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(folder => folder.FolderId, StringComparer.Ordinal)
                .ToList();
            if (affected.Count > 0)
            {
                var first = affected[0];
                // A blank display name falls back to the folder id.
                var name = string.IsNullOrWhiteSpace(first.DisplayName) ? first.FolderId : first.DisplayName;
                var reason = first.StatusDiagnosis!.HomeReason ?? first.StatusDiagnosis.Headline;
                // One folder gives "Name: reason". Two or more give the localized count text, for
                // example with the count 3.
                var summary = affected.Count == 1
                    ? $"{name}: {reason}"
                    : Loc.TF("Home_Attention_FoldersNeedAttention", affected.Count);
                attention = new SyncAttentionTarget(
                    first.FolderId, name, reason, summary, affected.Count,
                    affected.Select(folder => folder.FolderId).ToArray());
            }
        }
        // While retrying, folders whose agent is known not to be running,
        // without being stopped deliberately or unable to start here.
        if (attention is null && status.Details is "retrying")
        {
            // Paused and not-startable folders are excluded, so only agents expected to run but
            // not running remain.
            var nonrunning = observations
                .Where(observation => observation.AgentNotRunningDiagnosed && !observation.AgentRunning
                                    && !observation.Paused
                                    && !observation.NotStartableHere)
                .Select(observation => observation.FolderId)
                .ToHashSet(StringComparer.Ordinal);
            // The row's own diagnosis must also still say agent-not-running, so a row already
            // repainted by a newer report is not listed.
            var neverStarted = folderList
                .Where(folder => nonrunning.Contains(folder.FolderId)
                               && folder.StatusDiagnosis?.Code == "folder.agent_not_running")
                .OrderBy(folder => folder.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(folder => folder.FolderId, StringComparer.Ordinal)
                .ToList();
            if (neverStarted.Count > 0)
            {
                var first = neverStarted[0];
                var reason = first.StatusDiagnosis!.HomeReason ?? first.StatusDiagnosis.Headline;
                var summary = neverStarted.Count == 1
                    ? $"{first.DisplayName}: {reason}"
                    : Loc.TF("Home_Attention_FoldersNeedAttention", neverStarted.Count);
                attention = new SyncAttentionTarget(
                    first.FolderId, first.DisplayName, reason, summary, neverStarted.Count,
                    neverStarted.Select(folder => folder.FolderId).ToArray());
            }
        }
        // When none of the sources apply, attention stays null and only the status token is
        // returned.
        return new HomeSyncStatusProjection(status, attention);
    }

    internal static SyncAttentionTarget? SelectSyncAttentionTarget(
        IEnumerable<FolderViewModel> folders,
        IReadOnlyCollection<StructuredFolderStatusObservation> observations,
        DateTimeOffset nowUtc,
        SyncCause? requiredCause = null)
    {
        // Blank ids are skipped. For duplicate ids the later view model wins.
        var byId = new Dictionary<string, FolderViewModel>(StringComparer.Ordinal);
        foreach (var folder in folders)
        {
            if (!string.IsNullOrWhiteSpace(folder.FolderId))
                byId[folder.FolderId] = folder;
        }
        var candidates = new List<(SyncAttentionTarget Target, SyncCause Cause)>();
        SyncAttentionTarget? highest = null;
        SyncCause highestCause = SyncCause.None;
        foreach (var observation in observations)
        {
            // Only a running agent with a fresh report can raise attention.
            if (!observation.AgentRunning
                || observation.Report is null
                || !FolderPresentationReducer.IsStatusReportFresh(observation.ReceivedAtUtc, nowUtc)
                || !byId.TryGetValue(observation.FolderId, out var folder))
                continue;

            // Reports are normalised before any cause or phase comparison below.
            var report = SyncStatusInvariant.Normalize(observation.Report);
            // The filter compares the normalised cause itself. Under a StorageFull filter, a
            // report with no cause is skipped even when it is in conflict.
            if (requiredCause is { } causeFilter && report.Cause != causeFilter)
                continue;
            // A report with no cause is judged as a version transition for priority, and for
            // eligibility unless it is in conflict or has pending conflict decisions.
            var projectedCause = report.Cause != SyncCause.None
                ? report.Cause
                : SyncCause.VersionTransition;
            // A no-cause report that is in conflict, or that has pending conflict decisions,
            // bypasses the eligibility and blocking checks.
            var noCauseConflict = report.Cause == SyncCause.None
                && (report.Phase == SyncPhase.Conflict || report.ConflictDecisionsRequired > 0);
            if (!noCauseConflict
                && (!IsAutomaticAttentionEligible(report, projectedCause)
                    || !SyncCausePriority.IsBlocking(projectedCause)))
                continue;
            // Every other no-cause report is dropped here. The VersionTransition projection
            // therefore matters only for priority. Example: Cause None with Phase Conflict is
            // projected as VersionTransition and kept.
            if (report.Cause == SyncCause.None
                && report.Phase != SyncPhase.Conflict
                && report.ConflictDecisionsRequired <= 0)
                continue;
            // The reason is taken from the diagnosis HomeReason, then AttentionReason, then the
            // unflattened status text, using the first one that is not blank.
            var reason = string.IsNullOrWhiteSpace(folder.StatusDiagnosis?.HomeReason)
                ? string.IsNullOrWhiteSpace(folder.AttentionReason)
                    ? folder.UnflattenedStatusText
                    : folder.AttentionReason
                : folder.StatusDiagnosis.HomeReason;
            // A candidate with no readable reason is skipped entirely.
            if (string.IsNullOrWhiteSpace(reason))
                continue;
            // Summary, count and ids are left empty here and filled in after every candidate has
            // been seen.
            var target = new SyncAttentionTarget(
                folder.FolderId,
                string.IsNullOrWhiteSpace(folder.DisplayName) ? folder.FolderId : folder.DisplayName,
                reason,
                string.Empty,
                0,
                null);
            candidates.Add((target, projectedCause));
            // The target is replaced only when SelectPrimary prefers the new cause. Ties keep the
            // earlier candidate, so observation order breaks ties.
            if (highest is null
                || SyncCausePriority.SelectPrimary(highestCause, projectedCause) != highestCause)
            {
                highestCause = projectedCause;
                highest = target;
            }
        }

        if (highest is null)
            return null;

        // The summary covers every candidate, not only the highest one. It is sorted by name
        // ignoring case, then by id. Example: two candidates give "Docs: reason A; Photos: reason
        // B" with count 2.
        var affectedFolders = candidates
            .Select(candidate => candidate.Target)
            .OrderBy(candidate => candidate.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(candidate => candidate.FolderId, StringComparer.Ordinal)
            .ToList();
        // The folder, name and reason come from the highest-priority cause, while the summary,
        // count and ids describe all candidates.
        var selected = highest.Value with
        {
        Summary = string.Join("; ", affectedFolders.Select(
            candidate => $"{candidate.DisplayName}: {candidate.Reason}")),
        AffectedFolderCount = affectedFolders.Count,
        FolderIds = affectedFolders.Select(candidate => candidate.FolderId).ToArray(),
        };
        return selected;
    }

    /// <summary>
    /// Automatic attention predicate for one resolved agent status. A restart
    /// requirement only counts with stale committed provider evidence; a few
    /// pending or deliberate causes never make the device's status red.
    /// </summary>
    internal static bool IsAutomaticAttentionEligible(
        SyncStatusReport report,
        SyncCause candidateCause)
        => candidateCause switch
        {
            SyncCause.RestartRequired => report.DonorEvidence
                == DonorWaitEvidence.CommittedProviderProjectionStale,
            SyncCause.ContentKeyUnavailable
                or SyncCause.OriginProviderUnavailable
                or SyncCause.LocalDownloadSuspended
                or SyncCause.VersionTransition
                or SyncCause.ReconnectingExplicit
                => false,
            _ => true
        };

    // Decides whether an incoming status envelope supersedes the previous one.
    internal static bool AcceptStatusEnvelope(SyncStatusReport incoming, SyncStatusReport? previous)
    {
        // Envelopes without an agent instance or sequence cannot be ordered
        // and are accepted as before.
        if (string.IsNullOrWhiteSpace(incoming.AgentInstanceId) || incoming.ReportSequence <= 0)
            return true;
        // A previous report that cannot be ordered is always replaced by an orderable one.
        if (previous is null
            || string.IsNullOrWhiteSpace(previous.AgentInstanceId)
            || previous.ReportSequence <= 0)
            return true;
        // The assignment generation is compared first. A report from an older generation is
        // rejected whatever its sequence.
        if (incoming.AssignmentGeneration < previous.AssignmentGeneration)
            return false;
        if (incoming.AssignmentGeneration > previous.AssignmentGeneration)
            return true;
        // A different agent instance in the same generation is accepted, since a new instance
        // starts its own numbering. Example: previous A seq 10 and incoming B seq 1 is accepted.
        if (!string.Equals(incoming.AgentInstanceId, previous.AgentInstanceId, StringComparison.Ordinal))
            return true;
        // For the same instance and generation, only a strictly higher sequence wins. Previous seq
        // 10 with incoming seq 10 or 9 is rejected.
        return incoming.ReportSequence > previous.ReportSequence;
    }
}
