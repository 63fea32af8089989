using VellaTor.Core;
using VellaTor.Core.Paths;

namespace VellaTor.Agent;

/// <summary>What one local mutation pass reports to the live loop.</summary>
internal sealed record LocalMutationPassResult(
    bool RestartRequested,
    bool DownloadsBlockedByFolderKey,
    bool DownloadRetryRequestedForQuarantinedDownload,
    long DownloadRetryCleanedStagingBytes,
    int DownloadQuarantinedInvalidWrapperCount,
    int DownloadRetryRequestedCount);

/// <summary>The local pair state of a folder: its scope root is the folder-relative root the folder syncs (empty: the whole folder).</summary>
internal sealed class SyncPairState(string? folderId)
{
    public string? FolderId { get; } = folderId;

    /// <summary>VELLATOR_SCOPE_ROOT narrows the pair to one subfolder; a rooted or parent-escaping value is ignored.</summary>
    public string ScopeRoot { get; } = Environment.GetEnvironmentVariable("VELLATOR_SCOPE_ROOT")?.Trim().Replace('\\', '/').Trim('/') is { Length: > 0 } root
        && !Path.IsPathRooted(root) && !root.Split('/').Contains("..") ? root : "";
}

/// <summary>Upload rejections of the current process, by folder and path; the latest rejection of a path replaces the older one.</summary>
internal sealed class KeyedUploadRejectionJournal
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(string Folder, string Path), string> _rejections = new();

    public void RecordPathRejection(string folderId, DurableUploadQueueEntry entry, string rejection)
    {
        _rejections[(folderId, entry.RelativePath)] = rejection;
        Console.WriteLine($"[sync] upload rejected: {entry.RelativePath} ({rejection})");
    }

    public string? RejectionFor(string folderId, string relativePath) => _rejections.TryGetValue((folderId, relativePath), out var r) ? r : null;
}

/// <summary>The relay upload pause decides whether a handoff boundary is still held: only a pause the relay delivered (a signal sequence) that the owner did not let through capacity.</summary>
internal static class RelayUploadPauseState
{
    public static bool IsRelayAuthoritative(RelayUploadPause.State state)
        => state.Reason is not null && state.SignalDeliverySequence > 0 && !state.ProceedThroughCapacity;
}

/// <summary>
/// Refuses a pass that would inflate the folder's routing: a source tree that is empty (or gone)
/// while the local state still lists synced files must reconcile, never read as "everything deleted".
/// </summary>
internal sealed class VolumeRoutingInflationGuard(string rootFolder, string folderId, SyncStatePaths statePaths, LocalStateStore stateStore, string folderPath, string caseMode)
{
    public string FolderId { get; } = folderId;

    public string CaseMode { get; } = caseMode;

    public bool SourceTreeLooksEmpty()
        => !Directory.Exists(folderPath) || !Directory.EnumerateFileSystemEntries(folderPath)
            .Any(p => !p.StartsWith(statePaths.ServiceRoot, StringComparison.Ordinal));

    /// <summary>True when deletions derived from the scan must be held: the tree looks empty but state lists synced files.</summary>
    public bool HoldsDerivedDeletions() => SourceTreeLooksEmpty() && stateStore.HasSyncedStateAtOrUnder("") && Directory.Exists(rootFolder);
}

/// <summary>
/// Physical side effects (deletes, moves) under a governed scope: allowed only inside the scope root,
/// and never on the service directory.
/// </summary>
internal sealed class GovernedScopeLocalActions
{
    private readonly string _rootFolder;
    private readonly string _scopeRoot;
    private readonly string _serviceRoot;

    private GovernedScopeLocalActions(string rootFolder, string scopeRoot, string serviceRoot)
        => (_rootFolder, _scopeRoot, _serviceRoot) = (rootFolder, scopeRoot, serviceRoot);

    public abstract record OpenOutcome
    {
        public sealed record Opened(GovernedScopeLocalActions Actions) : OpenOutcome;
        public sealed record Failed(string Reason) : OpenOutcome;
        public sealed record NotGoverned : OpenOutcome;
    }

    /// <summary>Opens the actions for a folder with a scope root; the state store must be writable, otherwise the reason is given.</summary>
    public static OpenOutcome TryOpenForStartup(string rootFolder, string? folderId, SyncStatePaths statePaths, LocalStateStore stateStore, string scopeRoot, Action refreshPairState)
    {
        if (string.IsNullOrWhiteSpace(folderId) || scopeRoot.Length == 0) return new OpenOutcome.NotGoverned();
        refreshPairState();
        var scopePath = Path.GetFullPath(Path.Combine(rootFolder, scopeRoot));
        if (!Directory.Exists(scopePath)) return new OpenOutcome.Failed($"Governed scope '{scopeRoot}' is missing; scoped local actions stay disabled.");
        try
        {
            stateStore.ProbeWritable();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return new OpenOutcome.Failed("Governed scope actions are disabled: the local state is not writable (" + ex.GetType().Name + ").");
        }
        return new OpenOutcome.Opened(new GovernedScopeLocalActions(Path.GetFullPath(rootFolder), scopePath, Path.GetFullPath(statePaths.ServiceRoot)));
    }

    public bool Allows(string fullPath)
    {
        var full = Path.GetFullPath(fullPath);
        return full.StartsWith(_scopeRoot, StringComparison.Ordinal) && !full.StartsWith(_serviceRoot, StringComparison.Ordinal)
            && full.StartsWith(_rootFolder, StringComparison.Ordinal);
    }
}

/// <summary>
/// Waits until the deletion filter mirror no longer holds the reasons it held at capture
/// (<see cref="Bundle"/>): the filter was cleared for the current remote epoch, so held uploads resume.
/// </summary>
internal sealed class DeletionFilterClearWatcher(string stateServer, string folderId, string mirrorPath, bool ongoingFeedProcessed) : IUploadCapacityEdge
{
    public static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(2);

    public IReadOnlyList<string>? Bundle { get; init; }

    public string StateServer { get; } = stateServer;

    public string FolderId { get; } = folderId;

    public bool Cleared()
    {
        var current = new ControlEdgeFilePaths(mirrorPath).ReadDeletionFilterReasons();
        return current.Count == 0 || (ongoingFeedProcessed && Bundle is { } held && !held.SequenceEqual(current, StringComparer.Ordinal));
    }

    public Task WaitForEdgeAsync(CancellationToken cancellationToken)
        => UploadCapacityResumeCoordinator.PollAsync(_ => Task.FromResult(Cleared()), ProbeInterval, true, cancellationToken);
}

/// <summary>A run of repeated failures counts as one episode: only its first failure is reported, until a success ends it.</summary>
internal sealed class SyncFailureEpisodeGate
{
    private int _open;

    public bool TryBeginEpisode() => Interlocked.Exchange(ref _open, 1) == 0;

    public void EndEpisode() => Interlocked.Exchange(ref _open, 0);
}
