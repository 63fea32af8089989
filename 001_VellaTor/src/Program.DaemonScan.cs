using VellaTor.Agent;
using VellaTor.Core.Sync;

internal partial class Program
{
    /// <summary>
    /// The daemon's configured scan of the folder (or of one promoted scope below it): every
    /// syncable file whose size or write time differs from the local state, or that the state does
    /// not know, goes through the same change path as a watcher event (staged and queued in the
    /// folder's durable upload queue under the current mutation authorization). Folders get their
    /// .vellator.dir markers first, and a synced file found at a new path is sent as a rename.
    /// </summary>
    internal static async Task ScanFolderConfiguredAsync(
        FolderSyncService sync, string folderPath, string profile, SyncStatePaths statePaths, LocalStateStore stateStore,
        string serverUrl, HttpClient httpClient, string? folderId, string? deviceId, AgentStateChannel agentChannel,
        HttpClient? sharedHttpClient = null, ScopePromotion? scopeRoot = null, CancellationToken cancellationToken = default,
        Func<long>? currentFilesystemGeneration = null, LocalMarkerSelfWriteSuppression? markerSelfWriteSuppression = null,
        PathLockRegistry? pathLocks = null)
    {
        var excludePatterns = BuildExcludePatterns("");
        var telemetry = new ScanTraversalTelemetry();
        var scanRoot = scopeRoot is null ? folderPath : Path.GetFullPath(Path.Combine(folderPath, scopeRoot.ScopePath));
        if (!Directory.Exists(scanRoot)) return;
        var knownHashes = new Dictionary<string, string>(StringComparer.Ordinal);
        var gate = new object();
        // The watcher's locks: a file its runs change or delete meanwhile waits for the scan's run, and the other way round.
        pathLocks ??= new PathLockRegistry();
        var generation = currentFilesystemGeneration ?? (() => 0L);
        var snapshot = CaptureLocalFolderScanSnapshot(folderPath, excludePatterns, stateStore, generation(), cancellationToken);
        // Synced files gone from disk (deleted while the agent was stopped, or a watcher event lost)
        // take the watcher's delete path, unless their content is found at a new path: that pair is a
        // rename made while the agent was stopped, confirmed as a rename on the relay.
        var scopePrefix = scopeRoot is null || !TryGetRelativePath(folderPath, scanRoot, out var scopeRelative) ? "" : scopeRelative.TrimEnd('/') + "/";
        string FullPath(LocalStateEntry entry) => Path.Combine(folderPath, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar));
        var vanishedEntries = stateStore.ListByPrefix(scopePrefix)
            .Where(entry => entry is { LastSyncedHash: not null, Version: > 0 } && !File.Exists(FullPath(entry)) && !Directory.Exists(FullPath(entry)))
            .ToList();
        using var authorization = AgentReaderMode.BeginMutationAuthorization();
        if (vanishedEntries.Count > 0 && authorization.Observation.Authorized && !AgentReaderMode.RefreshAndIsOutboundSuppressed())
        {
            var renamed = await ReconcileScanRenamesAsync(snapshot, stateStore, generation, sync.ServerUrl, sharedHttpClient ?? httpClient, 3,
                TimeSpan.FromSeconds(1), vanishedEntries, folderPath, pathLocks, knownHashes, gate, cancellationToken);
            vanishedEntries.RemoveAll(entry => renamed.Contains(entry.RelativePath));
        }
        // Each folder carries a .vellator.dir marker, so an empty folder reaches the peers as its marker.
        await VellaTor.Agent.Program.EnsureLocalFolderMarkersAsync(snapshot, folderPath, stateStore, markerSelfWriteSuppression ?? new(), cancellationToken);
        var changed = GetScannableFiles(scanRoot, excludePatterns, telemetry, cancellationToken)
            .Where(file => !TryGetRelativePath(folderPath, file, out var relativePath) || IsChangedSinceState(file, stateStore.Get(relativePath)))
            .ToList();
        var vanished = vanishedEntries.Select(FullPath).ToList();
        // Size refusals of files gone, resized or excluded since are forgotten, so the status stops listing them,
        // and each is reported as a dropped upload, so the launcher stops counting it as not synced.
        RelayUploadSizeGate.RecheckRefusals(folderPath, path => IsExcluded(path, folderPath, excludePatterns), VellaTor.Agent.Program.ResolveDefaultMaxUploadBytes(), sync.ServerUrl,
            (path, bytes) => Console.WriteLine(UploadProgressReporter.AbandonLine(path, bytes)));
        // Case-variant holds of files gone from disk (deleted or moved out while the agent was stopped) end, so the status stops listing them.
        foreach (var held in stateStore.ListCaseVariantHolds(int.MaxValue).Where(path => !File.Exists(Path.Combine(folderPath, path.Replace('/', Path.DirectorySeparatorChar)))))
            stateStore.RemoveCaseVariantHold(held);
        Console.WriteLine($"[sync][SCAN] profile={profile} channel={agentChannel.Id} scope={LogValue.Escape(scopeRoot?.ScopePath ?? "(root)")} files={telemetry.SyncableFiles} changed={changed.Count}"
            + (vanished.Count > 0 ? $" deleted={vanished.Count}" : ""));
        if (changed.Count == 0 && vanished.Count == 0) return;
        using var uploadQueue = new DurableUploadQueueStore(Path.Combine(statePaths.ServiceRoot, "queue", "upload-queue.db"));
        var suppressUntilUtc = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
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
                if (TryGetRelativePath(folderPath, path, out var heldPath)) QuarantineLocalRemoval(heldPath, stateStore);
                continue;
            }
            await HandleWatcherDeleteAsync(path, folderPath, sync.ServerUrl, sharedHttpClient ?? httpClient, stateStore, localTrash, statePaths.ObjectsRoot, knownHashes, suppressUntilUtc,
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
