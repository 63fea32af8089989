using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// The pending folder-removal rows a verified settings save commits and clears, and the
// confirmation requests that hold them.
public partial class MainWindow
{
    private SettingsCommitter? _settingsCommitInstance;

    private SettingsCommitter _settingsCommit => _settingsCommitInstance ??= new SettingsCommitter(this);

    private readonly List<PendingFolderRemovalRequest> _pendingFolderRemovalRequests = new();

    private readonly ServerFolderRemovalConfirmationStarvation _serverFolderRemovalStarvation = new();

    /// <summary>Set while a factory reset holds the local folder projection; saves then keep every unresolved removal.</summary>
    private bool _factoryResetHoldDuringLocalProjection;

    /// <summary>The folder agents: a removal cleared for a folder lets its agent run again.</summary>
    private FolderRunnerService? _syncWorker => _folderRunner;

    private IReadOnlyList<PendingFolderRemovalRequest> ObservePendingFolderRemovalRequests() =>
        _pendingFolderRemovalRequests.ToArray();

    /// <summary>The edited folder's root as the window holds it now; null without one.</summary>
    private string? ExpectedFolderBindingPath(string? folderId) =>
        folderId is null
            ? null
            : _folders.FirstOrDefault(folder => string.Equals(folder.FolderId, folderId, StringComparison.Ordinal))?.LocalPath;

    /// <summary>Only rows written under the current account generation are cleared.</summary>
    private bool GenerationMayBeCleared(PersistedFolderRemovalObservation row) =>
        row.AccountGeneration == _accountGeneration.CurrentId;

    /// <summary>The edited folder's pending rows an intent covers at exactly this host.</summary>
    private static PendingFolderRemoval[] PlanPersistedFolderRemovalResume(
        IEnumerable<PendingFolderRemoval> pending, IReadOnlySet<string> intentGenerations, string editedFolderId, string host) =>
        pending.Where(row => string.Equals(row.FolderId, editedFolderId, StringComparison.Ordinal)
                && intentGenerations.Contains(row.FolderId)
                && string.Equals(row.LocalPath ?? row.FolderId + ":", host, StringComparison.Ordinal))
            .ToArray();

    /// <summary>
    /// Removes exactly these folders' pending rows from the stored settings. Once the write reads
    /// back, <paramref name="mutateClearedRemovals"/> and then <paramref name="afterClear"/> get the
    /// cleared rows; nothing runs when no row matched or the guard says no.
    /// </summary>
    private async Task ClearPersistedFolderRemovalsExactAsync(
        IEnumerable<string> folderIds, CancellationToken cancellationToken,
        Action<IReadOnlyList<PersistedFolderRemovalObservation>>? mutateClearedRemovals = null,
        Action<IReadOnlyList<PersistedFolderRemovalObservation>>? afterClear = null,
        Func<bool>? additionalGuard = null)
    {
        var ids = folderIds.ToHashSet(StringComparer.Ordinal);
        if (ids.Count == 0 || cancellationToken.IsCancellationRequested) return;
        if (additionalGuard?.Invoke() == false) return;
        if (_settingsService.Raw is not { } stored) return;
        var cleared = stored.PendingFolderIdRemovals.Where(row => ids.Contains(row.FolderId))
            .Select(PersistedFolderRemovalObservation.Of).ToArray();
        if (cleared.Length == 0) return;
        var next = stored with
        {
            PendingFolderIdRemovals = stored.PendingFolderIdRemovals.Where(row => !ids.Contains(row.FolderId)).ToArray(),
        };
        try
        {
            if (!await SaveWithReadbackAsync(_settingsService, next)) return;
        }
        catch (InvalidOperationException)
        {
            return;
        }
        mutateClearedRemovals?.Invoke(cleared);
        afterClear?.Invoke(cleared);
    }

    /// <summary>Queues a settings save of the folder list; with a pending startup menu the folder rows are not rebuilt.</summary>
    private void PersistFolders(bool preservePendingStartupMenu)
    {
        SaveSettingsCore(
            _settingsService.Raw?.EmailSkipped ?? false,
            _settingsService.Raw?.BackupNudgeDismissed ?? false,
            refreshFolderViewModels: !preservePendingStartupMenu);
    }

    /// <summary>
    /// Writes a settings record bound to an account epoch, keeping the pending removal rows stored
    /// since the record was captured and tombstoning the folders it drops.
    /// </summary>
    private sealed class SettingsCommitter(MainWindow window)
    {
        public Task<bool> CommitAsync(LauncherSettings record, long accountEpoch) =>
            CommitAsync(record, acceptedAbortOnCutover: false, accountEpoch);

        /// <summary>
        /// Nothing is written once the account epoch has moved on; <paramref name="acceptedAbortOnCutover"/>
        /// says whether that abort counts as done (true) or as a failed commit (false).
        /// </summary>
        public async Task<bool> CommitAsync(LauncherSettings record, bool acceptedAbortOnCutover, long accountEpoch)
        {
            if (!window._accountGeneration.IsCurrent(accountEpoch)) return acceptedAbortOnCutover;
            var stored = window._settingsService.Raw;
            var kept = (record.Folders ?? []).Select(folder => folder.FolderId).ToHashSet(StringComparer.Ordinal);
            var dropped = (stored?.Folders ?? []).Where(folder => !kept.Contains(folder.FolderId))
                .Select(folder => new PendingFolderRemoval(folder.FolderId, accountEpoch, folder.LocalPath));
            var rows = (stored?.PendingFolderIdRemovals ?? []).Concat(record.PendingFolderIdRemovals).Concat(dropped)
                .DistinctBy(row => row.FolderId, StringComparer.Ordinal)
                .ToArray();
            try
            {
                return await SaveWithReadbackAsync(window._settingsService, record with { PendingFolderIdRemovals = rows })
                    && window._accountGeneration.IsCurrent(accountEpoch);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }
}
