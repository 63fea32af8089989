/*
 * Closure-state classes for the folder sync loop: each holds captured locals as fields and exposes
 * small methods that callers pass as delegates or run as queued work. Parallel chunk uploads share
 * one stream semaphore whose size is trimmed and restored at run time: a refusal records an owed
 * stream, the next slot a worker returns is withheld instead of released, and a run of
 * acknowledged chunks gives a stream back. Watcher change and rename states run one event each and
 * always dispose their authorization lease and report the queued work as finished. The fetch
 * classes build a fresh request for every retry attempt and bound snapshot pages with a deadline,
 * while the rest resolve relative sync paths against the folder root.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Linq;
using System.Text.Json;
using System.IO.Enumeration;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using VellaTor.Core;
using VellaTor.Core.Conflicts;
using VellaTor.Core.NetworkFallback;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;
using VellaTor.Agent;

internal partial class Program
{
    private sealed partial class ParallelChunkWorkers
    {
        /// <summary>
        /// A pending yield is paid here rather than at refusal time: one owed stream becomes
        /// withheld and the semaphore is not released, so the number of slots a worker can take
        /// drops by one. Example: workerCount 4, owed 1, withheld 0; the next return leaves owed 0,
        /// withheld 1, and at most 3 streams run.
        /// </summary>
        internal void ReleaseStreamSlot()
        {
            lock (this.streamGate)
            {
                if (this.streamsOwed > 0)
                {
                    int count = this.streamsOwed;
                    this.streamsOwed = count - 1;
                    count = this.streamsWithheld;
                    this.streamsWithheld = count + 1;
                    return;
                }
            }
            this.streamSlots.Release();
        }
        internal void RecordChunkRefusal(int chunkIndex, TspuStagingRefusedException refusal)
        {
            lock (this.streamGate)
            {
                long tickCount = Environment.TickCount64;
                bool repeatedWithoutProgress = this.ackedChunksAtChunkRefusal.TryGetValue(chunkIndex, out int ackedAtRefusal) && ackedAtRefusal == this.ackedChunks;
                // The stream yields on a "tspu_staging_busy" refusal, on a second refusal of the
                // same chunk with no ack since its last refusal, or on a refusal inside
                // RepeatedRefusalWindow of the previous one when chunks were acked in between;
                // long.MinValue in lastRefusalTick means no earlier refusal.
                bool yieldStream = refusal.Error == "tspu_staging_busy" || repeatedWithoutProgress
                    || (this.lastRefusalTick != long.MinValue
                        && tickCount - this.lastRefusalTick < (long)TspuStagingRefusal.RepeatedRefusalWindow.TotalMilliseconds
                        && this.ackedChunks > this.ackedChunksAtLastRefusal);
                // These baselines feed the next call's checks, and zeroing ackStreak makes a
                // restore wait for a fresh run of acks after this refusal.
                this.ackedChunksAtChunkRefusal[chunkIndex] = this.ackedChunks;
                this.lastRefusalTick = tickCount;
                this.ackedChunksAtLastRefusal = this.ackedChunks;
                this.ackStreak = 0;
                // Active streams are those neither owed nor withheld; a yield needs more than one,
                // so the last stream is never given up. Example: workerCount 3, withheld 1, owed 0
                // gives 2 active, so owed rises to 1 and the log reads 2 -> 1.
                int activeStreams = this.workerCount - this.streamsOwed - this.streamsWithheld;
                if (yieldStream && activeStreams > 1)
                {
                    // Only the debt is recorded here; the slot is actually held back when a worker
                    // next calls ReleaseStreamSlot.
                    this.streamsOwed++;
                    Console.WriteLine("[sync] Parallel upload: " + LogValue.Escape(this.chunkedSession.sessionState.entry.RelativePath) + $" TSPU staging is full; streams {activeStreams} -> {activeStreams - 1}");
                }
            }
        }
        internal void RecordChunkAck()
        {
            bool releaseOwedStream = false;
            lock (this.streamGate)
            {
                this.ackedChunks++;
                // The streak counter is bumped before the test, so it keeps counting even while no
                // stream is reduced; a restore happens only once the streak reaches
                // StreamRestoreAfterAckedChunks and at least one stream is owed or withheld.
                if (++this.ackStreak < TspuStagingRefusal.StreamRestoreAfterAckedChunks
                    || this.streamsOwed + this.streamsWithheld == 0)
                    return;
                this.ackStreak = 0;
                // Computed before the decrement, so this is the current active count and the log
                // shows it growing by one.
                int streamsAfter = this.workerCount - this.streamsOwed
                    - this.streamsWithheld;
                // An unpaid debt is cancelled first, and that needs no semaphore change because
                // the slot was never taken out; only a withheld stream needs a real Release.
                if (this.streamsOwed > 0) this.streamsOwed--;
                else
                {
                    this.streamsWithheld--; releaseOwedStream = true;
                }
                Console.WriteLine($"[sync] Parallel upload: {LogValue.Escape(this.chunkedSession.sessionState.entry.RelativePath)} " +
                    $"TSPU staging accepts again; streams {streamsAfter} -> {streamsAfter + 1}");
            }
            // The release runs after streamGate is left, driven by the flag set inside the lock.
            if (releaseOwedStream) this.streamSlots.Release();
        }
        /// <summary>
        /// Each worker loops taking a slot, dequeuing a chunk and sending it; a refused chunk is
        /// retried by the same worker after a delay, and it gives up its slot while waiting so
        /// other workers can use it.
        /// </summary>
        internal async Task RunChunkWorkerAsync()
        {
            TspuStagingRefusedException? refusal;
            try
            {
                while (!this.uploadCts.IsCancellationRequested)
                {
                    await this.streamSlots.WaitAsync(this.uploadCts.Token);
                    int chunkIndex;
                    // An empty queue means no work remains. The slot is handed back through ReleaseStreamSlot,
                    // which may withhold it if a yield is pending, and the worker exits.
                    if (!this.chunkQueue.TryDequeue(out chunkIndex))
                    {
                        this.ReleaseStreamSlot();
                        return;
                    }
                    while (true)
                    {
                        refusal = null;
                        try
                        {
                            // On success the ack is recorded before the slot is returned, so a
                            // restore triggered by this ack and any withholding in
                            // ReleaseStreamSlot see the updated counts.
                            await this.chunkedSession.SendChunk(chunkIndex, this.uploadCts.Token);
                            this.RecordChunkAck();
                            this.ReleaseStreamSlot();
                            break;
                        }
                        catch (TspuStagingRefusedException ex)
                        {
                            refusal = ex;
                        }
                        if (refusal != null)
                        {
                            // The retry delay is taken from the session before RecordChunkRefusal
                            // updates the refusal bookkeeping for this chunk.
                            TimeSpan delay = this.chunkedSession.RefusalRetryDelay(chunkIndex, refusal);
                            this.RecordChunkRefusal(chunkIndex, refusal);
                            this.ReleaseStreamSlot();
                            await Task.Delay(delay, this.uploadCts.Token);
                            // The worker must hold a slot again before retrying, so a yield
                            // recorded meanwhile can keep it waiting here.
                            await this.streamSlots.WaitAsync(this.uploadCts.Token);
                        }
                    }
                }
            }
            catch (UploadChunkAbortCycleSignal)
            {
                // Setting abortCycle and cancelling uploadCts stops every worker sharing the
                // token, not only this one.
                lock (this.outcomeGate)
                {
                    this.abortCycle = true;
                }
                this.uploadCts.Cancel();
            }
            catch (OperationCanceledException) when (this.uploadCts.IsCancellationRequested)
            {
            }
            // Unexpected or I/O failures must stop the shared cycle immediately,
            // but must not erase an abort signal another worker already recorded.
            catch (Exception exception)
            {
                lock (this.outcomeGate)
                {
                    if (this.propagate == null) this.propagate = exception;
                }
                this.uploadCts.Cancel();
            }
        }
    }

    /// <summary>
    /// Carries what a chunked upload needs to close its session on the server.
    /// </summary>
    private sealed class UploadSessionState
    {
        public string serverUrl;

        public string sessionId;

        public string? logicalContentHashHeader;

        public DurableUploadQueueEntry entry;

        public int? declaredBaseVersion;

        public DurableUploadQueueStore uploadQueue;

        public UploadConflictRecoveryScope sessionScope;

        public LocalMutationAuthorizationObservation authorization;

        public HttpClient httpClient;

        /// <summary>
        /// Only IsScopeAndAuthorizationCurrent reads this token; SendSessionCompleteAsync uses the
        /// ct it is given.
        /// </summary>
        public CancellationToken cancellationToken;
        internal async Task<HttpResponseMessage> SendSessionCompleteAsync(CancellationToken ct)
        {
            using HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, serverUrl + "/upload-sessions/" + sessionId + "/complete");
            // The logical size header is sent only together with the logical hash, and it is taken
            // from the queue entry's SizeBytes.
            if (!string.IsNullOrWhiteSpace(logicalContentHashHeader))
            {
                httpRequestMessage.Headers.TryAddWithoutValidation("X-Logical-Content-Hash", logicalContentHashHeader);
                httpRequestMessage.Headers.TryAddWithoutValidation("X-Logical-Size-Bytes", entry.SizeBytes.ToString(CultureInfo.InvariantCulture));
            }
            if (declaredBaseVersion.HasValue)
            {
                // Invariant culture keeps the number text independent of the machine's locale.
                httpRequestMessage.Headers.TryAddWithoutValidation("X-VellaTor-Base-Version", declaredBaseVersion.Value.ToString(CultureInfo.InvariantCulture));
            }
            // The POST is not sent directly; StartTrackedUploadRequestAsync receives the single
            // queue entry, the conflict scope and the session id along with the send delegate.
            return await Program.StartTrackedUploadRequestAsync(uploadQueue, new SingleItemList<DurableUploadQueueEntry>(entry), sessionScope, httpRequestMessage, delegate
            {
                // Authorization is rechecked immediately before each send, inside the delegate
                // handed to StartTrackedUploadRequestAsync.
                Program.ValidateMutationAuthorization(authorization, sessionScope, ct);
                return httpClient.SendAsync(httpRequestMessage, ct);
            }, ct, sessionId);
        }
        internal bool IsScopeAndAuthorizationCurrent()
        {
            // This is true only while the session's conflict scope is current and IsCurrentMutationAuthorization still
            // accepts the authorization.
            return UploadOperationConflictRecovery.IsCurrentScope(sessionScope) && Program.IsCurrentMutationAuthorization(authorization, cancellationToken);
        }
    }

    /// <summary>
    /// Per-event state for one watcher Changed notification, tied to the folder run's shared scope.
    /// </summary>
    private sealed class WatcherChangeState
    {
        public FileSystemEventArgs e;

        public bool heldHere;

        public string observedRelativePath;

        public LocalMutationAuthorizationObservation authorizationObservation;

        public AuthorizationQuarantineEntry ownHold;

        public MutationAuthorizationLease authorizationLease;

        public Program.FolderRunLocals changeWatcherScope;
        internal bool ShouldHandleChange()
        {
            // An event counts only when IsWatcherCandidatePath accepts the path, the path isn't excluded, and IsSuppressed
            // does not report it as suppressed.
            return Program.IsWatcherCandidatePath(this.e.FullPath) && !Program.IsExcluded(this.e.FullPath, this.changeWatcherScope.folderPath, this.changeWatcherScope.excludePatterns) && !Program.IsSuppressed(this.e.FullPath, this.changeWatcherScope.suppressUntilUtc, this.changeWatcherScope.inMemoryStateGate);
        }
        /// <summary>
        /// Runs only the suppression test from ShouldHandleChange.
        /// </summary>
        internal bool IsChangeSuppressed()
        {
            return Program.IsSuppressed(this.e.FullPath, this.changeWatcherScope.suppressUntilUtc, this.changeWatcherScope.inMemoryStateGate);
        }
        internal bool QuarantineObservedChange()
        {
            // The assignment stores the quarantine result in heldHere and returns the same value.
            return this.heldHere = AgentReaderMode.QuarantineObservedMutation(this.observedRelativePath, "watcher-update", this.authorizationObservation, Program.SharedCopyProbe(this.changeWatcherScope.stateStore, this.e.FullPath));
        }
        internal async Task ProcessChangeAsync()
        {
            try
            {
                // Inbound move suppression is checked first, so the marker self-write entry is
                // consumed only when that check does not apply; either match clears the hold as
                // already applied instead of handling the change.
                if (await this.changeWatcherScope.inboundMoveSuppressions.ShouldSuppressTargetMutationAsync(this.e.FullPath, this.changeWatcherScope.shutdownScope.cts.Token))
                {
                    AgentReaderMode.ClearMutationAfterAuthoritativeApply(this.ownHold);
                }
                else if (await this.changeWatcherScope.markerSelfWriteSuppression.TryConsumeAsync(WatcherChangeTypes.Changed, this.e.FullPath, this.changeWatcherScope.shutdownScope.cts.Token))
                {
                    AgentReaderMode.ClearMutationAfterAuthoritativeApply(this.ownHold);
                }
                else
                {
                    // Only the third branch releases the hold before HandleWatcherChangeAsync does
                    // the real work.
                    AgentReaderMode.ReleaseOwnWatcherHold(this.ownHold);
                    if (this.changeWatcherScope.verboseWatcherLogs)
                    {
                        Console.WriteLine("[sync] Watcher changed: " + LogValue.Escape(this.e.FullPath));
                    }
                    await Program.HandleWatcherChangeAsync(this.e.FullPath, this.changeWatcherScope.folderPath, this.changeWatcherScope.serverUrl, this.changeWatcherScope.httpClient, this.changeWatcherScope.stateStore, this.changeWatcherScope.knownHashes, this.changeWatcherScope.suppressUntilUtc, this.changeWatcherScope.inMemoryStateGate, this.changeWatcherScope.pathLocks, this.changeWatcherScope.excludePatterns, this.changeWatcherScope.uploadQueue, this.changeWatcherScope.objectsRoot, this.changeWatcherScope.maxUploadBytes, this.changeWatcherScope.retryCount, this.changeWatcherScope.retryBaseDelay, this.authorizationObservation, this.changeWatcherScope.shutdownScope.cts.Token);
                }
            }
            finally
            {
                // This runs on every path, including cancellation and failure, so the lease is
                // always disposed and OnQueuedWorkFinished is always called.
                AgentReaderMode.ReleaseOwnWatcherHold(this.ownHold);
                this.authorizationLease.Dispose();
                this.changeWatcherScope.OnQueuedWorkFinished();
            }
        }
    }

    /// <summary>
    /// Lazy cache of the encrypted-sync setting for one root folder.
    /// </summary>
    private sealed class EncryptedSyncCheck
    {
        public bool? encryptedNow;

        public string rootFolder;
        internal bool IsEncryptedSyncNow()
        {
            // The first call asks IsEncryptedSyncEnabled and stores the answer; every later call
            // returns the stored value, even if the setting has since changed.
            bool? cached = this.encryptedNow;
            bool encrypted = cached.GetValueOrDefault();
            if (!cached.HasValue)
            {
                encrypted = Program.IsEncryptedSyncEnabled(rootFolder);
                this.encryptedNow = encrypted;
                return encrypted;
            }
            return encrypted;
        }
    }

    private sealed class gg
    {
        public CancellationToken cancellationToken;

        public LocalStateStore stateStore;

        public string rootFolder;
        internal bool HasLocalStateEntry(string path)
        {
            // A null from the store means no entry for the path.
            return this.stateStore.Get(path) != null;
        }
        internal bool IsLocalDirectory(string path)
        {
            // The path is relative with forward slashes and is mapped onto the platform separator
            // under rootFolder.
            return Directory.Exists(Path.Combine(this.rootFolder, path.Replace('/', Path.DirectorySeparatorChar)));
        }
    }

    private sealed class ReaderSampleScope
    {
        public string filePath;

        public FileInfo info;

        public string? readerSample;

        public Program.gg eti;
        internal async Task<string?> ComputeReaderSampleAsync()
        {
            // The file length comes from the captured FileInfo rather than a new stat, and the
            // sample is limited to two seconds.
            string sample = await ScanFingerprint.TryComputeSampleAsync(this.filePath, this.info.Length, TimeSpan.FromSeconds(2.0), this.eti.cancellationToken);
            // The result is kept in readerSample as well as returned.
            return this.readerSample = sample;
        }
    }

    private sealed class SnapshotFileChecks
    {
        public string rootFolder;

        public LocalFolderScanSnapshot folderScanSnapshot;
        internal bool IsNotServiceArtifact(string path)
        {
            // Backslashes become forward slashes so IsServiceArtifactPath sees the same separator on every platform.
            string relativePath = Path.GetRelativePath(this.rootFolder, path).Replace('\\', '/');
            return !Program.IsServiceArtifactPath(relativePath);
        }
        internal long GetSnapshotFileLength(string path)
        {
            // The length recorded in the scan snapshot is preferred; only paths the snapshot lacks
            // are read from disk, and FileInfo.Length throws if that file no longer exists.
            return this.folderScanSnapshot.TryGetFileStat(path, out var value) ? value.Length : new FileInfo(path).Length;
        }
    }

    private sealed class SnapshotReconcileChecks
    {
        public string rootFolder;

        public LocalFolderScanSnapshot folderScanSnapshot;

        public LocalStateStore stateStore;

        public Func<long> currentFilesystemGeneration;

        public Func<bool> etn;
        internal string ToNormalizedRelativePath(string path)
        {
            // The path is made relative to rootFolder before NormalizeRelativePath sees it.
            return LocalStateScanSnapshot.NormalizeRelativePath(Path.GetRelativePath(this.rootFolder, path));
        }
        internal bool CanReconcileSnapshot()
        {
            // The generation delegate runs on each call, so the snapshot is compared against the
            // filesystem generation current at that moment.
            return LocalSnapshotReconcileGuard.CanReconcile(this.folderScanSnapshot, this.stateStore, this.currentFilesystemGeneration());
        }
    }

    private sealed class ScanRenameBatch
    {
        public LocalFolderScanSnapshot folderScanSnapshot;

        public LocalStateStore stateStore;

        public Func<long> currentFilesystemGeneration;

        public List<ScanRenameMatch> matches;

        public string serverUrl;

        public HttpClient httpClient;

        public int retryCount;

        public TimeSpan retryBaseDelay;

        public CancellationToken cancellationToken;
        /// <summary>
        /// Same guard as CanReconcileSnapshot, bound to this batch's snapshot and store.
        /// </summary>
        internal bool IsScanSnapshotCurrent()
        {
            return LocalSnapshotReconcileGuard.CanReconcile(this.folderScanSnapshot, this.stateStore, this.currentFilesystemGeneration());
        }
        internal Task<(bool Reconciled, Dictionary<string, ChangesBatchResult>? BatchByOld)> SendRenameBatchAsync()
        {
            // IsScanSnapshotCurrent is passed as the guard so SendScannedRenameBatchAsync can re-check the snapshot while it works.
            return Program.SendScannedRenameBatchAsync((from m in this.matches
            select (m.OldRelativePath, m.NewRelativePath)).ToList(), this.serverUrl, this.httpClient, this.retryCount, this.retryBaseDelay, this.cancellationToken, this.IsScanSnapshotCurrent);
        }
    }

    private sealed class ScanRenameEntryFilter
    {
        public ScanRenameMatch match;
        internal bool HasOldPath(LocalStateEntry v)
        {
            // Ordinal comparison is case-sensitive, so an entry whose path differs only by case
            // does not match.
            return string.Equals(v.RelativePath, this.match.OldRelativePath, StringComparison.Ordinal);
        }
    }

    private sealed class SingleScanRename
    {
        public ScanRenameMatch match;

        public Program.ScanRenameBatch scanRenameBatch;

        public Func<CancellationToken, Task<HttpResponseMessage>>? renameOperation;
        internal bool IsOldPathEntry(LocalStateEntry v)
        {
            return string.Equals(v.RelativePath, this.match.OldRelativePath, StringComparison.Ordinal);
        }
        internal Task<HttpResponseMessage> PostScannedRenameAsync()
        {
            Func<CancellationToken, Task<HttpResponseMessage>> operation;
            // The operation delegate is built once and cached, so every attempt by SendWithRetryAsync runs the
            // same closure.
            if ((operation = this.renameOperation) == null)
            {
                operation = (this.renameOperation = async delegate(CancellationToken ct)
                {
                    // The snapshot check sits inside the delegate, so it runs before every retry
                    // attempt, not once up front.
                    LocalSnapshotReconcileGuard.EnsureCurrent(this.scanRenameBatch.IsScanSnapshotCurrent);
                    // The anonymous type's property names become the JSON keys oldRelativePath and
                    // newRelativePath.
                    StringContent content = new StringContent(JsonSerializer.Serialize(new
                    {
                        oldRelativePath = this.match.OldRelativePath,
                        newRelativePath = this.match.NewRelativePath
                    }), Encoding.UTF8, "application/json");
                    return await this.scanRenameBatch.httpClient.PostAsync(this.scanRenameBatch.serverUrl + "/rename", content, ct);
                });
            }
            // Retries use the batch's count, base delay and cancellation token.
            return Program.SendWithRetryAsync(operation, this.scanRenameBatch.retryCount, this.scanRenameBatch.retryBaseDelay, this.scanRenameBatch.cancellationToken);
        }
    }

    private sealed class RenamePostTarget
    {
        public HttpClient httpClient;

        public string serverUrl;
    }

    /// <summary>
    /// Posts the same /rename body as PostScannedRenameAsync but with no snapshot check and no
    /// retry wrapper here.
    /// </summary>
    private sealed class UnguardedRename
    {
        public string oldRelative;

        public string newRelative;

        public Program.RenamePostTarget renamePostTarget;
        internal Task<HttpResponseMessage> PostUnguardedRenameAsync(CancellationToken ct)
        {
            StringContent content = new StringContent(JsonSerializer.Serialize(new
            {
                oldRelativePath = this.oldRelative,
                newRelativePath = this.newRelative
            }), Encoding.UTF8, "application/json");
            return this.renamePostTarget.httpClient.PostAsync(this.renamePostTarget.serverUrl + "/rename", content, ct);
        }
    }

    private sealed class FolderPathFilter
    {
        public string folderPath;

        public IReadOnlySet<string> excludePatterns;
        internal string ToFolderFullPath(string relativePath)
        {
            // Relative paths use forward slashes and are mapped onto the platform separator.
            return Path.Combine(this.folderPath, relativePath.Replace('/', Path.DirectorySeparatorChar));
        }
        internal bool IsExcludedRelativePath(string relativePath)
        {
            // Exclusion is tested on the full path against the folder root and patterns.
            return Program.IsExcluded(this.ToFolderFullPath(relativePath), this.folderPath, this.excludePatterns);
        }
        internal long? TryGetFileLength(string relativePath)
        {
            // Null covers both a missing file and any failure to read it, such as a malformed path
            // or denied access.
            try
            {
                FileInfo fileInfo = new FileInfo(this.ToFolderFullPath(relativePath));
                return fileInfo.Exists ? new long?(fileInfo.Length) : null;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Per-event state for one watcher Renamed notification, tied to the folder run's shared scope.
    /// </summary>
    private sealed class WatcherRenameState
    {
        public RenamedEventArgs e;

        public MutationAuthorizationLease authorizationLease;

        public LocalMutationAuthorizationObservation authorizationObservation;

        public bool renameJournaled;

        public Program.FolderRunLocals renameWatcherScope;
        internal async Task ProcessRenameAsync()
        {
            try
            {
                // renameJournaled is passed through so ProcessWatcherRenameAsync knows whether
                // this rename was already journaled.
                await Program.ProcessWatcherRenameAsync(this.e, this.renameWatcherScope.folderPath, this.renameWatcherScope.serverUrl, this.renameWatcherScope.httpClient, this.renameWatcherScope.stateStore, this.renameWatcherScope.knownHashes, this.renameWatcherScope.suppressUntilUtc, this.renameWatcherScope.inMemoryStateGate, this.renameWatcherScope.pathLocks, this.renameWatcherScope.excludePatterns, this.renameWatcherScope.uploadQueue, this.renameWatcherScope.renameIntents, this.renameWatcherScope.objectsRoot, this.renameWatcherScope.maxUploadBytes, this.renameWatcherScope.retryCount, this.renameWatcherScope.retryBaseDelay, this.renameWatcherScope.pendingLocalRenameEchoes, this.renameWatcherScope.markerSelfWriteSuppression, this.authorizationObservation, this.renameJournaled, this.renameWatcherScope.fullScanScheduler, this.renameWatcherScope.shutdownScope.cts.Token);
            }
            finally
            {
                // This runs whether or not ProcessWatcherRenameAsync throws, so the lease is always disposed and OnQueuedWorkFinished is
                // always called.
                this.authorizationLease.Dispose();
                this.renameWatcherScope.OnQueuedWorkFinished();
            }
        }
    }

	private sealed class ServerFilesFetch
	{
		public HttpClient httpClient;

		public string serverUrl;

		public CancellationToken cancellationToken;

		public int retryCount;

		public TimeSpan retryBaseDelay;

		public Func<CancellationToken, Task<HttpResponseMessage>> eur;
        internal Task<HttpResponseMessage> GetFilesAsync(CancellationToken ct)
        {
            // GetAsync without a completion option waits for the whole response body to be
            // buffered.
            return this.httpClient.GetAsync(this.serverUrl + "/files", ct);
        }
	}

	private sealed class ServerFilesRequest
	{
		public string url;

		public bool forceClose;

		public Program.ServerFilesFetch serverFilesFetch;
        internal Task<HttpResponseMessage> GetResponseHeadersAsync(CancellationToken ct)
        {
            // With ResponseHeadersRead the task completes once the headers arrive and the body is
            // read later, and forceClose is applied through ConfigureChunkRequest.
            HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, url);
            TspuTransportBudget.ConfigureChunkRequest(httpRequestMessage, forceClose);
            return serverFilesFetch.httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, ct);
        }
	}

	private sealed class SnapshotPageFetch
	{
		public int pageStep;

		public Program.ServerFilesRequest serverFilesRequest;
        internal async Task<(List<ServerFileRecord> Page, int? ReportedTotalCount)> FetchSnapshotPageAsync(int pageOffset)
        {
            using CancellationTokenSource batchDeadline = CancellationTokenSource.CreateLinkedTokenSource(serverFilesRequest.serverFilesFetch.cancellationToken);
            batchDeadline.CancelAfter(TimeSpan.FromSeconds(12.0));
            string pageUrl = $"{serverFilesRequest.serverFilesFetch.serverUrl}/files/sync-snapshot?offset={pageOffset}&limit={pageStep}";
            using HttpResponseMessage pageResp = await Program.SendWithRetryAsync(delegate(CancellationToken ct)
            {
                HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, pageUrl);
                TspuTransportBudget.ConfigureChunkRequest(httpRequestMessage, serverFilesRequest.forceClose);
                return serverFilesRequest.serverFilesFetch.httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, ct);
            }, (pageStep > 1) ? Math.Min(serverFilesRequest.serverFilesFetch.retryCount, 1) : serverFilesRequest.serverFilesFetch.retryCount, serverFilesRequest.serverFilesFetch.retryBaseDelay, batchDeadline.Token);
            if (!pageResp.IsSuccessStatusCode)
            {
                // The error body is read with the outer token, not the page deadline, which may
                // already have fired.
                string body = await pageResp.Content.ReadAsStringAsync(serverFilesRequest.serverFilesFetch.cancellationToken);
                throw new HttpRequestException($"Fetch files failed: HTTP {(int)pageResp.StatusCode}: {body}", null, pageResp.StatusCode);
            }
            int? reportedTotal = null;
            // The total is kept only when the first header value parses as a non-negative integer;
            // otherwise it stays null.
            if (pageResp.Headers.TryGetValues("X-Total-Count", out var values) && int.TryParse(Enumerable.FirstOrDefault(values), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) && result >= 0)
            {
                reportedTotal = result;
            }
            await using Stream pageStream = await pageResp.Content.ReadAsStreamAsync(batchDeadline.Token);
            List<ServerFileRecord>? list = await JsonSerializer.DeserializeAsync<List<ServerFileRecord>>(pageStream, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }, batchDeadline.Token);
            // One bad record rejects the whole page: a null record, a blank path, or a live record
            // without a content hash; deleted records may lack a hash.
            if (list == null || list.Any((ServerFileRecord record) => record == null || string.IsNullOrWhiteSpace(record.RelativePath) || (!record.IsDeleted && string.IsNullOrWhiteSpace(record.ContentHash))))
            {
                throw new JsonException("Relay snapshot contains a null or incomplete file record.");
            }
            return (Page: list, ReportedTotalCount: reportedTotal);
        }
	}

	private sealed class ChangeFeedFetch
	{
		public Uri serverOriginUri;

		public string serverUrl;

		public long sinceParam;

		public HttpClient httpClient;

		public int retryCount;

		public TimeSpan retryBaseDelay;

		public TimeSpan effectiveReadTimeout;

		public CancellationToken cancellationToken;
        internal Uri ResolveRelayOrigin()
        {
            // The origin is rewritten only when it is the primary official relay, the shared
            // fallback state is active and its mirror is available; otherwise it comes back
            // unchanged.
            if (!RelayFallbackEndpoints.IsPrimaryOfficialRelayUri(this.serverOriginUri)
                || !RelayFallbackState.Shared.IsActive(TimeProvider.System)
                || !RelayFallbackState.Shared.IsMirrorAvailable(TimeProvider.System))
            {
                return this.serverOriginUri;
            }
            return RelayFallbackEndpoints.RewriteToFallback(this.serverOriginUri);
        }
        internal Task<ChangeFeedReadResult<ServerChangesEnvelope>> ReadChangesPageAsync(int limitToUse, bool forceClose)
        {
            // The URL is built once, and each attempt below creates a new request for it, because
            // a request message can be sent only once.
            string pageUrl = ChangeFeedReader.BuildRequestUrl(this.serverUrl, this.sinceParam, limitToUse);
            // ChangeFeedReader.ReadPageAsync owns the read timeout and hands its own token to this
            // delegate, which passes it on as the retry token.
            return ChangeFeedReader.ReadPageAsync<ServerChangesEnvelope>(delegate(CancellationToken ct)
            {
                return Program.SendWithRetryAsync(delegate(CancellationToken attemptToken)
                {
                    HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, pageUrl);
                    TspuTransportBudget.ConfigureChunkRequest(httpRequestMessage, forceClose);
                    return httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, attemptToken);
                }, retryCount, retryBaseDelay, ct);
            }, this.effectiveReadTimeout, this.sinceParam, limitToUse, this.cancellationToken);
        }
	}

	private sealed class ChangeFeedFollow
	{
		public string followUrl;

		public Program.ChangeFeedFetch changeFeedFetch;
        internal Task<HttpResponseMessage> GetFollowUrlAsync(CancellationToken ct)
        {
            // A direct GET of the follow URL that returns at headers, with no retry and no
            // ConfigureChunkRequest.
            return this.changeFeedFetch.httpClient.GetAsync(this.followUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        }
	}

	private sealed class LauncherExitWatch
	{
		public long? launcherStartTicks;

		public Program.FolderRunLocals watcherScopeToStop;
        internal Task StopOnLauncherExitAsync()
        {
            // launcherPid.Value throws if the scope has no launcher pid, so this is only valid
            // when one is set; the shutdown source is passed so a launcher exit can cancel the
            // folder run.
            return Program.StopWhenLauncherExitsAsync(this.watcherScopeToStop.launcherPid.Value, this.watcherScopeToStop.shutdownScope.cts, this.watcherScopeToStop.shutdownScope.cts.Token, this.launcherStartTicks);
        }
	}

    private sealed class HeldRestoreScope
    {
        public string fullScanRequestPath;

        public string folderPath;

        public LocalStateStore stateStore;

        public Dictionary<string, string> knownHashes;

        public object inMemoryStateGate;

        public Func<bool> evo;

        public Func<string, bool> evp;

        public Func<string, string?> evq;

        public Action<string> forgetRelativeKnownHashCallback;

        public Func<string, Func<bool>> evs;

        public Func<string, IReadOnlyList<LocalStateEntry>> evt;

        public Func<string, bool> evu;

        public Func<string, bool> evv;

        public Action<string> evw;

        public Action<string> evx;

        public Func<bool> evy;
        internal bool ConsumeFullScanRequest()
        {
            // Both this and TryConsumeFullScanRequest delegate to ConsumeFullScanRequestFile with
            // the same path.
            return Program.ConsumeFullScanRequestFile(this.fullScanRequestPath);
        }
        internal bool PathExistsOnDisk(string relative)
        {
            string path = Path.Combine(this.folderPath, relative.Replace('/', Path.DirectorySeparatorChar));
            return File.Exists(path) || Directory.Exists(path);
        }
        internal string? FindCaseVariantReason(string relative)
        {
            // The name "case-variant-name" is returned when FindSyncingVariant reports a variant,
            // checked against the store's synced state at the current UTC time; null means no
            // conflict.
            var caseVariantConflict = LocalCaseVariantGuard.FindSyncingVariant(this.folderPath, relative, this.stateStore.HasSyncedStateAtOrUnder, DateTime.UtcNow);
            return (caseVariantConflict == null) ? null : "case-variant-name";
        }
        internal Func<bool> MakeHeldChangeUploadEligible(string relative)
        {
            // The forget callback is created on first use and stored, so later calls pass the same
            // delegate instance.
            return HeldChangeShare.MakeUploadEligible(relative, this.stateStore, this.forgetRelativeKnownHashCallback ?? (this.forgetRelativeKnownHashCallback = ForgetRelativeKnownHash));
        }
        internal void ForgetRelativeKnownHash(string path)
        {
            // ForgetRelativeKnownHash takes a relative path and ForgetFullPathKnownHash a full one; both reach ForgetKnownHash with a full path.
            Program.ForgetKnownHash(Path.Combine(this.folderPath, path.Replace('/', Path.DirectorySeparatorChar)), this.knownHashes, this.inMemoryStateGate);
        }
        internal IReadOnlyList<LocalStateEntry> ListHeldStateUnder(string prefix)
        {
            // Lists held state entries whose paths fall under the prefix.
            return Program.ListHeldStateByPrefix(this.stateStore, prefix);
        }
        internal bool EntryExistsOnDisk(string relative)
        {
            string path = Path.Combine(this.folderPath, relative.Replace('/', Path.DirectorySeparatorChar));
            // Same test as PathExistsOnDisk: a file or a directory at the relative path counts.
            return File.Exists(path) || Directory.Exists(path);
        }
        internal bool DirectoryExistsOnDisk(string relative)
        {
            return Directory.Exists(Path.Combine(this.folderPath, relative.Replace('/', Path.DirectorySeparatorChar)));
        }
        internal void RestoreHeldDirectory(string relative)
        {
            // The directory is created under folderPath by HeldRemovalRestore.
            HeldRemovalRestore.CreateDirectoryRooted(this.folderPath, relative);
        }
        internal void ForgetFullPathKnownHash(string path)
        {
            // Takes an already full path, unlike ForgetRelativeKnownHash.
            Program.ForgetKnownHash(path, this.knownHashes, this.inMemoryStateGate);
        }
        internal bool TryConsumeFullScanRequest()
        {
            return Program.ConsumeFullScanRequestFile(this.fullScanRequestPath);
        }
    }

    private sealed partial class hm
    {
        /// <summary>
        /// Root against which every relative path in this class is resolved.
        /// </summary>
        public string folderPath;

        public string serverUrl;

        public HttpClient httpClient;

        public int retryCount;

        public TimeSpan retryBaseDelay;

        public AuthorizationMutationQuarantineStore mutationQuarantine;
        internal string ResolveFullPath(string relative)
        {
            // Forward slashes in the relative path become the platform separator.
            return Path.Combine(this.folderPath, relative.Replace('/', Path.DirectorySeparatorChar));
        }
        internal bool ExistsLocally(string relative)
        {
            // True for either a file or a directory at the path.
            return File.Exists(this.ResolveFullPath(relative)) || Directory.Exists(this.ResolveFullPath(relative));
        }
        internal bool IsExactSafeRelativePath(string relative)
        {
            string observedRelativePath;
            // The path is accepted only if the relative form recovered from its resolved full path
            // equals it ordinally, and that form is neither the root nor outside it and not a
            // service artifact; any difference rejects it.
            return Program.TryGetRelativePath(this.folderPath, this.ResolveFullPath(relative), out observedRelativePath) && string.Equals(observedRelativePath, relative, StringComparison.Ordinal) && !SyncPathSafety.IsRootOrEscapes(this.folderPath, observedRelativePath) && !Program.IsServiceArtifactPath(observedRelativePath);
        }
    }
}
