using System.Text.Json;
using VellaTor.Core.Paths;

namespace VellaTor.Agent;

/// <summary>
/// Charges mutations a scope change derives (deletes/moves of a narrowed scope) against a per-round
/// budget, so one promotion round cannot turn into a mass mutation; records the verified FK8
/// continuity per folder (a continuity never moves backwards).
/// </summary>
internal sealed class RemoteScopeEnforcer(HttpClient httpClient, string serverUrl, FolderScopePromotionGate gate, LocalStateStore stateStore)
{
    public const int MutationsPerRound = 500;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> _continuity = new(StringComparer.Ordinal);
    private int _charged;

    public FolderScopePromotionGate Gate { get; } = gate;

    /// <summary>The budget as the conflict resolver takes it: charges the count, false once the round's budget is spent.</summary>
    public Func<int, bool> TryChargeScopeDerivedMutations => Charge;

    private bool Charge(int count)
    {
        if (count <= 0) return true;
        if (Interlocked.Add(ref _charged, count) <= MutationsPerRound) return true;
        Interlocked.Add(ref _charged, -count);
        return false;
    }

    public void BeginRound() => Interlocked.Exchange(ref _charged, 0);

    public bool TryAssignFk8VerifiedContinuity(string folderId, long continuity)
    {
        while (true)
        {
            var current = _continuity.GetOrAdd(folderId, continuity);
            if (current == continuity) return true;
            if (current > continuity) return false;
            if (_continuity.TryUpdate(folderId, continuity, current)) return true;
        }
    }
}

/// <summary>Resolves conflicts of the folder under the stash root; deletes and moves stay inside the governed scope and the scope projection.</summary>
internal sealed class ConflictResolver(
    HttpClient httpClient,
    string serverUrl,
    string rootFolder,
    SyncStatePaths statePaths,
    LocalStateStore stateStore,
    string? folderId,
    Func<string> conflictStashRoot,
    VolumeRoutingInflationGuard? volumeRoutingInflationGuard = null,
    ScopeProjection? accessScopeProjection = null,
    GovernedScopeLocalActions? governedPhysicalSideEffects = null,
    bool constrainedClientOverride = false,
    Func<int, bool>? conflictBudget = null,
    Func<bool>? fastScanRequested = null)
{
    public string StashRoot => conflictStashRoot();

    /// <summary>A conflict copy of the path may be written: inside the projection, not held by the inflation guard, within budget.</summary>
    public bool MayResolve(string relativePath)
        => (accessScopeProjection?.Contains(relativePath) ?? true)
           && volumeRoutingInflationGuard?.HoldsDerivedDeletions() != true
           && (governedPhysicalSideEffects?.Allows(Path.Combine(rootFolder, relativePath)) ?? true)
           && (conflictBudget?.Invoke(1) ?? true);

    /// <summary>A constrained client (large folder) polls conflicts only when a fast scan was admitted.</summary>
    public bool PollNow() => !constrainedClientOverride || (fastScanRequested?.Invoke() ?? false);
}

/// <summary>One resolution at a time per folder: the resolver acts only while it holds the gate.</summary>
internal sealed class ConflictResolutionAuthorityGate(ConflictResolver resolver)
{
    private readonly SemaphoreSlim _turn = new(1, 1);

    public async Task<bool> TryResolveAsync(string relativePath, Func<ConflictResolver, Task> resolve)
    {
        await _turn.WaitAsync();
        try
        {
            if (!resolver.MayResolve(relativePath)) return false;
            await resolve(resolver);
            return true;
        }
        finally
        {
            _turn.Release();
        }
    }
}

