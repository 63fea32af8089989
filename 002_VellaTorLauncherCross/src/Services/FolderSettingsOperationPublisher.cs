namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// One verified folder-settings save: the folder it edits (null for a plain save), the account
/// epoch it is bound to, and the binding checks that make it stale.
/// </summary>
public sealed class FolderSettingsOperation(
    string? editedFolderId,
    long accountEpoch,
    Func<bool>? bindingCurrent,
    TransferOperationContext? expectedContext = null,
    string? expectedPreviousBindingPath = null,
    string? currentFolderBindingPath = null)
{
    public string? EditedFolderId { get; } = editedFolderId;
    public long AccountEpoch { get; } = accountEpoch;
    public Func<bool>? BindingCurrent { get; } = bindingCurrent;
    public TransferOperationContext? ExpectedContext { get; } = expectedContext;
    /// <summary>The edited folder's path the stored settings must still hold.</summary>
    public string? ExpectedPreviousBindingPath { get; } = expectedPreviousBindingPath;
    /// <summary>The edited folder's path the window holds now; the saved record must carry it.</summary>
    public string? CurrentFolderBindingPath { get; } = currentFolderBindingPath;
}

/// <summary>A device, account generation and folder a removal generation is scoped to.</summary>
public sealed record AccountFolderIdentity(string? DeviceId, long AccountGeneration, string FolderId);

/// <summary>How the pending removal rows stood when a save's freeze was refreshed.</summary>
public enum RefreshFreezeProjectionOutcome
{
    None,
    /// <summary>A pending removal's folder is still (or again) in the committed folder list.</summary>
    RetainedUnresolved,
    /// <summary>A pending removal was written under another account generation.</summary>
    GenerationMismatch,
}

public static class RefreshFreezeProjectionDecision
{
    /// <summary>
    /// Outcomes this generation's refresh can no longer confirm (rows of another generation):
    /// they count as proof, so their removals are cleared rather than held forever.
    /// </summary>
    public static readonly IReadOnlySet<RefreshFreezeProjectionOutcome> MissedProofs =
        new HashSet<RefreshFreezeProjectionOutcome> { RefreshFreezeProjectionOutcome.GenerationMismatch };

    public static RefreshFreezeProjectionOutcome Decide(long currentGeneration, long baselineGeneration,
        IEnumerable<string> retainedUnresolvedIds, IEnumerable<string> removedFolderIds,
        IReadOnlySet<string> retained, IReadOnlyCollection<PendingFolderRemoval> exactResumeRemovals)
    {
        if (currentGeneration != baselineGeneration) return RefreshFreezeProjectionOutcome.GenerationMismatch;
        // Retained ids that this save did not remove are still unresolved.
        var unresolved = retainedUnresolvedIds.Concat(retained.Except(removedFolderIds, StringComparer.Ordinal))
            .ToHashSet(StringComparer.Ordinal);
        return exactResumeRemovals.Any(row => unresolved.Contains(row.FolderId))
            ? RefreshFreezeProjectionOutcome.RetainedUnresolved
            : RefreshFreezeProjectionOutcome.None;
    }

    internal static RefreshFreezeProjectionOutcome Of(IEnumerable<PendingFolderRemoval> rows, long generation, IReadOnlySet<string> folderIds)
    {
        var list = rows.ToList();
        if (list.Any(row => row.AccountGeneration != generation)) return RefreshFreezeProjectionOutcome.GenerationMismatch;
        return list.Any(row => folderIds.Contains(row.FolderId))
            ? RefreshFreezeProjectionOutcome.RetainedUnresolved
            : RefreshFreezeProjectionOutcome.None;
    }
}

/// <summary>
/// The pending removals of one settings state: <see cref="Records"/> are the ids whose folder is
/// still listed (unresolved), <see cref="RemovedFolderIds"/> the ids whose folder is gone.
/// </summary>
public sealed record FolderRemovalProjection(
    IReadOnlyList<string> Records,
    IReadOnlyList<string> RemovedFolderIds,
    IReadOnlyList<FolderEntry> FolderSnapshot,
    RefreshFreezeProjectionOutcome Outcome,
    string? DeviceId,
    long AccountGeneration)
{
    /// <summary>Only the identity's folder, and nothing when device or generation differ.</summary>
    public FolderRemovalProjection ProjectExactScopedRemovalGenerations(AccountFolderIdentity identity)
    {
        if (!string.Equals(identity.DeviceId, DeviceId, StringComparison.Ordinal)
            || identity.AccountGeneration != AccountGeneration)
            return this with { Records = [], RemovedFolderIds = [] };
        bool Same(string id) => string.Equals(id, identity.FolderId, StringComparison.Ordinal);
        return this with { Records = Records.Where(Same).ToArray(), RemovedFolderIds = RemovedFolderIds.Where(Same).ToArray() };
    }
}

/// <summary>What the save's freeze started from: this save's removals and the unresolved ones it kept.</summary>
public sealed record FolderRemovalFreezeBaseline(
    long AccountGeneration, IReadOnlyList<string> RemovedFolderIds, IReadOnlyList<string> RetainedUnresolvedIds);

/// <summary>The pending removals seen before the save and those the read-back proves done.</summary>
public sealed record FolderRemovalObservation(
    IReadOnlyList<PersistedFolderRemovalObservation> BeforeFreezeRemovals,
    IReadOnlyList<PersistedFolderRemovalObservation> ClearableServerFolderIdRemovals);

