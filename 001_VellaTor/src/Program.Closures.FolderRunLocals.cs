using System.Collections.Concurrent;
using VellaTor.Agent;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;
using VellaTor.Core.Trash;

internal partial class Program
{
    /// <summary>
    /// The daemon's captured locals as the watcher, restage, trash and progress callbacks of
    /// Program.Closures.FolderRunCallbacks.cs read them. The daemon creates one per folder run and sets these from its
    /// locals of the same name.
    /// </summary>
    private sealed partial class FolderRunLocals
    {
        public string folderPath;
        public string serviceRoot;
        public string objectsRoot;
        public string serverUrl;
        public HttpClient httpClient;
        public string configuredFolderId;
        public string deviceId;
        public LocalStateStore stateStore;
        public Dictionary<string, string> knownHashes;
        public Dictionary<string, DateTimeOffset> suppressUntilUtc;
        public object inMemoryStateGate;
        public PathLockRegistry pathLocks;
        public HashSet<string> excludePatterns;
        public DurableUploadQueueStore uploadQueue;
        public long maxUploadBytes;
        public int retryCount;
        public TimeSpan retryBaseDelay;
        public bool verboseWatcherLogs;
        public int? launcherPid;
        public ShutdownScope shutdownScope;

        public FileSystemWatcher watcher;
        public FullScanScheduler fullScanScheduler;
        public RenameIntentCoordinator renameIntents;
        public LateRenameConvergence lateRenameConvergence;
        public RemoteDirectoryRetirementEffects remoteDirectoryRetirementEffects;
        public WatcherDeliveryBarrier watcherDeliveryBarrier;
        public LocalEventsStartupGate localEventsGate;
        public LocalFilesystemSnapshotGeneration localFilesystemGeneration;
        public FingerprintVerificationLatch fingerprintVerificationLatch;
        public InboundMoveSuppressionRegistry inboundMoveSuppressions;
        public LocalMarkerSelfWriteSuppression markerSelfWriteSuppression;
        public PendingLocalRenameEchoRegistry pendingLocalRenameEchoes;
        public RenameObservationPump<(RenamedEventArgs, LocalMutationAuthorizationObservation, bool)> renameObservationPump;
        public SyncWatcherErrorThrottle syncWatcherErrors;
        /// <summary>Watcher and restage tasks queued by <see cref="QueueWatcherWork"/> and not yet finished.</summary>
        public int queuedWatcherWork;
        public TimeSpan watcherStartDegradeDelay;
        public DateTimeOffset lastWatcherStartDegradeUtc;

        public LocalTrashStore localTrash;
        public int objectGcIntervalHours;
        public int objectGcGraceHours;
        public RetentionSweepWake trashRetentionWake;
        public TrashRetentionMemory trashRetentionMemory;
        public TimeSpan? trashRetentionOverride;
        public long? trashMaxBytesOverride;
        public int trashUnknownTierSkips;
        public OccupancyNoticeThrottle trashOccupancyThrottle;

        public RestagePollBudget restagePollBudget;
        public RestageDonorSnapshot restageDonorSnapshot;
        public RestageFailureState restageFailures;
        public FullManifestReconcileRequest fullManifestReconcile;

        public HashSet<string> encryptedDownloadsAwaitingFolderKey;
        public E2ePlaintextRefusalHolds e2ePlaintextRefusals;
        public long e2ePlaintextEpochThisCycle;

        public int statusResendRequested;
        public long syncStatusSequence;
        public long syncProgressGeneration;
        public UploadsHeldStatusRelease uploadsHeldStatusRelease;
        public ScanTelemetry scanTelemetry;
        public int lastKnownUnauthorizedLocalChanges;
        public ConcurrentDictionary<string, byte> heartbeatFaultsCaptured;
        public int activeUploadProgressReportInFlight;
        public SyncProgressReporter syncProgressReporter;
        public TimeSpan syncProgressReportInterval;

        /// <summary>Cached delegates the handlers create on first use.</summary>
        public Func<string, bool> renameCandidateFilter;
        public Func<IReadOnlySet<string>> inUseHashesSource;
        public Action<RestageDonorSnapshot> donorSnapshotSink;

        /// <summary>
        /// Queues one watcher or restage task off the callback thread. A failure is logged and
        /// asks for an integrity heal, since the event it carried was not applied.
        /// </summary>
        internal void QueueWatcherWork(Func<Task> work)
        {
            var bearer = httpClient.DefaultRequestHeaders.Authorization?.Parameter ?? "";
            Interlocked.Increment(ref queuedWatcherWork);
            _ = Task.Run(async () =>
            {
                try
                {
                    await work();
                    restagePollBudget.RecordUploadAccepted();
                }
                catch (OperationCanceledException) when (shutdownScope.cts.IsCancellationRequested)
                {
                }
                catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // A background upload refused for a stale token asks the daemon's loop for a session
                    // refresh (the first two of an episode); the integrity heal sends the change again.
                    restagePollBudget.RecordUploadUnauthorized(configuredFolderId, bearer, httpClient.DefaultRequestHeaders.Authorization?.Parameter ?? "");
                    Console.WriteLine("[sync][AUTH] A background upload was refused (HTTP 401, stale token); requested a session refresh.");
                    SyncCallbacks.Instance.CaptureUploadTokenRejected();
                    fullScanScheduler.RequestIntegrityHeal();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[sync][WATCHER] queued change failed: " + ex.GetType().Name + ": " + LogValue.Escape(ex.Message));
                    fullScanScheduler.RequestIntegrityHeal();
                }
                finally
                {
                    Interlocked.Decrement(ref queuedWatcherWork);
                }
            });
        }

        /// <summary>
        /// A queued change or a restage run has finished: the pending counts the folder reports
        /// moved, so the next status heartbeat is sent without waiting for its interval.
        /// </summary>
        internal void OnQueuedWorkFinished() => RequestStatusResend();
    }

    /// <summary>Cached static delegates of the daemon's capture-free lambdas.</summary>
    private static class StaticLambdaCache
    {
        public static Action<string>? consoleWriteLine;
    }

    private sealed class DeferredRenameReplay
    {
        public static readonly DeferredRenameReplay instance = new();
        public static Func<bool>? cachedReplay;

        /// <summary>
        /// Replay of a rename deferred before local events were ready. The rename is already in
        /// the rename journal, so the replay only reports that the startup reconcile has work.
        /// </summary>
        internal bool ReplayDeferredRename() => true;
    }
}
