using VellaTor.Agent;
using VellaTor.AgentHost;
using VellaTor.Core.Sync;
using VellaTor.Core.Trash;

internal partial class Program
{
    /// <summary>
    /// Starts the daemon's live folder watcher (the FolderRunLocals closure of Program.Closures.FolderRunCallbacks.cs): changes, deletes
    /// and renames under the folder go through the watcher change paths on the folder's upload
    /// queue as they happen, between the passes; watcher errors degrade to the per-pass scan.
    /// </summary>
    private static FileSystemWatcher StartDaemonWatcher(string rootFolder, SyncStatePaths statePaths, string serverUrl, HttpClient httpClient,
        string? folderId, string deviceId, LocalStateStore stateStore, DurableUploadQueueStore uploadQueue, InboundMoveSuppressionRegistry inboundMoves,
        string[] args, CancellationTokenSource cts, out FolderRunLocals watcherScope)
    {
        var w = new FolderRunLocals
        {
            folderPath = rootFolder, serviceRoot = statePaths.ServiceRoot, objectsRoot = statePaths.ObjectsRoot, serverUrl = serverUrl,
            httpClient = httpClient, configuredFolderId = folderId ?? "", deviceId = deviceId, stateStore = stateStore,
            knownHashes = new(StringComparer.Ordinal), suppressUntilUtc = new(StringComparer.Ordinal), inMemoryStateGate = new object(),
            pathLocks = new PathLockRegistry(), excludePatterns = BuildExcludePatterns(""), uploadQueue = uploadQueue,
            maxUploadBytes = VellaTor.Agent.Program.ResolveDefaultMaxUploadBytes(), retryCount = 3, retryBaseDelay = TimeSpan.FromSeconds(1),
            shutdownScope = new ShutdownScope { cts = cts, args = args }, launcherPid = ResolveParentPid(args) ?? ResolveOwnerPid(args),
            fullScanScheduler = new FullScanScheduler(TimeSpan.FromSeconds(ReadEnvInt("VELLATOR_POLL_SECONDS", 25, 1, 300))),
            renameIntents = uploadQueue.RenameIntents ??= new RenameIntentCoordinator(),
            lateRenameConvergence = new(), remoteDirectoryRetirementEffects = new(), localEventsGate = new(), localFilesystemGeneration = new(),
            fingerprintVerificationLatch = new(), inboundMoveSuppressions = inboundMoves, markerSelfWriteSuppression = new(),
            pendingLocalRenameEchoes = new(), syncWatcherErrors = new(),
            localTrash = VersionHistoryContext.Trash ?? new(Path.Combine(statePaths.ServiceRoot, "trash")),
            watcher = new FileSystemWatcher(rootFolder) { IncludeSubdirectories = true },
            objectGcIntervalHours = ReadEnvInt(ObjectStoreGc.IntervalHoursVariable, (int)ObjectStoreGc.DefaultInterval.TotalHours, 1, 24 * 30),
            objectGcGraceHours = ReadEnvInt(ObjectStoreGc.GraceHoursVariable, (int)ObjectStoreGc.DefaultGrace.TotalHours, 1, 24 * 365),
            trashRetentionWake = new(() => RetentionPolicyKey.Of(RetentionPolicyFile.Read(statePaths.ServiceRoot))), trashRetentionMemory = new(), trashOccupancyThrottle = new(),
            // Upload refusals for a stale token ask the daemon's session refresh, as the idle poll's do.
            restagePollBudget = new(TimeSpan.FromSeconds(RestagePollBudget.DefaultBaseSeconds)) { AuthRefreshSignal = ChangeWaitAuthRefresh },
        };
        // Events held while a barrier was raised are delivered again once it is lowered.
        w.watcherDeliveryBarrier = new((path, kind) =>
        {
            var e = new FileSystemEventArgs(kind, Path.GetDirectoryName(path)!, Path.GetFileName(path));
            if (kind == WatcherChangeTypes.Deleted) w.OnWatcherDeleted(w.watcher, e); else w.OnWatcherChanged(w.watcher, e);
        });
        w.renameObservationPump = new(observation => { w.ProcessRenameObservation(observation); return Task.CompletedTask; }, _ => w.ReconcileRenameObservation(),
            ex => Console.WriteLine("[sync][WATCHER] rename observation failed: " + ex.GetType().Name), 1024, cts.Token);
        w.watcher.Changed += w.OnWatcherChanged;
        // The watcher is the retention sweep's notification edge: a retention-policy.json written into the service
        // directory (the launcher's versions dialog) wakes the sweep, which runs once the policy differs from the one applied.
        var retentionPolicyPath = Path.Combine(statePaths.ServiceRoot, RetentionPolicyFile.FileName);
        FileSystemEventHandler retentionPolicyEdge = (_, e) => { if (e.FullPath == retentionPolicyPath) w.trashRetentionWake.Signal(); };
        w.watcher.Changed += retentionPolicyEdge;
        w.watcher.Renamed += (sender, e) => retentionPolicyEdge(sender, e);
        w.watcher.Deleted += w.OnWatcherDeleted;
        w.watcher.Renamed += w.OnWatcherRenamed;
        w.watcher.Error += w.OnWatcherError;
        w.localEventsGate.MarkReady();
        watcherScope = w;
        // The agent stops when the launcher that started it exits, even when it was killed.
        if (w.launcherPid is not null)
            _ = new LauncherExitWatch { watcherScopeToStop = w, launcherStartTicks = (ResolveParentProcessCreatedAtUtc(args) ?? ResolveOwnerProcessCreatedAtUtc(args))?.UtcTicks }.StopOnLauncherExitAsync();
        // A watcher that cannot start (e.g. the inotify limit) leaves the per-pass scan to find changes.
        try { w.StartWatching(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { w.OnWatcherStartFailed(ex, true); }
        // The object store GC and the local trash retention sweep run beside the watcher for the agent's lifetime.
        _ = w.RunObjectStoreGcAsync();
        _ = w.RunTrashRetentionSweepAsync();
        return w.watcher;
    }
}
