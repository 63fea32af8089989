using VellaTor.Agent;
using VellaTor.Core.Sync;

internal partial class Program
{
    /// <summary>
    /// The daemon's configured scan of the folder (or of one promoted scope below it): every
    /// syncable file whose size or write time differs from the local state, or that the state does
    /// not know, goes through the same change path as a watcher event (staged and queued in the
    /// folder's durable upload queue under the current mutation authorization).
    /// </summary>
    internal static async Task ScanFolderConfiguredAsync(
        FolderSyncService sync, string folderPath, string profile, SyncStatePaths statePaths, LocalStateStore stateStore,
        string serverUrl, HttpClient httpClient, string? folderId, string? deviceId, AgentStateChannel agentChannel,
        HttpClient? sharedHttpClient = null, ScopePromotion? scopeRoot = null, CancellationToken cancellationToken = default)
    {
        var excludePatterns = BuildExcludePatterns("");
        var telemetry = new ScanTraversalTelemetry();
        var scanRoot = scopeRoot is null ? folderPath : Path.GetFullPath(Path.Combine(folderPath, scopeRoot.ScopePath));
        if (!Directory.Exists(scanRoot)) return;
        var changed = GetScannableFiles(scanRoot, excludePatterns, telemetry, cancellationToken)
            .Where(file => !TryGetRelativePath(folderPath, file, out var relativePath) || IsChangedSinceState(file, stateStore.Get(relativePath)))
            .ToList();
        // Synced files gone from disk (deleted while the agent was stopped, or a watcher event lost)
        // take the watcher's delete path.
        var scopePrefix = scopeRoot is null || !TryGetRelativePath(folderPath, scanRoot, out var scopeRelative) ? "" : scopeRelative.TrimEnd('/') + "/";
        var vanished = stateStore.ListByPrefix(scopePrefix)
            .Where(entry => entry is { LastSyncedHash: not null, Version: > 0 })
            .Select(entry => Path.Combine(folderPath, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar)))
            .Where(path => !File.Exists(path) && !Directory.Exists(path))
            .ToList();
        Console.WriteLine($"[sync][SCAN] profile={profile} channel={agentChannel.Id} scope={LogValue.Escape(scopeRoot?.ScopePath ?? "(root)")} files={telemetry.SyncableFiles} changed={changed.Count}"
            + (vanished.Count > 0 ? $" deleted={vanished.Count}" : ""));
        if (changed.Count == 0 && vanished.Count == 0) return;
        using var uploadQueue = new DurableUploadQueueStore(Path.Combine(stateStore.CacheDirectory, "queue", "upload-queue.db"));
        using var authorization = AgentReaderMode.BeginMutationAuthorization();
        var knownHashes = new Dictionary<string, string>(StringComparer.Ordinal);
        var suppressUntilUtc = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        var gate = new object();
        var pathLocks = new PathLockRegistry();
        foreach (var file in changed)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await HandleWatcherChangeAsync(file, folderPath, sync.ServerUrl, sharedHttpClient ?? httpClient, stateStore, knownHashes, suppressUntilUtc,
                gate, pathLocks, excludePatterns, uploadQueue, statePaths.ObjectsRoot, VellaTor.Agent.Program.ResolveDefaultMaxUploadBytes(), 3,
                TimeSpan.FromSeconds(1), authorization.Observation, cancellationToken);
        }
        var localTrash = VellaTor.AgentHost.VersionHistoryContext.Trash ?? new VellaTor.Core.Trash.LocalTrashStore(Path.Combine(statePaths.ServiceRoot, "trash"));
        foreach (var path in vanished)
        {
            // As the watcher's delete: an unauthorized or outbound-suppressed removal is held, not published.
            if (!authorization.Observation.Authorized || AgentReaderMode.RefreshAndIsOutboundSuppressed())
            {
                if (TryGetRelativePath(folderPath, path, out var heldPath)) awc(heldPath, stateStore);
                continue;
            }
            await ato(path, folderPath, sync.ServerUrl, sharedHttpClient ?? httpClient, stateStore, localTrash, statePaths.ObjectsRoot, knownHashes, suppressUntilUtc,
                gate, pathLocks, excludePatterns, uploadQueue, 3, TimeSpan.FromSeconds(1), cancellationToken, "scan");
        }
    }

    private static bool IsChangedSinceState(string fullPath, LocalStateEntry? entry)
    {
        if (entry is null) return true;
        var info = new FileInfo(fullPath);
        return !info.Exists || entry.SizeBytes != info.Length || entry.LastWriteTicks != info.LastWriteTimeUtc.Ticks;
    }
}
