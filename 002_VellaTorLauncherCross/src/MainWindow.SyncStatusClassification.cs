/*
 * Answers per-folder status questions from subscription snapshots and peer presence, and records
 * which coverage gaps are shown as waits. It reconciles folder rows after an account merge retires
 * guest folder ids: a pure planner decides whether to rebind or drop each row, then an executor
 * carries out the plan, checking isCurrent between steps. It also checks whether folder roots are
 * locally empty. It turns root-binding result lines from a sync pass into a per-folder refusal
 * that is keyed to the root path it was recorded for.
 */
namespace VellaTor.Launcher.Cross;

using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

public partial class MainWindow
{
    /// <summary>
    /// Without a snapshot this is false. Otherwise it needs at least one enabled peer, other than
    /// this device, that supports full folder sync and whose presence label is "UNKNOWN". Device
    /// ids are compared case-insensitively.
    /// </summary>
    private bool HasUnknownRequiredPeer(string folderId, DateTimeOffset now)
        => _folderSubscriptionSnapshots.TryGetValue(folderId, out var subscriptions)
            && subscriptions.Devices.Any(device => device.Enabled
                && device.SupportsFullFolderSync
                && !string.Equals(device.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase)
                && PresenceFor(device.DeviceId, now).Label == "UNKNOWN");