/// <summary>The folders an accepted save took out of the list.</summary>
public sealed record FolderSettingsAcceptance(IReadOnlyList<PendingFolderRemoval> RemovedServerBindings);

public sealed record FolderSettingsCommit(
    LauncherSettings Record,
    bool ExpectedContextSuperseded,
    bool AccepterSuperseded,
    FolderSettingsAcceptance? Accepted,
    FolderRemovalObservation Observation,
    FolderRemovalProjection PredecessorUnresolved,
    FolderRemovalProjection PredecessorFreezeRefresh,
    FolderRemovalFreezeBaseline FreezeRefreshBaseline,
    RefreshFreezeProjectionOutcome CurrentOutcome);

/// <summary>
/// Commits a folder-settings record with its pending removal rows: a folder the record drops is
/// tombstoned in the same write, and the read-back decides which rows are proven done.
/// </summary>
public sealed class FolderSettingsOperationPublisher(ISettingsService settings)
{
    public async Task<FolderSettingsCommit> CommitAsync(LauncherSettings record, FolderSettingsOperation operation)
    {
        var before = settings.Raw;
        var beforeRows = before?.PendingFolderIdRemovals ?? [];
        var snapshot = (record.Folders ?? []).ToList();
        // The stored settings are the only witness here: a context captured under another
        // generation or device than this save's is stale.
        var contextSuperseded = operation.ExpectedContext is { } context
            && (context.Generation != operation.AccountEpoch
                || !string.Equals(context.Device, record.DeviceId ?? string.Empty, StringComparison.Ordinal));
        var accepterSuperseded = !contextSuperseded
            && (operation.BindingCurrent?.Invoke() == false
                || !BindingStill(before?.Folders, operation.EditedFolderId, operation.ExpectedPreviousBindingPath)
                || !BindingStill(snapshot, operation.EditedFolderId, operation.CurrentFolderBindingPath));
        var saved = false;
        var written = record;
        if (!contextSuperseded && !accepterSuperseded)
        {
            var removed = (before?.Folders ?? []).Where(folder => snapshot.All(kept => kept.FolderId != folder.FolderId));
            var rows = beforeRows.Concat(record.PendingFolderIdRemovals)
                .Concat(removed.Select(folder => new PendingFolderRemoval(folder.FolderId, operation.AccountEpoch, folder.LocalPath)))
                .DistinctBy(row => row.FolderId, StringComparer.Ordinal)
                .ToList();
            written = record with { PendingFolderIdRemovals = rows };
            try
            {
                await settings.SaveRawAsync(written).ConfigureAwait(true);
                saved = Equals(settings.Raw, written);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                saved = false;
            }
        }
        var committed = settings.Raw ?? before ?? record;
        var committedIds = (committed.Folders ?? []).Select(folder => folder.FolderId).ToHashSet(StringComparer.Ordinal);
        var snapshotIds = snapshot.Select(folder => folder.FolderId).ToHashSet(StringComparer.Ordinal);
        var committedRows = committed.PendingFolderIdRemovals;
        // This save's removals: rows of its epoch whose folder the read-back no longer lists.
        var thisSaveRemoved = committedRows
            .Where(row => row.AccountGeneration == operation.AccountEpoch && !committedIds.Contains(row.FolderId)).ToList();
        FolderRemovalProjection Project(IReadOnlyList<PendingFolderRemoval> rows) => new(
            rows.Where(row => committedIds.Contains(row.FolderId)).Select(row => row.FolderId).ToArray(),
            rows.Where(row => !committedIds.Contains(row.FolderId)).Select(row => row.FolderId).ToArray(),
            snapshot,
            RefreshFreezeProjectionDecision.Of(rows, operation.AccountEpoch, committedIds),
            committed.DeviceId,
            operation.AccountEpoch);
        var predecessor = Project(beforeRows);
        return new FolderSettingsCommit(
            committed,
            contextSuperseded,
            accepterSuperseded || (!contextSuperseded && !saved),
            saved ? new FolderSettingsAcceptance(thisSaveRemoved) : null,
            new FolderRemovalObservation(
                beforeRows.Where(row => !snapshotIds.Contains(row.FolderId)).Select(PersistedFolderRemovalObservation.Of).ToArray(),
                saved
                    ? committedRows.Where(row => !committedIds.Contains(row.FolderId)).Select(PersistedFolderRemovalObservation.Of).ToArray()
                    : []),
            predecessor,
            Project(committedRows),
            new FolderRemovalFreezeBaseline(operation.AccountEpoch,
                thisSaveRemoved.Select(row => row.FolderId).ToArray(), predecessor.Records),
            RefreshFreezeProjectionDecision.Of(committedRows, operation.AccountEpoch, committedIds));
    }

    /// <summary>The edited folder's path in <paramref name="folders"/> is still the expected one (no expectation passes).</summary>
    private static bool BindingStill(IEnumerable<FolderEntry>? folders, string? folderId, string? expectedPath)
    {
        if (folderId is null || string.IsNullOrWhiteSpace(expectedPath)) return true;
        var path = folders?.FirstOrDefault(folder => string.Equals(folder.FolderId, folderId, StringComparison.Ordinal))?.LocalPath;
        return path is not null && string.Equals(Path.TrimEndingDirectorySeparator(path.Trim()),
            Path.TrimEndingDirectorySeparator(expectedPath.Trim()), StringComparison.Ordinal);
    }
}