/// <summary>
/// The folder's sync service as the scan and pass see it: the relay, the local state, the conflict
/// stash, and the hooks that guard physical side effects and observe upload rejections.
/// </summary>
internal sealed class FolderSyncService(
    HttpClient httpClient,
    string serverUrl,
    LocalStateStore stateStore,
    string rootFolder,
    string? folderId,
    Func<string> conflictStashRoot,
    VolumeRoutingInflationGuard? volumeRoutingInflationGuard = null,
    Func<string, long, bool>? lifecycleVerifiedContinuityAssigner = null,
    GovernedScopeLocalActions? governedPhysicalSideEffects = null,
    Action<string, DurableUploadQueueEntry, string>? uploadRejectionObserver = null)
{
    public HttpClient HttpClient { get; } = httpClient;
    public string ServerUrl { get; } = serverUrl;
    public LocalStateStore StateStore { get; } = stateStore;
    public string RootFolder { get; } = rootFolder;
    public string? FolderId { get; } = folderId;
    public string ConflictStashRoot => conflictStashRoot();
    public VolumeRoutingInflationGuard? VolumeRoutingInflationGuard { get; } = volumeRoutingInflationGuard;
    public GovernedScopeLocalActions? GovernedPhysicalSideEffects { get; } = governedPhysicalSideEffects;

    public bool AssignVerifiedContinuity(long continuity)
        => folderId is null || lifecycleVerifiedContinuityAssigner is null || lifecycleVerifiedContinuityAssigner(folderId, continuity);

    public void ObserveUploadRejection(DurableUploadQueueEntry entry, string rejection) => uploadRejectionObserver?.Invoke(folderId ?? "", entry, rejection);

    /// <summary>A narrowed scope leaves the sync state: its held downloads and inbound holds are dropped.</summary>
    public void ClearScopeSubtree(ScopePromotion promotion)
    {
        var prefix = promotion.ScopePath.TrimEnd('/') + "/";
        foreach (var blocked in StateStore.ListBlockedDownloads().Where(b => b.RelativePath.StartsWith(prefix, StringComparison.Ordinal) || b.RelativePath == promotion.ScopePath))
            StateStore.RemoveBlockedDownload(blocked.RelativePath);
        StateStore.RemoveIncompatibleInboundPath(promotion.ScopePath, includeDescendants: true);
    }
}

/// <summary>
/// Applies the changefeed of promoted scopes: tombstones applied for a scope are tracked per round
/// and persisted (<c>scope-tombstone-progress.json</c> in the state directory) only after an honest pass.
/// </summary>
internal sealed class ScopePromotionChangefeedSync(
    HttpClient httpClient,
    string serverUrl,
    string rootFolder,
    SyncStatePaths statePaths,
    LocalStateStore stateStore,
    string? folderId,
    FolderSyncService sync,
    FolderScopePromotionGate gate,
    RemoteScopeEnforcer? enforcer)
{
    private readonly object _lock = new();
    private Dictionary<string, long> _applied = new(StringComparer.Ordinal);

    private string ProgressPath => Path.Combine(statePaths.StateRoot, "scope-tombstone-progress.json");

    /// <summary>A new round: the derived-mutation budget restarts and scopes no longer promoted drop their progress.</summary>
    public Task PrepareForPromotionRound(ScopePromotion[] promotions)
    {
        enforcer?.BeginRound();
        lock (_lock) _applied = _applied.Where(p => promotions.Any(s => s.ScopePath == p.Key)).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        return Task.CompletedTask;
    }

    public void RecordTombstoneApplied(string scopePath, long cursor)
    {
        lock (_lock) _applied[scopePath] = Math.Max(cursor, _applied.GetValueOrDefault(scopePath));
    }

    public TombstoneApplyProgress SnapshotTombstoneApplyProgress()
    {
        lock (_lock) return new TombstoneApplyProgress(ProgressPath, new Dictionary<string, long>(_applied, StringComparer.Ordinal));
    }

    /// <summary>Persists the progress after a pass that neither restarted nor was blocked, while the caller says publication is observable.</summary>
    public Task FlushTombstoneApplyProgressAfterHonestPassAsync(LocalMutationPassResult result, Func<bool> publicationObservable)
    {
        if (result.RestartRequested || result.DownloadsBlockedByFolderKey || !publicationObservable()) return Task.CompletedTask;
        var snapshot = SnapshotTombstoneApplyProgress();
        snapshot.StageSettled();
        snapshot.CommitStaged();
        return Task.CompletedTask;
    }

    /// <summary>Tombstone progress staged beside its file and committed by an atomic replace.</summary>
    internal sealed class TombstoneApplyProgress(string path, Dictionary<string, long> applied)
    {
        private bool _staged;

        public void StageSettled()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            _staged = FolderSessionPathSafety.TryWriteAtomicFile(path + ".staged", JsonSerializer.Serialize(applied));
        }

        public void CommitStaged()
        {
            if (!_staged) return;
            File.Move(path + ".staged", path, overwrite: true);
            _staged = false;
        }
    }
}