    // Enabled peer device ids currently online — the coverage question's
    // "participants likely to sync" set, per folder.
    private IReadOnlySet<string> OnlineFolderPeerIds(string folderId, DateTimeOffset now)
    {
        // With no snapshot the result is an empty set, using the same case-insensitive comparer as
        // a filled one.
        if (!_folderSubscriptionSnapshots.TryGetValue(folderId, out var subscriptions))
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return subscriptions.Devices
            .Where(device => device.Enabled
                && !string.Equals(device.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase)
                && PresenceFor(device.DeviceId, now).Online)
            .Select(device => device.DeviceId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    // Records, per folder, whether this report's incomplete coverage is a wait.
    private bool NoteCoverageWait(SyncStatusReport report)
    {
        bool wait = report.FleetCoverageIncomplete && CoverageGapIsWait(report);
        // A complete-coverage report stores false, so each report overwrites the folder's previous
        // entry.
        _coverageWaitShownByFolder[report.FolderId] = wait;
        return wait;
    }

    /// <summary>
    /// Presence is judged as of the moment of the call.
    /// </summary>
    private bool CoverageGapIsWait(SyncStatusReport report)
        => FolderStatusDiagnosisProjector.CoverageGapIsWait(
            OnlineFolderPeerIds(report.FolderId, DateTimeOffset.UtcNow), report);

    // Plans the rebind of retired (duplicate) guest folder ids named by the
    // account merge: only rows mapped here are candidates. A guest row whose
    // target account folder is already mapped here, or already claimed by an
    // earlier planned rebind, is dropped; otherwise the row is rebound in
    // place to the account folder id.
    internal static IReadOnlyList<(FolderEntry Stale, Core.Auth.RetiredFolderMapping Mapping, RetiredFolderRebindAction Action)>
        PlanRetiredFolderRebinds(
            IReadOnlyList<FolderEntry> folders,
            IReadOnlyList<Core.Auth.RetiredFolderMapping> retired)
    {
        var plans = new List<(FolderEntry Stale, Core.Auth.RetiredFolderMapping Mapping, RetiredFolderRebindAction Action)>();
        // A null retired list yields an empty plan, and a mapping for a guest id that is not
        // mapped here adds no entry.
        foreach (var mapping in retired ?? Array.Empty<Core.Auth.RetiredFolderMapping>())
        {
            var stale = folders.FirstOrDefault(f =>
                string.Equals(f.FolderId, mapping.FolderId, StringComparison.Ordinal));
            if (stale is null) continue;
            bool targetAlreadyMapped = folders.Any(f =>
                string.Equals(f.FolderId, mapping.ReplacedByFolderId, StringComparison.Ordinal));
            // Example: retired g1→A and g2→A with A unmapped; g1 is planned Rebind, so g2 finds A
            // claimed and becomes DropStaleRow.
            bool rebindClaimedEarlier = plans.Any(p =>
                p.Action == RetiredFolderRebindAction.Rebind &&
                string.Equals(p.Mapping.ReplacedByFolderId, mapping.ReplacedByFolderId, StringComparison.Ordinal));
            plans.Add((stale, mapping, targetAlreadyMapped || rebindClaimedEarlier
                ? RetiredFolderRebindAction.DropStaleRow
                : RetiredFolderRebindAction.Rebind));
        }
        return plans;
    }

    // Ids of the folders whose root is locally absent or empty; null when none.
    internal static IReadOnlyList<string> LocallyEmptyFolderIds(
        IEnumerable<FolderEntry> folders, Func<string, bool> isEmpty)
    {
        // Rows with a blank id or path are skipped before isEmpty is called, and repeated ids are
        // collapsed ordinally.
        var ids = folders
            .Where(f => !string.IsNullOrWhiteSpace(f.FolderId)
                && !string.IsNullOrWhiteSpace(f.LocalPath)
                && isEmpty(f.LocalPath))
            .Select(f => f.FolderId)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        return ids.Count == 0 ? null : ids;
    }

    // Absent or holding only service content.
    internal static bool IsLocallyEmptyFolderDirectory(string path)
    {
        try
        {
            // A file at the path counts as non-empty. An existing directory with no entries is
            // empty, because All over nothing is true.
            if (!Directory.Exists(path)) return !File.Exists(path);
            return Directory.EnumerateFileSystemEntries(path)
                .All(entry => Core.Paths.SyncPathSafety.IsServiceDirectorySegment(Path.GetFileName(entry)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private async Task RebindRetiredFoldersAsync(
        IReadOnlyList<Core.Auth.RetiredFolderMapping> retired,
        Func<bool> isCurrent)
    {
        var plan = PlanRetiredFolderRebinds(_folders, retired);
        if (plan.Count == 0) return;
        bool changed = false;
        try
        {
            foreach (var (stale, mapping, action) in plan)
            {
                // A superseded run returns at once, skipping the save and refresh at the end.
                if (isCurrent()) { } else return;
                // A planned drop whose account folder is no longer mapped here
                // is rebound instead.
                var effectiveAction = action == RetiredFolderRebindAction.DropStaleRow
                    && !_folders.Any(f => string.Equals(f.FolderId, mapping.ReplacedByFolderId, StringComparison.Ordinal))
                    ? RetiredFolderRebindAction.Rebind
                    : action;
                if (effectiveAction == RetiredFolderRebindAction.DropStaleRow)
                {
                    // Stop pointing at the guest id and forget its service
                    // session; the account folder is already mapped here.
                    RemoveFolder(mapping.FolderId);
                    _auth.DeleteFolderAuthSessions(stale.LocalPath);
                    changed = true;
                    DiagLog.Step("ONBOARD", $"retired guest folder {mapping.FolderId} dropped; {mapping.ReplacedByFolderId} is already mapped here");
                    continue;
                }
                if (isCurrent()) { } else return;
                // The guest process is stopped and its runtime state and sync-check proof are
                // discarded before its root is re-bound.
                _folderRunner.StopProcessForFolder(mapping.FolderId);
                _folderRunner.ClearFolderRuntimeState(mapping.FolderId);
                InvalidateSyncCheckProof(mapping.FolderId);
                // Preflight before the guest service session is destroyed.
                if (FolderServiceBinding.Prepare(
                        stale.LocalPath, mapping.ReplacedByFolderId,
                        adoptFolderRoot: true, ParkedFolderIds()) == FolderServiceBindingResult.Refused)
                {
                    // A refused binding removes the guest row but leaves its auth sessions,
                    // because the preflight ran before the deletion below.
                    RemoveFolder(mapping.FolderId);
                    changed = true;
                    ReportRetiredFolderRebindFailed(mapping, "binding-refused");
                    continue;
                }
                _auth.DeleteFolderAuthSessions(stale.LocalPath);
                // This re-keys the same local path to the account folder id without running a sync
                // check. On failure, a superseded run returns; otherwise the guest row is removed
                // and the cause is reported.
                if (!await UpsertAndActivateFolderCoreAsync(
                    stale.LocalPath, mapping.ReplacedByFolderId,
                    mapping.DisplayName, runSyncCheck: false, default, isCurrent))
                {
                    if (!isCurrent()) return;
                    RemoveFolder(mapping.FolderId);
                    changed = true;
                    ReportRetiredFolderRebindFailed(mapping, "activation-refused");
                    continue;
                }
                changed = true;
                DiagLog.Ok("ONBOARD", $"retired guest folder {mapping.FolderId} rebound to account folder {mapping.ReplacedByFolderId} at {stale.LocalPath}");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagLog.Fail("ONBOARD", "retired-folder-rebind", "exception", ex);
        }
        // Settings are saved and views refreshed only when some row changed and the run is still
        // current.
        if (!changed || !isCurrent()) return;
        SaveSettings();
        RefreshFolderViewModels();
    }

    /// <summary>
    /// Logs a warning and sends a telemetry notice whose tag ends with the cause.
    /// </summary>
    private static void ReportRetiredFolderRebindFailed(Core.Auth.RetiredFolderMapping mapping, string cause)
    {
        DiagLog.Warn("ONBOARD", $"retired guest folder {mapping.FolderId} not rebound to {mapping.ReplacedByFolderId}: {cause}");
        Core.Diagnostics.Telemetry.CaptureNotice(
            "A guest folder the account merge retired could not be rebound to the account's folder (" + cause + "); the device will discover the account folder separately.",
            "onboarding",
            new[] { "retired-guest-folder-rebind-" + cause });
    }

    // A refusal concerns only the root it was recorded for: the refused root
    // path must still be this row's current root.
    private bool HasRootBindingRefusal(string folderId)
        => !string.IsNullOrWhiteSpace(folderId)
            && _rootBindingRefusals.TryGetValue(folderId, out var refusedPath)
            && _folders.Any(folder =>
                string.Equals(folder.FolderId, folderId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    folder.LocalPath.TrimEnd('\\', '/'), refusedPath,
                    StringComparison.Ordinal));

    // Applies one pass log line; true when the line was a root-binding outcome
    // and has been consumed.
    private bool ApplyRootBindingLine(string folderId, string line)
    {
        bool safe = string.Equals(line, "[sync][ROOT-BINDING] result=safe", StringComparison.Ordinal);
        // Only these two exact lines are consumed; any other line returns false for the caller to
        // handle.
        if (!safe && !string.Equals(line, RootBindingRefusedLine, StringComparison.Ordinal)) return false;
        var folder = _folders.FirstOrDefault(item =>
            string.Equals(item.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        // A line for a folder no longer in the list is consumed with no effect.
        if (folder is null) return true;
        if (safe)
        {
            _rootBindingRefusals.Remove(folderId);
            var viewModel = _folderViewModels.FirstOrDefault(f => f.FolderId == folderId);
            InvalidateSyncCheckProof(folderId);
            // Only a root-binding refusal diagnosis is reset to Checking; any other diagnosis is
            // kept.
            if (viewModel?.StatusDiagnosis?.Code == "folder.root_binding_refused")
            {
                // Only the root-binding diagnosis yields to the safe verdict.
                InvalidateStructuredFolderStatus(folderId);
                ApplyFolderState(viewModel, FolderSyncState.Checking);
            }
        }
        else
        {
            // The refusal stores the trimmed root, which HasRootBindingRefusal compares against.
            _rootBindingRefusals[folderId] = folder.LocalPath.TrimEnd('\\', '/');
            InvalidateSyncCheckProof(folderId);
            var viewModel = _folderViewModels.FirstOrDefault(f => f.FolderId == folderId);
            // The row is set to Error only when RootBindingMayOwnDiagnosis accepts it against the
            // folder's last status report.
            if (viewModel is not null &&
                RootBindingMayOwnDiagnosis(viewModel, _lastStatusByFolder.GetValueOrDefault(folderId)))
            {
                ApplyFolderState(viewModel, FolderSyncState.Error);
            }
        }
        // Both outcomes refresh session eligibility and structured status.
        UpdatePendingFolderSessionEligibility();
        RefreshStructuredSyncStatus();
        return true;
    }
}
