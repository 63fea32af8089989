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
    private sealed partial class fz
    {
        internal void eso()
        {
            lock (this.streamGate)
            {
                // A pending yield is settled here. The returning slot moves from owed to withheld
                // instead of going back to the semaphore, so live streams drop by one without
                // interrupting any upload in flight.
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
        internal void esp(int chunkIndex, TspuStagingRefusedException refusal)
        {
            lock (this.streamGate)
            {
                long tickCount = Environment.TickCount64;
                bool repeatedWithoutProgress = this.ackedChunksAtChunkRefusal.TryGetValue(chunkIndex, out int ackedAtRefusal) && ackedAtRefusal == this.ackedChunks;
                // A stream is yielded on an explicit busy error, on a second refusal of the same
                // chunk with no chunk acknowledged since its last refusal, or on a refusal inside
                // the repeat window after at least one ack since the previous refusal.
                bool yieldStream = refusal.Error == "tspu_staging_busy" || repeatedWithoutProgress
                    || (this.lastRefusalTick != long.MinValue
                        && tickCount - this.lastRefusalTick < (long)TspuStagingRefusal.RepeatedRefusalWindow.TotalMilliseconds
                        && this.ackedChunks > this.ackedChunksAtLastRefusal);
                this.ackedChunksAtChunkRefusal[chunkIndex] = this.ackedChunks;
                this.lastRefusalTick = tickCount;
                this.ackedChunksAtLastRefusal = this.ackedChunks;
                // Any refusal restarts the count of consecutive acks needed before a stream is
                // restored.
                this.ackStreak = 0;
                // At least one stream always stays active. With a single live stream, a refusal
                // only records itself and resets the ack streak.
                int activeStreams = this.workerCount - this.streamsOwed - this.streamsWithheld;
                if (yieldStream && activeStreams > 1)
                {
                    this.streamsOwed++;
                    Console.WriteLine("[sync] Parallel upload: " + LogValue.Escape(this.esn.esd.entry.RelativePath) + $" TSPU staging is full; streams {activeStreams} -> {activeStreams - 1}");
                }
            }
        }
        internal void esq()
        {
            bool releaseOwedStream = false;
            lock (this.streamGate)
            {
                this.ackedChunks++;
                // A stream comes back only after StreamRestoreAfterAckedChunks acks in a row, and
                // only if some stream is currently owed or withheld.
                if (++this.ackStreak < TspuStagingRefusal.StreamRestoreAfterAckedChunks
                    || this.streamsOwed + this.streamsWithheld == 0)
                    return;
                this.ackStreak = 0;
                // This is computed before the decrement, so the log shows old and new counts. For
                // example, 4 workers with 2 withheld logs "2 -> 3".
                int streamsAfter = this.workerCount - this.streamsOwed
                    - this.streamsWithheld;
                // An owed stream never left the semaphore, so cancelling the debt is enough. A
                // withheld one has to be released back into the semaphore.
                if (this.streamsOwed > 0) this.streamsOwed--;
                else
                {
                    this.streamsWithheld--; releaseOwedStream = true;
                }
                Console.WriteLine($"[sync] Parallel upload: {LogValue.Escape(this.esn.esd.entry.RelativePath)} " +
                    $"TSPU staging accepts again; streams {streamsAfter} -> {streamsAfter + 1}");
            }
            // The release happens after leaving the gate; the flag carries the decision out of the
            // lock.
            if (releaseOwedStream) this.streamSlots.Release();
        }
        internal async Task esr()
        {
            TspuStagingRefusedException? refusal;
            try
            {
                while (!this.uploadCts.IsCancellationRequested)
                {
                    await this.streamSlots.WaitAsync(this.uploadCts.Token);
                    int chunkIndex;
                    // An empty queue means no work remains. The slot is handed back through eso,
                    // which may withhold it if a yield is pending, and the worker exits.
                    if (!this.chunkQueue.TryDequeue(out chunkIndex))
                    {
                        this.eso();
                        return;
                    }
                    // The same chunk is retried until it is acknowledged; a refusal never puts it
                    // back on the queue.
                    while (true)
                    {
                        refusal = null;
                        try
                        {
                            await this.esn.esh(chunkIndex, this.uploadCts.Token);
                            this.esq();
                            this.eso();
                            break;
                        }
                        catch (TspuStagingRefusedException ex)
                        {
                            refusal = ex;
                        }
                        if (refusal != null)
                        {
                            TimeSpan delay = this.esn.esf(chunkIndex, refusal);
                            this.esp(chunkIndex, refusal);
                            // The slot is given up for the back-off delay so other workers, or a
                            // pending yield, can use it. It must be won again before the retry.
                            this.eso();
                            await Task.Delay(delay, this.uploadCts.Token);
                            await this.streamSlots.WaitAsync(this.uploadCts.Token);
                        }
                    }
                }
            }
            catch (UploadChunkAbortCycleSignal)
            {
                lock (this.outcomeGate)
                {
                    this.abortCycle = true;
                }
                // Cancelling the shared source stops every other worker, whether it is waiting on
                // a slot, a delay or an upload.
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
                    // A cancellation that did not come from uploadCts fails the filter above and
                    // lands here. Only the first failure is kept.
                    if (this.propagate == null) this.propagate = exception;
                }
                this.uploadCts.Cancel();
            }
        }
    }

    private sealed class ga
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

        public CancellationToken cancellationToken;
        internal async Task<HttpResponseMessage> ess(CancellationToken ct)
        {
            using HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, serverUrl + "/upload-sessions/" + sessionId + "/complete");
            // The logical hash and logical size are sent as a pair, and only when a hash is
            // present.
            if (!string.IsNullOrWhiteSpace(logicalContentHashHeader))
            {
                httpRequestMessage.Headers.TryAddWithoutValidation("X-Logical-Content-Hash", logicalContentHashHeader);
                // Invariant culture keeps the header value independent of the machine's culture
                // settings.
                httpRequestMessage.Headers.TryAddWithoutValidation("X-Logical-Size-Bytes", entry.SizeBytes.ToString(CultureInfo.InvariantCulture));
            }
            if (declaredBaseVersion.HasValue)
            {
                httpRequestMessage.Headers.TryAddWithoutValidation("X-VellaTor-Base-Version", declaredBaseVersion.Value.ToString(CultureInfo.InvariantCulture));
            }
            return await Program.auq(uploadQueue, new bb<DurableUploadQueueEntry>(entry), sessionScope, httpRequestMessage, delegate
            {
                // Authorization is rechecked immediately before each send, inside the delegate
                // handed to auq.
                Program.aup(authorization, sessionScope, ct);
                return httpClient.SendAsync(httpRequestMessage, ct);
            }, ct, sessionId);
        }
        internal bool est()
        {
            // This is true only while the session's conflict scope is current and auo still
            // accepts the authorization.
            return UploadOperationConflictRecovery.IsCurrentScope(sessionScope) && Program.auo(authorization, cancellationToken);
        }
    }

    private sealed class gc
    {
        public FileSystemEventArgs e;

        public bool heldHere;

        public string observedRelativePath;

        public LocalMutationAuthorizationObservation authorizationObservation;

        public AuthorizationQuarantineEntry ownHold;

        public MutationAuthorizationLease authorizationLease;

        public Program.fq esw;
        internal bool esx()
        {
            // An event counts only when aqp accepts the path, the path isn't excluded, and ate
            // does not report it as suppressed.
            return Program.aqp(this.e.FullPath) && !Program.asu(this.e.FullPath, this.esw.folderPath, this.esw.excludePatterns) && !Program.ate(this.e.FullPath, this.esw.suppressUntilUtc, this.esw.inMemoryStateGate);
        }
        internal bool esy()
        {
            return Program.ate(this.e.FullPath, this.esw.suppressUntilUtc, this.esw.inMemoryStateGate);
        }
        internal bool esz()
        {
            // Records whether this handler placed the hold, as well as returning the result.
            return this.heldHere = AgentReaderMode.QuarantineObservedMutation(this.observedRelativePath, "watcher-update", this.authorizationObservation, Program.baa(this.esw.stateStore, this.e.FullPath));
        }
        internal async Task eta()
        {
            try
            {
                // A change produced by an inbound move or by the agent's own marker write is
                // cleared as applied instead of being uploaded.
                if (await this.esw.inboundMoveSuppressions.ShouldSuppressTargetMutationAsync(this.e.FullPath, this.esw.elk.cts.Token))
                {
                    AgentReaderMode.ClearMutationAfterAuthoritativeApply(this.ownHold);
                }
                else if (await this.esw.markerSelfWriteSuppression.TryConsumeAsync(WatcherChangeTypes.Changed, this.e.FullPath, this.esw.elk.cts.Token))
                {
                    AgentReaderMode.ClearMutationAfterAuthoritativeApply(this.ownHold);
                }
                else
                {
                    // The hold is released before processing so the change is handled as an
                    // ordinary update. The finally block repeats the release for paths that skip
                    // this branch or throw.
                    AgentReaderMode.ReleaseOwnWatcherHold(this.ownHold);
                    if (this.esw.verboseWatcherLogs)
                    {
                        Console.WriteLine("[sync] Watcher changed: " + LogValue.Escape(this.e.FullPath));
                    }
                    await Program.atr(this.e.FullPath, this.esw.folderPath, this.esw.serverUrl, this.esw.httpClient, this.esw.stateStore, this.esw.knownHashes, this.esw.suppressUntilUtc, this.esw.inMemoryStateGate, this.esw.pathLocks, this.esw.excludePatterns, this.esw.uploadQueue, this.esw.objectsRoot, this.esw.maxUploadBytes, this.esw.retryCount, this.esw.retryBaseDelay, this.authorizationObservation, this.esw.elk.cts.Token);
                }
            }
            finally
            {
                // This runs on every path, including cancellation and failure, so the lease is
                // always disposed and eob is always called.
                AgentReaderMode.ReleaseOwnWatcherHold(this.ownHold);
                this.authorizationLease.Dispose();
                this.esw.eob();
            }
        }
    }

    private sealed class gf
    {
        public bool? encryptedNow;

        public string rootFolder;
        internal bool etf()
        {
            bool? cached = this.encryptedNow;
            bool encrypted = cached.GetValueOrDefault();
            // A missing value means not yet computed. The first result, false included, is cached
            // and never checked again.
            if (!cached.HasValue)
            {
                encrypted = Program.avr(rootFolder);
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
        internal bool etg(string path)
        {
            return this.stateStore.Get(path) != null;
        }
        internal bool eth(string path)
        {
            return Directory.Exists(Path.Combine(this.rootFolder, path.Replace('/', Path.DirectorySeparatorChar)));
        }
    }

    private sealed class gh
    {
        public string filePath;

        public FileInfo info;

        public string? readerSample;

        public Program.gg eti;
        internal async Task<string?> etj()
        {
            // Sampling is capped at two seconds. The sample may be null, and it is kept in
            // readerSample as well as returned.
            string sample = await ScanFingerprint.TryComputeSampleAsync(this.filePath, this.info.Length, TimeSpan.FromSeconds(2.0), this.eti.cancellationToken);
            return this.readerSample = sample;
        }
    }

    private sealed class gi
    {
        public string rootFolder;

        public LocalFolderScanSnapshot folderScanSnapshot;
        internal bool etk(string path)
        {
            // Backslashes become forward slashes so awv sees the same separator on every platform.
            string relativePath = Path.GetRelativePath(this.rootFolder, path).Replace('\\', '/');
            return !Program.awv(relativePath);
        }
        internal long etl(string path)
        {
            // The snapshot's length is used when recorded; otherwise the live file is read, and
            // FileInfo.Length throws FileNotFoundException if the file has gone.
            return this.folderScanSnapshot.TryGetFileStat(path, out var value) ? value.Length : new FileInfo(path).Length;
        }
    }

    private sealed class gk
    {
        public string rootFolder;

        public LocalFolderScanSnapshot folderScanSnapshot;

        public LocalStateStore stateStore;

        public Func<long> currentFilesystemGeneration;

        public Func<bool> etn;
        internal string eto(string path)
        {
            return LocalStateScanSnapshot.NormalizeRelativePath(Path.GetRelativePath(this.rootFolder, path));
        }
        internal bool etp()
        {
            // The generation is read at each call, so the guard compares against the latest
            // filesystem generation rather than the one at capture.
            return LocalSnapshotReconcileGuard.CanReconcile(this.folderScanSnapshot, this.stateStore, this.currentFilesystemGeneration());
        }
    }

    private sealed class gl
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
        internal bool etq()
        {
            return LocalSnapshotReconcileGuard.CanReconcile(this.folderScanSnapshot, this.stateStore, this.currentFilesystemGeneration());
        }
        internal Task<(bool Reconciled, Dictionary<string, ChangesBatchResult>? BatchByOld)> etr()
        {
            // etq is passed as the guard so awn can re-check the snapshot while it works.
            return Program.awn((from m in this.matches
            select (m.OldRelativePath, m.NewRelativePath)).ToList(), this.serverUrl, this.httpClient, this.retryCount, this.retryBaseDelay, this.cancellationToken, this.etq);
        }
    }

    private sealed class gm
    {
        public ScanRenameMatch match;
        internal bool ets(LocalStateEntry v)
        {
            return string.Equals(v.RelativePath, this.match.OldRelativePath, StringComparison.Ordinal);
        }
    }

    private sealed class go
    {
        public ScanRenameMatch match;

        public Program.gl etw;

        public Func<CancellationToken, Task<HttpResponseMessage>>? etx;
        internal bool ety(LocalStateEntry v)
        {
            return string.Equals(v.RelativePath, this.match.OldRelativePath, StringComparison.Ordinal);
        }
        internal Task<HttpResponseMessage> etz()
        {
            Func<CancellationToken, Task<HttpResponseMessage>> operation;
            // The operation delegate is built once and cached, so every attempt by aym runs the
            // same closure.
            if ((operation = this.etx) == null)
            {
                operation = (this.etx = async delegate(CancellationToken ct)
                {
                    // This is checked on every attempt, so a retry after the local snapshot has
                    // gone stale fails instead of posting an outdated rename.
                    LocalSnapshotReconcileGuard.EnsureCurrent(this.etw.etq);
                    StringContent content = new StringContent(JsonSerializer.Serialize(new
                    {
                        oldRelativePath = this.match.OldRelativePath,
                        newRelativePath = this.match.NewRelativePath
                    }), Encoding.UTF8, "application/json");
                    return await this.etw.httpClient.PostAsync(this.etw.serverUrl + "/rename", content, ct);
                });
            }
            return Program.aym(operation, this.etw.retryCount, this.etw.retryBaseDelay, this.etw.cancellationToken);
        }
    }

    private sealed class gr
    {
        public HttpClient httpClient;

        public string serverUrl;
    }

    private sealed class gs
    {
        public string oldRelative;

        public string newRelative;

        public Program.gr eud;
        internal Task<HttpResponseMessage> eue(CancellationToken ct)
        {
            // This builds the same body as the scanned rename, but without the snapshot guard.
            StringContent content = new StringContent(JsonSerializer.Serialize(new
            {
                oldRelativePath = this.oldRelative,
                newRelativePath = this.newRelative
            }), Encoding.UTF8, "application/json");
            return this.eud.httpClient.PostAsync(this.eud.serverUrl + "/rename", content, ct);
        }
    }

    private sealed class gu
    {
        public string folderPath;

        public IReadOnlySet<string> excludePatterns;
        internal string euh(string relativePath)
        {
            return Path.Combine(this.folderPath, relativePath.Replace('/', Path.DirectorySeparatorChar));
        }
        internal bool eui(string relativePath)
        {
            return Program.asu(this.euh(relativePath), this.folderPath, this.excludePatterns);
        }
        internal long? euj(string relativePath)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(this.euh(relativePath));
                return fileInfo.Exists ? new long?(fileInfo.Length) : null;
            }
            catch
            {
                // Any failure reading the file, not only its absence, yields null.
                return null;
            }
        }
    }

    private sealed class gy
    {
        public RenamedEventArgs e;

        public MutationAuthorizationLease authorizationLease;

        public LocalMutationAuthorizationObservation authorizationObservation;

        public bool renameJournaled;

        public Program.fq eup;
        internal async Task euq()
        {
            try
            {
                await Program.atn(this.e, this.eup.folderPath, this.eup.serverUrl, this.eup.httpClient, this.eup.stateStore, this.eup.knownHashes, this.eup.suppressUntilUtc, this.eup.inMemoryStateGate, this.eup.pathLocks, this.eup.excludePatterns, this.eup.uploadQueue, this.eup.renameIntents, this.eup.objectsRoot, this.eup.maxUploadBytes, this.eup.retryCount, this.eup.retryBaseDelay, this.eup.pendingLocalRenameEchoes, this.eup.markerSelfWriteSuppression, this.authorizationObservation, this.renameJournaled, this.eup.fullScanScheduler, this.eup.elk.cts.Token);
            }
            finally
            {
                // This runs whether or not atn throws, so the lease is always disposed and eob is
                // always called.
                this.authorizationLease.Dispose();
                this.eup.eob();
            }
        }
    }

	private sealed class gz
	{
		public HttpClient httpClient;

		public string serverUrl;

		public CancellationToken cancellationToken;

		public int retryCount;

		public TimeSpan retryBaseDelay;

		public Func<CancellationToken, Task<HttpResponseMessage>> eur;
        internal Task<HttpResponseMessage> eus(CancellationToken ct)
        {
            return this.httpClient.GetAsync(this.serverUrl + "/files", ct);
        }
	}

	private sealed class ha
	{
		public string url;

		public bool forceClose;

		public Program.gz eut;
        internal Task<HttpResponseMessage> euu(CancellationToken ct)
        {
            HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, url);
            TspuTransportBudget.ConfigureChunkRequest(httpRequestMessage, forceClose);
            // Only the headers are awaited; the caller owns the response and must read and dispose
            // the body.
            return eut.httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, ct);
        }
	}

	private sealed class hb
	{
		public int pageStep;

		public Program.ha euv;
        internal async Task<(List<ServerFileRecord> Page, int? ReportedTotalCount)> euw(int pageOffset)
        {
            using CancellationTokenSource batchDeadline = CancellationTokenSource.CreateLinkedTokenSource(euv.eut.cancellationToken);
            // The deadline covers the request, its retries and the body read. It is linked to the
            // cycle token, so cycle cancellation still applies.
            batchDeadline.CancelAfter(TimeSpan.FromSeconds(12.0));
            string pageUrl = $"{euv.eut.serverUrl}/files/sync-snapshot?offset={pageOffset}&limit={pageStep}";
            using HttpResponseMessage pageResp = await Program.aym(delegate(CancellationToken ct)
            {
                HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, pageUrl);
                TspuTransportBudget.ConfigureChunkRequest(httpRequestMessage, euv.forceClose);
                return euv.eut.httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, ct);
            }, (pageStep > 1) ? Math.Min(euv.eut.retryCount, 1) : euv.eut.retryCount, euv.eut.retryBaseDelay, batchDeadline.Token);
            if (!pageResp.IsSuccessStatusCode)
            {
                // The error body is read under the cycle token, not the page deadline.
                string body = await pageResp.Content.ReadAsStringAsync(euv.eut.cancellationToken);
                throw new HttpRequestException($"Fetch files failed: HTTP {(int)pageResp.StatusCode}: {body}", null, pageResp.StatusCode);
            }
            int? reportedTotal = null;
            // Only a non-negative integer in the first X-Total-Count value is used; anything else
            // leaves the total unknown.
            if (pageResp.Headers.TryGetValues("X-Total-Count", out var values) && int.TryParse(Enumerable.FirstOrDefault(values), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) && result >= 0)
            {
                reportedTotal = result;
            }
            await using Stream pageStream = await pageResp.Content.ReadAsStreamAsync(batchDeadline.Token);
            List<ServerFileRecord>? list = await JsonSerializer.DeserializeAsync<List<ServerFileRecord>>(pageStream, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }, batchDeadline.Token);
            // Every record needs a path and every live record a hash, while deleted records may
            // lack a hash. One bad record rejects the whole page.
            if (list == null || list.Any((ServerFileRecord record) => record == null || string.IsNullOrWhiteSpace(record.RelativePath) || (!record.IsDeleted && string.IsNullOrWhiteSpace(record.ContentHash))))
            {
                throw new JsonException("Relay snapshot contains a null or incomplete file record.");
            }
            return (Page: list, ReportedTotalCount: reportedTotal);
        }
	}

	private sealed class hd
	{
		public Uri serverOriginUri;

		public string serverUrl;

		public long sinceParam;

		public HttpClient httpClient;

		public int retryCount;

		public TimeSpan retryBaseDelay;

		public TimeSpan effectiveReadTimeout;

		public CancellationToken cancellationToken;
        internal Uri euz()
        {
            // The mirror is used only for the primary official relay while fallback is active and
            // the mirror is available. Every other case keeps the original origin.
            if (!RelayFallbackEndpoints.IsPrimaryOfficialRelayUri(this.serverOriginUri)
                || !RelayFallbackState.Shared.IsActive(TimeProvider.System)
                || !RelayFallbackState.Shared.IsMirrorAvailable(TimeProvider.System))
            {
                return this.serverOriginUri;
            }
            return RelayFallbackEndpoints.RewriteToFallback(this.serverOriginUri);
        }
        internal Task<ChangeFeedReadResult<ServerChangesEnvelope>> eva(int limitToUse, bool forceClose)
        {
            string pageUrl = ChangeFeedReader.BuildRequestUrl(this.serverUrl, this.sinceParam, limitToUse);
            // Retries run inside the delegate the reader calls, using the token it supplies, so
            // they fall under whatever limit the reader applies with effectiveReadTimeout.
            return ChangeFeedReader.ReadPageAsync<ServerChangesEnvelope>(delegate(CancellationToken ct)
            {
                return Program.aym(delegate(CancellationToken attemptToken)
                {
                    HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, pageUrl);
                    TspuTransportBudget.ConfigureChunkRequest(httpRequestMessage, forceClose);
                    return httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, attemptToken);
                }, retryCount, retryBaseDelay, ct);
            }, this.effectiveReadTimeout, this.sinceParam, limitToUse, this.cancellationToken);
        }
	}

	private sealed class hf
	{
		public string followUrl;

		public Program.hd evf;
        internal Task<HttpResponseMessage> evg(CancellationToken ct)
        {
            return this.evf.httpClient.GetAsync(this.followUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        }
	}

	private sealed class hj
	{
		public long? launcherStartTicks;

		public Program.fq evk;
        internal Task evl()
        {
            // launcherPid must have a value here, because .Value throws otherwise.
            return Program.azk(this.evk.launcherPid.Value, this.evk.elk.cts, this.evk.elk.cts.Token, this.launcherStartTicks);
        }
	}

    private sealed class hl
    {
        public string fullScanRequestPath;

        public string folderPath;

        public LocalStateStore stateStore;

        public Dictionary<string, string> knownHashes;

        public object inMemoryStateGate;

        public Func<bool> evo;

        public Func<string, bool> evp;

        public Func<string, string?> evq;

        public Action<string> evr;

        public Func<string, Func<bool>> evs;

        public Func<string, IReadOnlyList<LocalStateEntry>> evt;

        public Func<string, bool> evu;

        public Func<string, bool> evv;

        public Action<string> evw;

        public Action<string> evx;

        public Func<bool> evy;
        internal bool evz()
        {
            return Program.bab(this.fullScanRequestPath);
        }
        internal bool ewa(string relative)
        {
            string path = Path.Combine(this.folderPath, relative.Replace('/', Path.DirectorySeparatorChar));
            return File.Exists(path) || Directory.Exists(path);
        }
        internal string? ewb(string relative)
        {
            var caseVariantConflict = LocalCaseVariantGuard.FindSyncingVariant(this.folderPath, relative, this.stateStore.HasSyncedStateAtOrUnder, DateTime.UtcNow);
            // Returns a reason code when a case-variant name is found, and null when none is.
            return (caseVariantConflict == null) ? null : "case-variant-name";
        }
        internal Func<bool> ewc(string relative)
        {
            // The callback is created on first use and reused afterwards.
            return HeldChangeShare.MakeUploadEligible(relative, this.stateStore, this.evr ?? (this.evr = ewd));
        }
        internal void ewd(string path)
        {
            // ewd takes a relative path and ewi a full one; both reach atk with a full path.
            Program.atk(Path.Combine(this.folderPath, path.Replace('/', Path.DirectorySeparatorChar)), this.knownHashes, this.inMemoryStateGate);
        }
        internal IReadOnlyList<LocalStateEntry> ewe(string prefix)
        {
            return Program.awa(this.stateStore, prefix);
        }
        internal bool ewf(string relative)
        {
            string path = Path.Combine(this.folderPath, relative.Replace('/', Path.DirectorySeparatorChar));
            return File.Exists(path) || Directory.Exists(path);
        }
        internal bool ewg(string relative)
        {
            return Directory.Exists(Path.Combine(this.folderPath, relative.Replace('/', Path.DirectorySeparatorChar)));
        }
        internal void ewh(string relative)
        {
            HeldRemovalRestore.CreateDirectoryRooted(this.folderPath, relative);
        }
        internal void ewi(string path)
        {
            Program.atk(path, this.knownHashes, this.inMemoryStateGate);
        }
        internal bool ewj()
        {
            return Program.bab(this.fullScanRequestPath);
        }
    }

    private sealed partial class hm
    {
        public string folderPath;

        public string serverUrl;

        public HttpClient httpClient;

        public int retryCount;

        public TimeSpan retryBaseDelay;

        public AuthorizationMutationQuarantineStore mutationQuarantine;
        internal string ewk(string relative)
        {
            return Path.Combine(this.folderPath, relative.Replace('/', Path.DirectorySeparatorChar));
        }
        internal bool ewl(string relative)
        {
            return File.Exists(this.ewk(relative)) || Directory.Exists(this.ewk(relative));
        }
        internal bool ewm(string relative)
        {
            string observedRelativePath;
            // The ordinal comparison rejects an observed path that differs from the requested one,
            // even by letter case alone.
            return Program.asw(this.folderPath, this.ewk(relative), out observedRelativePath) && string.Equals(observedRelativePath, relative, StringComparison.Ordinal) && !SyncPathSafety.IsRootOrEscapes(this.folderPath, observedRelativePath) && !Program.awv(observedRelativePath);
        }
    }
}
