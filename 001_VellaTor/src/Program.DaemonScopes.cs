/*
 * Supplies the small helpers and per-run state holders used by the sync daemon. SyncCallbacks
 * turns tuple slots, record fields and null checks into named predicates and selectors, and
 * records telemetry notices for background work that was put off. ShutdownScope owns the process
 * cancellation source and turns a console interrupt or SIGTERM into a cancellation, followed by a
 * forced exit with code 143 if the process is still alive fifteen seconds later. FolderSyncScope
 * holds all the state for one synced folder: paths, stores, HTTP client, watcher, throttles and
 * counters. Its methods read those fields, so callers can pass one method group instead of
 * threading each value through. Watcher creation events enter through OnWatcherCreated, which
 * filters and authorizes the event before handing it to a per-event scope for asynchronous
 * processing.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Authentication;
using System.Text.Json;
using System.Text.Json.Serialization;
using FastRsync.Signature;
using VellaTor.Agent;
using VellaTor.Agent.RemoteAccess;
using VellaTor.Core.Conflicts;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;
using VellaTor.Core.Trash;

partial class Program
{
    private sealed partial class SyncCallbacks
    {
        /// <summary>
        /// Only records a notice for a background upload that got HTTP 401. The message says a
        /// session refresh was requested, but this method does not request one itself.
        /// </summary>
        internal void CaptureUploadTokenRejected()
        {
            Telemetry.CaptureNotice("[sync] Background upload rejected (HTTP 401, stale token); requested a session refresh.", "sync-upload-rejected", new[] { "sync-background-upload-token-refresh" });
        }

        /// <summary>
        /// Shares the "sync-backpressure" category with CaptureLocalIoTimeout. The two notices
        /// differ only by their tag, so they can be told apart while still grouped together.
        /// </summary>
        internal void CaptureServerUnreachable()
        {
            Telemetry.CaptureNotice("[sync] Background sync operation deferred: server temporarily unreachable (connection refused / gateway 5xx / timeout); retry next cycle.", "sync-backpressure", new[] { "sync-background-server-unreachable" });
        }

        /// <summary>
        /// Reported under the staging category with its own tag. The change that caused it is left
        /// for the next cycle rather than retried here.
        /// </summary>
        internal void CaptureStagingFileChurn()
        {
            Telemetry.CaptureNotice("[sync] File changed on disk mid-staging; deferred to next cycle (transient — a persistent repeat can indicate low local disk).", "sync-staging", new[] { "sync-staging-file-churn" });
        }

        internal void CaptureLocalIoTimeout()
        {
            Telemetry.CaptureNotice("[sync] Background sync operation deferred because the sync folder did not respond; retry next cycle.", "sync-backpressure", new[] { "sync-background-local-io-timeout" });
        }

        /// <summary>
        /// Same null test as IsSessionPresent further down; both treat any non-null session as
        /// loaded, whatever its token state.
        /// </summary>
        internal bool IsSessionLoaded(AgentAuthSession loaded)
        {
            return loaded != null;
        }

        internal bool IsError(Exception e)
        {
            return e != null;
        }

        /// <summary>
        /// Unlike ToKeyedManifestEntry, there is no null guard here, so a null entry goes straight
        /// to KeyedContentIdentity.FromRelay.
        /// </summary>
        internal RestageNeededEntry ToKeyedRestageEntry(RestageNeededEntry entry)
        {
            return KeyedContentIdentity.FromRelay(entry);
        }

        internal bool IsRestageCandidate(RestageNeededEntry item)
        {
            // Office owner files are kept only when larger than 1024 bytes, so a 165-byte owner
            // file is dropped and a 2048-byte one is kept. Every other path is always a candidate.
            // A null path is checked as an empty string.
            return !InternalSyncArtifact.IsOfficeOwnerFile(item.RelativePath ?? string.Empty) || item.Size > 1024L;
        }

        internal bool SelectsForDrainWake(DurableUploadQueueEntry entry)
        {
            return PendingUploadDrainWake.Selects(entry.RelativePath);
        }

        internal long QueuedEntrySize(DurableUploadQueueEntry e)
        {
            return e.SizeBytes;
        }

        internal string QueuedEntryPath(DurableUploadQueueEntry e)
        {
            return e.RelativePath;
        }

        /// <summary>
        /// The batch result tuple is laid out as Item1 results, Item2 coordination error, Item3
        /// unreadable relay head, Item4 identity-history error and Item5 any other error. These
        /// accessors pick one slot each, and the Is* methods below test it for null.
        /// </summary>
        internal DeviceUploadCoordinationException CoordinationError((List<BatchUploadResultEntry>, DeviceUploadCoordinationException, RelayHeadUnreadableException, UploadIdentityHistoryUnavailableException, Exception) result)
        {
            return result.Item2;
        }

        internal bool IsCoordinationError(DeviceUploadCoordinationException error)
        {
            return error != null;
        }

        internal UploadIdentityHistoryUnavailableException IdentityHistoryError((List<BatchUploadResultEntry>, DeviceUploadCoordinationException, RelayHeadUnreadableException, UploadIdentityHistoryUnavailableException, Exception) result)
        {
            return result.Item4;
        }

        internal bool IsIdentityHistoryError(UploadIdentityHistoryUnavailableException error)
        {
            return error != null;
        }

        internal Exception OtherError((List<BatchUploadResultEntry>, DeviceUploadCoordinationException, RelayHeadUnreadableException, UploadIdentityHistoryUnavailableException, Exception) result)
        {
            return result.Item5;
        }

        internal bool IsOtherError(Exception error)
        {
            return error != null;
        }

        /// <summary>
        /// The weight is floored at 1 so empty files still count against a batch budget: 0 bytes
        /// weighs 1, 5000 bytes weighs 5000. UploadEntrySize below returns the raw size with no
        /// floor.
        /// </summary>
        internal long UploadWeight(DurableUploadQueueEntry entry)
        {
            return Math.Max(1L, entry.SizeBytes);
        }

        internal long UploadEntrySize(DurableUploadQueueEntry entry)
        {
            return entry.SizeBytes;
        }

        /// <summary>
        /// A negative value from GetRecordSize is clamped to 0, so it never lowers a running byte
        /// total.
        /// </summary>
        internal long RecordWeight(ServerFileRecord item)
        {
            return Math.Max(0L, GetRecordSize(item));
        }

        internal string RecordId(ServerFileRecord i)
        {
            return i.Id;
        }

        internal BatchDownloadManifestEntry ToKeyedManifestEntry(BatchDownloadManifestEntry entry)
        {
            // A null entry is passed through unchanged instead of being handed to FromRelay.
            return entry == null ? entry : KeyedContentIdentity.FromRelay(entry);
        }

        internal string ItemId(ServerFileRecord item)
        {
            return item.Id;
        }

        internal string ManifestEntryId(BatchDownloadManifestEntry entry)
        {
            return entry.Id;
        }

        internal bool IsDeletedOrUnkeyed(ServerFileRecord @record)
        {
            // True for tombstones and for any record whose content hash is not in keyed form;
            // either one is excluded from keyed-content handling.
            return @record.IsDeleted || !KeyedContentHash.IsKeyed(@record.ContentHash);
        }

        /// <summary>
        /// CountValue and SortCountValue read the same value. FormatCount and FormatSortedCount
        /// both render "key=value", so the pair ("upload", 3) becomes "upload=3".
        /// </summary>
        internal int CountValue(KeyValuePair<string, int> x)
        {
            return x.Value;
        }

        internal string FormatCount(KeyValuePair<string, int> x)
        {
            return $"{x.Key}={x.Value}";
        }

        internal int SortCountValue(KeyValuePair<string, int> x)
        {
            return x.Value;
        }

        internal string FormatSortedCount(KeyValuePair<string, int> x)
        {
            return $"{x.Key}={x.Value}";
        }

        internal bool CanUseRenameDestination(ScanRenameMatch match)
        {
            // A rename destination is allowed only when the policy accepts the new path given the
            // current mutation-quarantine flag.
            return AuthorizationRenameInferencePolicy.CanUseDestination(match.NewRelativePath, AgentReaderMode.IsMutationQuarantined);
        }

        internal (string, string) ToPathPair((string, string, string, LocalStateEntry) o)
        {
            // Keeps the two path strings and drops the third string and the state entry.
            return (o.Item1, o.Item2);
        }

        internal bool IsUnusableRecord(ServerFileRecord @record)
        {
            // A record is unusable when it is null, has a blank path, or is live but has no
            // content hash. A deleted record with no hash is still usable as a tombstone.
            // IsUnusableChangeRecord applies the same test.
            return @record == null || string.IsNullOrWhiteSpace(@record.RelativePath) || !@record.IsDeleted && string.IsNullOrWhiteSpace(@record.ContentHash);
        }

        internal bool IsUnusableChangeRecord(ServerFileRecord @record)
        {
            return @record == null || string.IsNullOrWhiteSpace(@record.RelativePath) || !@record.IsDeleted && string.IsNullOrWhiteSpace(@record.ContentHash);
        }

        /// <summary>
        /// Returns the task's AggregateException, which wraps the fault rather than unwrapping it.
        /// </summary>
        internal AggregateException FaultOf(Task<(List<ServerFileRecord>, int?)> faulted)
        {
            return faulted.Exception;
        }

        internal Task<string> HashFileAsync(string path)
        {
            // Passes the default token, so hashing started through this helper cannot be
            // cancelled.
            return ComputeFileHashAsync(path, default);
        }

        internal bool IsSessionPresent(AgentAuthSession loaded)
        {
            return loaded != null;
        }
    }

    private sealed class ShutdownScope
    {
        /// <summary>
        /// Cancelled by RequestShutdown. OnUnhandledException reads it to tell an expected shutdown
        /// cancellation from a crash.
        /// </summary>
        public CancellationTokenSource cts;
        /// <summary>
        /// Command-line arguments; FolderSyncScope.ResolveBrowseRoot reads the exclude argument
        /// from this array.
        /// </summary>
        public string[] args;

        internal void OnCancelKeyPress(object sender, ConsoleCancelEventArgs eventArgs)
        {
            // Setting Cancel keeps the runtime from ending the process at once, so the cooperative
            // shutdown in RequestShutdown can run.
            eventArgs.Cancel = true;
            RequestShutdown("console interrupt");
        }

        internal void RequestShutdown(string reason)
        {
            Console.WriteLine("[sync] Shutdown requested (" + reason + ") — stopping…");
            // Cancellation comes first so workers start stopping. The detached watchdog then exits
            // with 143, the same code as the clean exits in OnUnhandledException, if the process
            // is still running 15 seconds later. Each call starts its own watchdog.
            cts.Cancel();
            Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(15));
                Console.WriteLine("[sync] Graceful shutdown stalled — forcing exit.");
                Environment.Exit(143);
            });
        }

        internal void OnSigterm(PosixSignalContext context)
        {
            // Cancelling the signal context suppresses the default termination, so SIGTERM follows
            // the same graceful path as a console interrupt.
            context.Cancel = true;
            RequestShutdown("SIGTERM");
        }
    }

    private sealed partial class FolderSyncScope
    {
        /// <summary>
        /// Absolute root of the synced folder. Relative paths throughout are joined onto it after
        /// their '/' separators are converted to the platform separator.
        /// </summary>
        public string folderPath;
        public string serviceRoot;
        public string stateRoot;
        public string objectsRoot;
        public string trashRoot;
        public string queueRoot;
        public string downloadsRoot;
        public string signaturesRoot;
        public IReadOnlyList<string> startupServicePaths;
        public bool rootWasEstablished;
        public string configuredDeviceId;
        public TimeSpan rootStartupTimeout;
        public LocalStateStore stateStore;
        public string configuredFolderId;
        public string deviceId;
        /// <summary>
        /// Sent as AssignmentGeneration in status reports such as the startup-blocked report below.
        /// </summary>
        public long syncProgressGeneration;
        public string serverUrl;
        public HttpClient httpClient;
        public int retryCount;
        public TimeSpan retryBaseDelay;
        public HashSet<string> excludePatterns;
        public AuthorizationMutationQuarantineStore mutationQuarantine;
        public RenameIntentCoordinator renameIntents;
        public Dictionary<string, DateTimeOffset> suppressUntilUtc;
        /// <summary>
        /// Lock object passed with suppressUntilUtc to SuppressWatcherEvents, so the suppression
        /// map is guarded by the same gate.
        /// </summary>
        public object inMemoryStateGate;
        public AgentAuthSession authSession;
        public DurableUploadQueueStore uploadQueue;
        public FullScanScheduler fullScanScheduler;
        public List<string> browseRoots;
        public ManagedAuthState standaloneBrowseAuthState;
        public CancellationTokenSource browseCts;
        public BackgroundAuthRefreshSignal backgroundAuthRefresh;
        /// <summary>
        /// Position in shutdown.args of the optional exclude argument. ResolveBrowseRoot checks the
        /// array length first and uses null when the argument is absent.
        /// </summary>
        public int excludeArgIndex;
        public LateRenameConvergence lateRenameConvergence;
        public RemoteDirectoryRetirementEffects remoteDirectoryRetirementEffects;
        public WatcherDeliveryBarrier watcherDeliveryBarrier;
        public LocalEventsStartupGate localEventsGate;
        public LocalFilesystemSnapshotGeneration localFilesystemGeneration;
        public FingerprintVerificationLatch fingerprintVerificationLatch;
        public InboundMoveSuppressionRegistry inboundMoveSuppressions;
        public LocalMarkerSelfWriteSuppression markerSelfWriteSuppression;
        public bool verboseWatcherLogs;
        public Dictionary<string, string> knownHashes;
        public PathLockRegistry pathLocks;
        public long maxUploadBytes;
        public LocalTrashStore localTrash;
        public PendingLocalRenameEchoRegistry pendingLocalRenameEchoes;
        public RenameObservationPump<(RenamedEventArgs, LocalMutationAuthorizationObservation, bool)> renameObservationPump;
        public SyncWatcherErrorThrottle syncWatcherErrors;
        public FileSystemWatcher watcher;
        public TimeSpan watcherStartDegradeDelay;
        public DateTimeOffset lastWatcherStartDegradeUtc;
        public int? launcherPid;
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
        public UploadsHeldStatusRelease uploadsHeldStatusRelease;
        public ScanTelemetry scanTelemetry;
        public int lastKnownUnauthorizedLocalChanges;
        public ConcurrentDictionary<string, byte> heartbeatFaultsCaptured;
        public int activeUploadProgressReportInFlight;
        public SyncProgressReporter syncProgressReporter;
        public TimeSpan syncProgressReportInterval;
        public string syncStatusAgentInstanceId;
        public int peerExcludedItemsLatch;
        public ChangeWaitRecovery changeWaitRecovery;
        public string apiToken;
        public bool batchEnabled;
        public int uploadBatchMaxFiles;
        public long uploadBatchTargetBytes;
        public long batchFileSizeThreshold;
        public int localPullInProgress;
        public int localScanInProgress;
        public string configuredUserId;
        public long changeCursor;
        public bool startupPrimingPending;
        public IReadOnlyList<BlockedDownloadRecord> blockedDownloadsAwaitingManifest;
        public int changeFeedPageLimit;
        public TimeSpan changeFeedReadTimeout;
        public Dictionary<string, ServerFileRecord> blockedRetryItems;
        public BlockedDownloadRetryThrottle blockedRetryThrottle;
        public HeldRestoreScope heldRestoreScope;
        public BlockedRetrySet<ServerFileRecord> blockedRetries;
        public HashSet<string> reportedCaseOnlyCollisions;
        public SyncFailureEpisodeGate backgroundIoFailureGate;
        public ShutdownScope shutdown;

        internal bool HasConfiguredFolderKey()
        {
            // True only when a configured folder key can be read for this folder path.
            return FolderKeyHandoff.TryReadConfigured(folderPath) != null;
        }

        internal RootStartupResult PrepareRoot()
        {
            // Every service subdirectory startup must ensure, including the two request-queue
            // directories whose locations are resolved from serviceRoot.
            string[] serviceDirectories = new[]
            {
                objectsRoot,
                trashRoot,
                stateRoot,
                queueRoot,
                downloadsRoot,
                signaturesRoot,
                PreservedLocalRequestQueue.ResolveDirectory(serviceRoot),
                VersionRevertRequestQueue.ResolveDirectory(serviceRoot),
            };
            // Filesystem and safety operations are bundled as delegates for the root startup
            // routine. The materialization-failed delegate is the negation of
            // TryRequestMaterialization. Root identity capture is supplied only on Windows;
            // elsewhere it is null.
            var io = new RootStartupIo(
                Directory.Exists,
                path => Directory.CreateDirectory(path),
                FolderSessionPathSafety.IsSafeFolderSessionPath,
                HideServiceDirectory,
                ReadFolderMarker,
                FolderSessionPathSafety.IsMaterializationPending,
                path => !FolderSessionPathSafety.TryRequestMaterialization(path),
                OperatingSystem.IsWindows() ? new Action<string>(root => RootedInboundMutation.CaptureRootIdentity(root)) : null);
            // Preparation uses rootWasEstablished, the configured device id and rootStartupTimeout
            // to decide how to set up the root and how long to wait for it.
            return AgentRootStartup.Prepare(folderPath, serviceRoot, stateRoot, serviceDirectories, startupServicePaths, rootWasEstablished, configuredDeviceId, io, rootStartupTimeout);
        }

        internal bool RequestServicePathMaterialization(string path)
        {
            // The path argument is ignored. The result is true if any startup service path accepts
            // a materialization request, and Any stops at the first acceptance, so later paths are
            // not asked.
            return startupServicePaths.Any(FolderSessionPathSafety.TryRequestMaterialization);
        }

        internal void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception. In that case the cast yields null, which
            // the ?. accesses and the else branch below handle.
            Exception exception = e.ExceptionObject as Exception;
            // The failure is classified from the exception, whether shutdown was already
            // requested, and whether the sync root has vanished. Each case gets a different exit
            // path.
            AgentShutdownDisposition disposition = AgentShutdownExitPolicy.Classify(exception, shutdown.cts.IsCancellationRequested, SyncRootGuard.RootIsGone(folderPath));
            if (disposition == AgentShutdownDisposition.CleanShutdown)
            {
                Console.WriteLine("[sync] Background task canceled during shutdown (" + exception?.GetType().Name + ") — expected, not a crash.");
                // Output is flushed before Environment.Exit so the last log line is not lost when
                // the process ends.
                Console.Out.Flush();
                Environment.Exit(143);
                return;
            }
            if (disposition == AgentShutdownDisposition.SyncRootRemoved)
            {
                Console.WriteLine($"[sync][REMOVED] reason=SYNC_FOLDER_REMOVED Sync folder was deleted ({LogValue.Escape(folderPath)}); stopping sync for this folder.");
                Console.Out.Flush();
                Environment.Exit(143);
                return;
            }
            // For a real fault, the handler logs, sends telemetry and waits up to 3000 ms for it
            // to flush. It does not call Exit, so termination follows e.IsTerminating.
            Console.WriteLine($"[sync][FATAL] reason=INTERNAL_ERROR Unhandled exception on a background thread (terminating={e.IsTerminating}): {exception?.GetType().Name}: {exception?.Message}");
            Console.Out.Flush();
            try
            {
                if (exception != null)
                {
                    Telemetry.CaptureError($"Agent fatal: unhandled background-thread exception (terminating={e.IsTerminating})", exception);
                }
                else
                {
                    Telemetry.CaptureError("Agent fatal: unhandled background-thread exception (no exception object)", exception);
                }
                Telemetry.Flush(3000);
            }
            catch
            {
            }
        }

        internal IEnumerable<string> EnumerateSyncedHashes()
        {
            return stateStore.EnumerateSyncedHashes();
        }

        internal void ReportQuarantineStorageUnavailable(Exception exception)
        {
            // The diagnostic is built for the startup-open stage, the stage that applies before
            // any sync worker has run.
            string diagnostic = AuthorizationMutationQuarantineStore.StorageFailureDiagnostic(AuthorizationMutationQuarantineStore.StorageFailureStage.StartupOpen, exception, false);
            Console.WriteLine("[sync][STATE] Authorization quarantine storage unavailable (" + diagnostic + "); sync workers have not started and this folder will retry automatically.");
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // The blocked report starts at sequence 1 because no earlier status has been sent. The
            // agent instance id is "deviceId:pid", for example "dev1:4120".
            var report = new SyncStatusReport
            {
                FolderId = configuredFolderId,
                Phase = SyncPhase.Blocked,
                Cause = SyncCause.LocalStateUnavailable,
                ReportedAtUtc = now,
                AgentInstanceId = $"{deviceId}:{Environment.ProcessId}",
                ReportSequence = 1L,
                AssignmentGeneration = syncProgressGeneration,
            };
            // Issues are projected from the finished report, so the report is built first and then
            // copied with a with-expression that adds Issues and marks them complete.
            report = report with
            {
                Issues = SyncStatusIssueProjection.FromReport(report, report.AgentInstanceId, report.ReportSequence, report.AssignmentGeneration, now, false, false, false, false, false, default(SyncStatusIssueReason?), default(SyncRelayCapacity)),
                IssuesComplete = true,
            };
            Console.WriteLine(report.ToLogLine());
            Console.Out.Flush();
            Telemetry.CaptureNotice("Authorization quarantine storage unavailable at startup (" + diagnostic + ")", "sync", new[] { "authorization-quarantine-startup-unavailable" });
        }

        internal async Task<IReadOnlyList<RenameManifestEntry>> FetchRenameManifestAsync(CancellationToken token)
        {
            // Fetches the full server manifest, then flattens each record into zero or more rename
            // entries keyed by the record's identity.
            List<ServerFileRecord> records = await FetchManifestAsync(serverUrl, httpClient, retryCount, retryBaseDelay, token);
            return records.SelectMany(item => RenameManifestEntry.FromRelayRecord(item, GetRecordIdentity(item))).ToArray();
        }

        internal bool IsPreservableLocalPath(string relativePath)
        {
            // The relative path must pass the safety check before it is combined with the root.
            if (!PreservedLocalResolution.IsSafeRelativePath(relativePath))
            {
                return false;
            }
            string fullPath = Path.Combine(folderPath, relativePath.Replace('/', Path.DirectorySeparatorChar));
            // Only the failure result is used. The path is accepted unless resolution reports
            // Invalid, the full path stays inside the root, and it is not excluded.
            RootedPathGuard.ResolveExistingPath(folderPath, relativePath, out RootedPathResolutionFailure failure);
            return failure != RootedPathResolutionFailure.Invalid && IsInsideRoot(folderPath, fullPath) && !IsExcluded(fullPath, folderPath, excludePatterns);
        }

        internal void AnnounceLocalRename(string oldPath, string newPath, bool directory, string receipt, int sourceVersion, string sourceHash, bool sourceDirectoryRoot, Func<bool> verifySource)
        {
            // The whole decision runs under a freshly taken mutation authorization.
            AgentReaderMode.WithFreshMutationAuthorization(() =>
            {
                // A case-only rename is one where the paths differ ordinally but match ignoring
                // case, such as "Docs/a.txt" to "Docs/A.txt". It is handled here for files and for
                // a rename's directory root, but not for entries inside a renamed directory.
                if ((!directory || sourceDirectoryRoot)
                    && !string.Equals(oldPath, newPath, StringComparison.Ordinal)
                    && string.Equals(oldPath, newPath, StringComparison.OrdinalIgnoreCase))
                {
                    // For a directory root, the quarantine completes the case rename and uses a
                    // state-store callback to retire the old spelling.
                    if (sourceDirectoryRoot)
                    {
                        mutationQuarantine.TryCompleteLocalCaseRenameSource(oldPath, newPath, receipt, () => stateStore.TryRetireCaseSpelling(oldPath, newPath, sourceVersion, sourceHash, true), true);
                        return;
                    }
                    // A file's case-only rename applies the accepted receipt to the full old and
                    // new paths, with verifySource available to that policy.
                    LocalSavePathPolicy.ApplyAcceptedCaseReceipt(
                        Path.Combine(folderPath, oldPath.Replace('/', Path.DirectorySeparatorChar)),
                        Path.Combine(folderPath, newPath.Replace('/', Path.DirectorySeparatorChar)),
                        folderPath, stateStore, mutationQuarantine, receipt, sourceVersion, sourceHash, verifySource);
                    return;
                }
                // The notice is logged only when at least one entry was marked as announced.
                if (mutationQuarantine.MarkLocalRenameAnnounced(oldPath, newPath, directory, receipt) > 0)
                {
                    Console.WriteLine($"[sync][IMPORTANT][LOCAL-RENAME-ANNOUNCED] {LogValue.Escape(oldPath)} -> {LogValue.Escape(newPath)} " + "(other devices move an unchanged copy; an edited copy keeps both names)");
                }
            });
        }

        internal Task<HttpResponseMessage> StartRenameHint(RenameIntent intent, Func<Task<HttpResponseMessage>> start)
        {
            return renameIntents.StartHintPublication(intent, start);
        }

        internal string ClaimRenameProvenance(string relativePath)
        {
            // Provenance is claimed only when there is exactly one rename source whose state entry
            // exists, has a version above zero and has a non-empty last synced hash. For example,
            // two sources, version 0 or an empty hash all give null.
            IReadOnlyList<string> sources = mutationQuarantine.RenameSourcesOf(relativePath);
            if (sources.Count != 1)
            {
                return null;
            }
            LocalStateEntry entry = stateStore.Get(sources[0]);
            if (entry == null || entry.Version <= 0)
            {
                return null;
            }
            string hash = entry.LastSyncedHash;
            if (string.IsNullOrEmpty(hash))
            {
                return null;
            }
            return RenameProvenance.Claim(sources[0], hash);
        }

        internal IEnumerable<LocalStateEntry> EnumerateAllStates()
        {
            // Reads the state in pages of 2000 entries instead of loading everything at once.
            return stateStore.EnumerateAllPaged(2000);
        }

        internal RetentionPolicyKey ReadRetentionPolicyKey()
        {
            return RetentionPolicyKey.Of(RetentionPolicyFile.Read(serviceRoot));
        }

        internal bool IsUsableQueuedPath(string relativePath)
        {
            return renameIntents.IsUsableQueuedPath(relativePath);
        }

        internal void SuppressPath(string path, DateTimeOffset until)
        {
            // Suppresses watcher events for the path until the given time, using the folder's
            // shared suppression map and its lock.
            SuppressWatcherEvents(path, suppressUntilUtc, inMemoryStateGate, until);
        }

        internal string CurrentAccessToken()
        {
            // Reads the field at call time, so a session that replaced authSession is picked up by
            // later calls. CurrentSession relies on the same behaviour.
            return authSession.AccessToken;
        }

        internal bool IsExcludedPath(string fullPath)
        {
            return IsExcluded(fullPath, folderPath, excludePatterns);
        }

        internal void ScheduleIntegrityHealIfPending()
        {
            // When the captured conflict-recovery scope is complete, it is used as the source of
            // upload state; otherwise the durable upload queue is. The heal is tied to the current
            // authorization epoch.
            UploadConflictRecoveryScope scope = UploadOperationConflictRecovery.CaptureScope(serverUrl, configuredFolderId);
            UploadFileStabilityTracker.Current.ScheduleIntegrityHealIfPending(
                folderPath,
                scope.IsComplete ? scope : uploadQueue,
                AgentReaderMode.PeekMutationAuthorization().Epoch,
                fullScanScheduler,
                DateTimeOffset.UtcNow);
        }

        internal Task RunPresenceHeartbeat()
        {
            // The presence heartbeat reuses the remote browse loop. CurrentSession is passed as a
            // delegate so each iteration sees the current session, and a failing heartbeat reports
            // itself stopped without ending folder sync.
            return RunRemoteBrowseLoopAsync(
                serverUrl,
                browseRoots,
                CurrentSession,
                deviceId,
                standaloneBrowseAuthState,
                SyncCallbacks.Instance.ReportPresenceStopped,
                browseCts,
                backgroundAuthRefresh.Request,
                "Presence heartbeat stopped for this process; folder sync continues. Sign in again on this device if peers keep showing it offline.",
                true,
                ResolveBrowseRoot,
                new ValueHolder<string>(configuredFolderId),
                false,
                LauncherFolderBrowsePolicy.ForThisComputer());
        }

        internal AgentAuthSession CurrentSession()
        {
            return authSession;
        }

        internal BrowseFolderRoot ResolveBrowseRoot(string id)
        {
            // Only this scope's own folder id resolves, compared ordinally; any other id gives
            // null.
            if (!string.Equals(id, configuredFolderId, StringComparison.Ordinal))
            {
                return null;
            }
            return new BrowseFolderRoot(folderPath, shutdown.args.Length > excludeArgIndex ? shutdown.args[excludeArgIndex] : null);
        }

        internal void OnWatcherCreated(object sender, FileSystemEventArgs e)
        {
            // A per-event scope carries the event and this owner, so a deferred replay and the
            // asynchronous processing work on the same state.
            var created = new WatcherCreatedScope();
            created.owner = this;
            created.e = e;
            // The path's presence is recorded before any filtering, so even events dropped below
            // still count toward rename convergence.
            lateRenameConvergence.ObservePresent(created.e.FullPath);
            using (remoteDirectoryRetirementEffects.EnterNativeObservation(created.e.FullPath, null))
            {
                // The delivery barrier may take over the event entirely, in which case nothing
                // else here runs.
                if (watcherDeliveryBarrier.TryHandle(created.e.FullPath, WatcherChangeTypes.Created))
                {
                    return;
                }
                remoteDirectoryRetirementEffects.ObserveCreated(created.e.FullPath, null);
                // The checks run left to right. When the startup gate defers the event, it queues
                // ReplayWhenReady and the remaining filters are skipped for now. Otherwise the
                // event is dropped for unwatchable or excluded paths and for new Mac save
                // temporaries.
                if (localEventsGate.DeferUntilReady(created.ReplayWhenReady)
                    || !IsWatchablePath(created.e.FullPath)
                    || IsExcluded(created.e.FullPath, folderPath, excludePatterns)
                    || LocalSavePathPolicy.IsNewMacSaveTemporary(created.e.FullPath, folderPath, stateStore, default(DateTimeOffset?)))
                {
                    return;
                }
                // A path that cannot be made relative to the folder root is dropped.
                if (!TryGetRelativePath(folderPath, created.e.FullPath, out created.observedRelativePath))
                {
                    return;
                }
                // The local generation is bumped and fingerprint verification is marked pending
                // before authorization starts, so a creation that is later rejected still marks
                // local state as changed.
                localFilesystemGeneration.Record(WatcherChangeTypes.Created, created.e.FullPath, null);
                fingerprintVerificationLatch.SetPending();
                // The authorization lease taken here is owned by the created scope. It is disposed
                // right here on the reconciliation path; otherwise it travels with the scope into
                // processing.
                created.authorizationLease = AgentReaderMode.BeginMutationAuthorization();
                created.authorizationObservation = created.authorizationLease.Observation;
                AuthorizationQuarantineEntry quarantine = AgentReaderMode.GetMutationQuarantine(created.observedRelativePath);
                // heldHere is cleared before the reconciliation check, which receives
                // created.TryHoldHere as a callback, so ownHold below depends only on this check.
                created.heldHere = false;
                // When reconciliation is needed, unauthorized reconciliation is required, the
                // lease is released and an integrity heal is requested instead of processing the
                // event.
                if (AgentReaderMode.WatcherMutationNeedsReconciliation(created.authorizationObservation, created.IsQuarantined, created.TryHoldHere))
                {
                    AgentReaderMode.RequireUnauthorizedReconciliation();
                    created.authorizationLease.Dispose();
                    fullScanScheduler.RequestIntegrityHeal();
                    return;
                }
                // A watcher hold is captured only when the check marked this event as holding its
                // own quarantine entry.
                created.ownHold = created.heldHere ? AgentReaderMode.CaptureOwnWatcherHold(quarantine, created.observedRelativePath) : null;
                RunWatcherTask(created.ProcessCreatedAsync);
            }
        }
    }
}
