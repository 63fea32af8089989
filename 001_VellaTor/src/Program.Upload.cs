/*
 * Uploads one queued file to the sync server through a chunked upload session. The transfer is a
 * full file, a plaintext delta built against a stored signature, or an encrypted delta built
 * against a lineage base. UploadFileAsync snapshots the source, builds any delta, and opens a
 * session through the delta endpoint or GetOrCreateUploadSessionAsync. It then sends the chunks
 * the server lacks, serially or across parallel worker streams, and completes the session.
 * Authorization and scope checks repeat between awaited steps, and the staged-source deferral
 * check repeats before each commitment. Recoverable session failures restart UploadFileAsync
 * recursively under a re-minted operation id.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using Sentry;
using VellaTor.Agent;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.NetworkFallback;
using VellaTor.Core.Sync;

internal partial class Program
{
    /// <summary>
    /// Returns the server's file record from session completion, or null when this cycle stops
    /// early: a deferral, a failed snapshot, a refused or failed session create, or an aborted
    /// chunk cycle. The optional trailing parameters describe an encrypted upload: the open-time
    /// wire snapshot, the ciphertext hash and size, the logical-hash header, and the lineage base
    /// and ciphertext path that enable an encrypted delta.
    /// </summary>
    internal static async Task<ServerFileRecord?> UploadFileAsync(
        string serverUrl,
        HttpClient httpClient,
        DurableUploadQueueStore uploadQueue,
        LocalStateStore stateStore,
        DurableUploadQueueEntry entry,
        string sourcePath,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        bool forceFullUpload,
        bool sessionRecoveryAttempted,
        string rootFolder,
        LocalMutationAuthorizationObservation expectedAuthorization,
        UploadConflictRecoveryScope sessionScope,
        ValidatedUploadSnapshot? prevalidatedPlaintextSnapshot = null,
        ValidatedUploadSnapshot? prevalidatedWireSnapshot = null,
        string? encryptedWireHash = null,
        long? encryptedWireSize = null,
        string? logicalContentHashHeader = null,
        E2eLineageBaseStore.Base? encryptedDeltaBase = null,
        string? encryptedWirePath = null)
    {
        // Every checkpoint below compares against the same captured authorization observation and
        // session scope, passing the caller's token.
        void ThrowIfUploadBoundaryChanged()
            => ThrowIfMutationBoundaryChanged(expectedAuthorization, sessionScope, cancellationToken);

        // The boundary is checked before anything is read, and a deferred staged source returns
        // null before any snapshot or delta exists.
        ThrowIfUploadBoundaryChanged();
        if (ShouldDeferStagedUpload(uploadQueue, entry, sourcePath, ObserveStagedSource(serverUrl, uploadQueue, entry, sourcePath, rootFolder)))
        {
            return null;
        }

        // The queued source path is only where this cycle found authority to read bytes.
        // Snapshot them immediately so a later delete/replace cannot influence this cycle.
        // A caller that already owns the open-time snapshot (encrypted sessions, the
        // first retry) supplies it instead of re-validating this same source.
        using var ownedPlaintextSnapshot = prevalidatedPlaintextSnapshot is null && prevalidatedWireSnapshot is null
            ? CaptureUploadSnapshot(uploadQueue, entry, rootFolder, cancellationToken)
            : null;
        // A caller-supplied snapshot wins. ownedPlaintextSnapshot is non-null only when neither
        // prevalidated snapshot was passed, so its using disposes only what this call captured.
        var plaintextSnapshot = prevalidatedPlaintextSnapshot ?? ownedPlaintextSnapshot;
        // Both null means the capture failed and there is no wire snapshot either, so nothing can
        // be sent this cycle.
        if (plaintextSnapshot is null && prevalidatedWireSnapshot is null)
        {
            return null;
        }

        // Encrypted mode needs all three: a wire snapshot, a non-blank ciphertext hash and a
        // positive ciphertext size. A wire snapshot with size 0, for example, leaves
        // isEncryptedSession false, so the plaintext sizes and snapshot are used below.
        var isEncryptedSession = prevalidatedWireSnapshot is not null &&
            !string.IsNullOrWhiteSpace(encryptedWireHash) && encryptedWireSize is > 0;
        // Holds the delta snapshot created below and disposes it when this call exits, including
        // after a recursive restart returns.
        using var wireSnapshots = new ValidatedUploadSnapshotSet();
        ValidatedUploadSnapshot? deltaSnapshot = null;
        // The chunk size is read from the environment with a default of 4 MiB and bounds of 64 KiB
        // to 128 MiB.
        var chunkSizeBytes = ReadBoundedEnvironmentValue("VELLATOR_UPLOAD_CHUNK_SIZE_BYTES", 4L * 1024L * 1024L, 64L * 1024L, 128L * 1024L * 1024L);
        // A delta is tried only when the upload is not forced full and the toggle reads 1 (the
        // default). For encrypted sessions it also needs both a lineage base and a ciphertext
        // path. The delta-base recovery below passes forceFullUpload true, so the restart cannot
        // enter this branch again.
        var useDelta = !forceFullUpload &&
            ReadBoundedEnvironmentValue("VELLATOR_DELTA_ENABLED", 1L, 0L, 1L) == 1L &&
            (!isEncryptedSession || (encryptedDeltaBase != null && encryptedWirePath != null));
        // deltaPath also marks the temp file that the finally block deletes, so every branch that
        // discards the delta sets it back to null.
        string? deltaPath = null;
        long deltaSize = 0;
        // Must be non-null for the delta session endpoint to be used; it names the server-side
        // version the delta applies to.
        string? baseHashForDelta = null;
        if (useDelta && isEncryptedSession)
        {
            // Encrypted delta files go under the sync root's service directory in "downloads". If
            // no root resolves, the code continues with deltaPath null, which means a full
            // session.
            var encRoot = ResolveSyncRoot(entry.ObjectPath);
            if (encRoot != null)
            {
                var uploadTempDir = Path.Combine(VellaTor.Core.Paths.SyncPathSafety.ResolveServiceDirectoryPath(encRoot), "downloads");
                SyncRootGuard.CreateDirectoryUnder(encRoot, uploadTempDir);
                // The threshold percent (default 50, range 1 to 100) is passed to TryBuildDelta. A
                // null result leaves deltaPath null, so the full ciphertext is uploaded.
                var builtDelta = E2eLineageBaseStore.TryBuildDelta(encryptedDeltaBase!, encryptedWirePath!, uploadTempDir, encryptedWireSize!.Value, (int)ReadBoundedEnvironmentValue("VELLATOR_DELTA_THRESHOLD_PERCENT", 50, 1, 100), cancellationToken);
                if (builtDelta is { } builtDeltaTuple)
                {
                    deltaPath = builtDeltaTuple.Path;
                    deltaSize = builtDeltaTuple.Length;
                    // The delta file is wrapped in a validated snapshot so the chunks are read
                    // from checked bytes. If that wrapping fails, the delta is discarded and the
                    // whole cycle returns null; there is no fall back to a full upload here.
                    deltaSnapshot = wireSnapshots.TryCreate(
                        encRoot,
                        deltaPath,
                        builtDeltaTuple.ContentHash,
                        deltaSize,
                        classifyProfilePayload: false,
                        cancellationToken,
                        reuseAgentOwnedSource: false);
                    if (deltaSnapshot is null)
                    {
                        DiscardDeltaFile(deltaPath);
                        return null;
                    }
                    // The server matches an encrypted delta against the base's ciphertext SHA-256
                    // recorded in its manifest.
                    baseHashForDelta = encryptedDeltaBase!.Manifest.WireSha256;
                    Console.WriteLine($"[sync][E2E][DELTA] Computed encrypted delta for {LogValue.Escape(entry.RelativePath)}: {deltaSize} bytes (full ciphertext={encryptedWireSize})");
                }
            }
        }
        else if (useDelta)
        {
            // Plaintext deltas need a stored signature for this object. The signature's own
            // directory is reused as the temp location for the delta file.
            var signaturePath = ResolveDeltaSignaturePath(entry.ObjectPath);
            if (signaturePath != null)
            {
                var uploadTempDir = Path.GetDirectoryName(signaturePath);
                // The delta builder opens the file at sourcePath through the supplied factory,
                // reading the path rather than the plaintext snapshot.
                var builtDelta = TryCreateUploadDelta(signaturePath, entry.RelativePath, entry.ObjectPath, uploadTempDir!, entry.SizeBytes, () => File.OpenRead(sourcePath), cancellationToken);
                if (builtDelta is { } builtDeltaTuple)
                {
                    deltaPath = builtDeltaTuple.deltaPath;
                    deltaSize = builtDeltaTuple.deltaSizeBytes;
                    deltaSnapshot = wireSnapshots.TryCreate(ResolveSyncRoot(entry.ObjectPath)!, deltaPath, builtDeltaTuple.deltaContentHash, deltaSize, classifyProfilePayload: false, cancellationToken, reuseAgentOwnedSource: false);
                    if (deltaSnapshot is null)
                    {
                        DiscardDeltaFile(deltaPath);
                        return null;
                    }
                    // Without the base hash the delta cannot be tied to a server version. The temp
                    // file is removed and deltaPath cleared, so a full upload follows.
                    // deltaSnapshot stays in the set but goes unused because isDelta will be
                    // false.
                    baseHashForDelta = TryGetSignatureHash(signaturePath, entry.RelativePath);
                    if (baseHashForDelta == null)
                    {
                        // Verification source not available despite signature existing
                        DeleteDeltaTempFile(deltaPath);
                        deltaPath = null;
                    }
                }
            }
        }

        // The try covers all the session work. The finally deletes any remaining delta temp file
        // on every exit, and the two catches restart on recoverable session errors.
        try
        {
            // Re-checked after the delta build, which may take a while, and before any server
            // session is opened.
            if (ShouldDeferStagedUpload(uploadQueue, entry, sourcePath, ObserveStagedSource(serverUrl, uploadQueue, entry, sourcePath, rootFolder)))
            {
                return null;
            }

            // Delta uploads use a different endpoint to create a delta-based session
            UploadSessionDto? session;
            // Only an encrypted session forwards the ciphertext hash, size and logical-hash header
            // to the delta endpoint; a plaintext delta passes nulls for all three.
            if (deltaPath != null && baseHashForDelta != null)
            {
                session = await CreateDeltaUploadSessionAsync(serverUrl, httpClient, uploadQueue, sessionScope, entry,
                    chunkSizeBytes, deltaSize, baseHashForDelta, retryCount, retryBaseDelay,
                    cancellationToken, expectedAuthorization,
                    sessionWireHash: isEncryptedSession ? encryptedWireHash : null,
                    sessionWireSize: isEncryptedSession ? encryptedWireSize : null,
                    logicalContentHashHeader: isEncryptedSession ? logicalContentHashHeader : null);

                // A null delta session falls back to a full session with the same arguments as the
                // non-delta branch. Clearing deltaPath makes isDelta false, so full bytes are
                // chunked and the finally skips the deletion.
                if (session == null)
                {
                    // Server doesn't have the base — fall back to full upload session
                    DeleteDeltaTempFile(deltaPath);
                    session = await GetOrCreateUploadSessionAsync(serverUrl, httpClient, uploadQueue, sessionScope, entry,
                        chunkSizeBytes, retryCount, retryBaseDelay, cancellationToken,
                        expectedAuthorization,
                        sessionWireHash: isEncryptedSession ? encryptedWireHash : null,
                        sessionWireSize: isEncryptedSession ? encryptedWireSize : null,
                        logicalContentHashHeader: logicalContentHashHeader,
                        rootFolder: rootFolder);
                    // Delta temp consumed; the deferred cleanup below will skip
                    DeleteDeltaTempFile(deltaPath);
                    deltaPath = null;
                }
            }
            else
            {
                // Unlike the delta call, the logical-hash header is forwarded here whether or not
                // the session is encrypted.
                session = await GetOrCreateUploadSessionAsync(serverUrl, httpClient, uploadQueue, sessionScope, entry,
                    chunkSizeBytes, retryCount, retryBaseDelay, cancellationToken,
                    expectedAuthorization,
                    sessionWireHash: isEncryptedSession ? encryptedWireHash : null,
                    sessionWireSize: isEncryptedSession ? encryptedWireSize : null,
                    logicalContentHashHeader: logicalContentHashHeader,
                    rootFolder: rootFolder);
            }

            // A null here comes from a session create that was deferred, too large, or failed
            // softly, so nothing is sent this cycle.
            if (session == null)
            {
                return null;
            }

            // Re-checked after session creation and before the queue entry is updated with the
            // session.
            ThrowIfUploadBoundaryChanged();

            // The session id is persisted only when it is new or has changed, so resuming the same
            // session does not rewrite the queue entry.
            if (string.IsNullOrWhiteSpace(entry.UploadSessionId) ||
                !string.Equals(entry.UploadSessionId, session.SessionId, StringComparison.Ordinal))
            {
                uploadQueue.MarkUploadSession(entry.RelativePath, entry.ContentHash, session.SessionId);
            }

            // A session the server already reports as completed skips chunk transfer entirely. It
            // goes straight to completion after one more deferral check.
            if (string.Equals(session.State, "completed", StringComparison.OrdinalIgnoreCase))
            {
                if (ShouldDeferStagedUpload(uploadQueue, entry, sourcePath, ObserveStagedSource(serverUrl, uploadQueue, entry, sourcePath, rootFolder)))
                {
                    return null;
                }

                return await CompleteUploadSessionAsync(serverUrl, httpClient, uploadQueue, sessionScope, stateStore, entry, sourcePath, session.SessionId, retryCount, retryBaseDelay, cancellationToken, expectedAuthorization, logicalContentHashHeader, rootFolder);
            }

            // Both sides must agree on a delta: a local delta file and the server's "delta"
            // transfer type. If the server opened a full transfer, the full bytes are chunked even
            // though a delta exists.
            var isDelta = deltaPath != null && string.Equals(session.TransferType, "delta", StringComparison.OrdinalIgnoreCase);
            // For example, a delta session of 300 KB sends 300 KB. Without a delta, an encrypted
            // session sends its ciphertext size and a plaintext one sends entry.SizeBytes.
            var uploadFileSize = isDelta ? deltaSize : (isEncryptedSession ? encryptedWireSize!.Value : entry.SizeBytes);
            // Chunks the server already accepted in an earlier run are skipped in this cycle.
            var uploadedChunkIndexes = new HashSet<int>(session.UploadedChunkIndexes ?? []);

            // An unparsable server URL counts as the transport budget being inactive. The budget
            // flag is passed into the resolution of the stream count.
            var transportBudgetActive = Uri.TryCreate(serverUrl, UriKind.Absolute, out var serverUri) &&
                TspuTransportBudget.IsActiveFor(serverUri);
            var configuredParallelUploadStreams = UploadConcurrencyPolicy.ResolveParallelUploadStreams(
                Environment.GetEnvironmentVariable("VELLATOR_PARALLEL_UPLOAD_STREAMS"), transportBudgetActive);
            // The threshold is configured in MB (default 4, range 0 to 4096) and converted to
            // bytes. With the default, a 3 MiB upload stays serial however many streams are
            // configured.
            var minSizeForParallel = ReadBoundedEnvironmentValue("VELLATOR_PARALLEL_UPLOAD_MIN_SIZE_MB", 4, 0, 4096) * 1024L * 1024L;
            var useParallelStreams = configuredParallelUploadStreams > 1 &&
                session.TotalChunks > 1 &&
                uploadFileSize >= minSizeForParallel;
            // Chunks must be read from the same bytes the session was opened for: the delta file,
            // the ciphertext snapshot, or the plaintext snapshot.
            var uploadSnapshot = isDelta ? deltaSnapshot : (isEncryptedSession ? prevalidatedWireSnapshot : plaintextSnapshot);
            // The reporter is given both the logical size and the wire size, so delta and
            // encrypted transfers report bytes actually sent against the file's real size.
            var uploadProgress = new UploadProgressReporter(
                UploadProgressReporter.KeyFor(entry.RelativePath, entry.ContentHash),
                entry.RelativePath,
                entry.SizeBytes,
                uploadFileSize,
                Console.WriteLine);
            // Throttles the keepalive log line to at most one every 30 seconds across all chunk
            // uploads of this file.
            var lastChunkHeartbeatTick = 0L;
            // Holds one slot per chunk recording how many wire bytes were already credited, so a
            // chunk confirmed twice is not counted twice. Math.Max keeps the array length from
            // going negative.
            var chunkWireBytesReported = new long[Math.Max(0, session.TotalChunks)];

            // Refusal counts per chunk feed the refusal log line; an entry is dropped once its
            // chunk succeeds.
            var stagingRefusals = new ConcurrentDictionary<int, int>();
            var chunkIndexes = new List<int>();
            // Example: with 10 chunks where 0, 1 and 2 are already accepted, chunks 3 through 9
            // are queued and progress is pre-credited with three chunk lengths.
            for (var chunkIndex = 0; chunkIndex < session.TotalChunks; chunkIndex++)
            {
                if (!uploadedChunkIndexes.Contains(chunkIndex))
                {
                    chunkIndexes.Add(chunkIndex);
                }
                else
                {
                    // Chunks already accepted in a prior run count toward this cycle's progress so a
                    // resumed transfer reports honest wire totals (bytes already on the wire before the
                    // interruption plus what's left).
                    uploadProgress.AddWireBytes(GetChunkLength(uploadFileSize, session.ChunkSizeBytes, chunkIndex, session.TotalChunks));
                }
            }

            // One chunk at a time: a timeout or no-response means the chunk's server-side
            // effect is unknown and is verified against the server's session state.
            async Task UploadChunkAsync(int chunkIndex, CancellationToken transferCancellationToken)
            {
                // Checked before each chunk so a changed boundary stops the transfer before more
                // bytes are sent.
                ThrowIfUploadBoundaryChanged();
                // The offset is the index times the chunk size; with 4 MiB chunks, chunk 2 starts
                // at 8 MiB. Only the last chunk can be shorter.
                var chunkLength = GetChunkLength(uploadFileSize, session.ChunkSizeBytes, chunkIndex, session.TotalChunks);
                var chunkOffset = chunkIndex * session.ChunkSizeBytes;

                var sendOutcome = await SendUploadChunkAsync(
                    serverUrl,
                    httpClient,
                    uploadQueue,
                    entry,
                    sessionScope,
                    session.SessionId,
                    chunkIndex,
                    chunkOffset,
                    chunkLength,
                    retryCount,
                    retryBaseDelay,
                    entry.ObjectPath,
                    rootFolder: rootFolder,
                    uploadSnapshot: uploadSnapshot,
                    options: new UploadChunkSendOptions(
                        transferCancellationToken,
                        uploadProgress: uploadProgress,
                        expectedAuthorization: expectedAuthorization));
                // Checked again after the send so a boundary change during the request is caught
                // before the outcome is acted on.
                ThrowIfUploadBoundaryChanged();

                // Completed, Preconfirmed and VerifiedPresent all mean the chunk is on the server,
                // so they share one crediting path. Any other outcome falls to default and is not
                // credited.
                switch (sendOutcome.Kind)
                {
                    case ChunkSendOutcomeKind.Completed:
                    case ChunkSendOutcomeKind.Preconfirmed:
                    case ChunkSendOutcomeKind.VerifiedPresent:
                    {
                        var heartbeatTick = Environment.TickCount64;
                        if (heartbeatTick - lastChunkHeartbeatTick >= 30 * 1000L)
                        {
                            lastChunkHeartbeatTick = heartbeatTick;
                            Console.WriteLine($"[sync] Upload chunk entry={LogValue.Escape(entry.RelativePath)} chunk={chunkIndex + 1}/{session.TotalChunks} keepalive");
                        }

                        // Interlocked.Exchange stores the full length and returns the previous
                        // credit, so only the difference is added. A second confirmation of the
                        // same chunk therefore adds nothing, even across parallel workers.
                        var alreadyReported = Interlocked.Exchange(ref chunkWireBytesReported[chunkIndex], chunkLength);
                        if (chunkLength > alreadyReported)
                        {
                            uploadProgress.AddWireBytes(chunkLength - alreadyReported);
                        }

                        Console.WriteLine($"[sync] Upload confirmed chunk entry={LogValue.Escape(entry.RelativePath)} chunk={chunkIndex + 1}/{session.TotalChunks} wireBytes={chunkLength}");
                        break;
                    }
                    case ChunkSendOutcomeKind.TimedOut:
                    case ChunkSendOutcomeKind.NoResponse:
                    {
                        // A receive timeout or a dropped connection may still have committed this
                        // chunk server-side, so read the server's accepted chunk set before going on.
                        if (sendOutcome.Kind == ChunkSendOutcomeKind.TimedOut)
                        {
                            Console.WriteLine($"[sync] Upload CONFIRMATION TIMEOUT operation={entry.OperationId} session={session.SessionId} entry={LogValue.Escape(entry.RelativePath)} chunk={chunkIndex + 1}/{session.TotalChunks} wireBytes={chunkLength}");
                        }
                        else
                        {
                            Console.WriteLine($"[sync] Upload NO RESPONSE operation={entry.OperationId} session={session.SessionId} entry={LogValue.Escape(entry.RelativePath)} chunk={chunkIndex + 1}/{session.TotalChunks} wireBytes={chunkLength}");
                        }
                        Console.WriteLine($"[sync] Chunk failure context operation={entry.OperationId} session={session.SessionId} entry={LogValue.Escape(entry.RelativePath)} chunk={chunkIndex + 1}/{session.TotalChunks} exception=chunk-no-response message=chunk_send_returned_no_response baseAddress={httpClient.BaseAddress} timeoutSeconds={httpClient.Timeout.TotalSeconds}");
                        // The refresh uses the transfer token so a parallel cancel also stops it.
                        // A non-OK response returns from the local function without throwing, so
                        // the caller moves on to the next chunk.
                        using var refreshedUploadSession = await FetchUploadSessionAsync(
                            serverUrl,
                            httpClient,
                            uploadQueue,
                            sessionScope,
                            session.SessionId,
                            retryCount,
                            retryBaseDelay,
                            transferCancellationToken,
                            expectedAuthorization,
                            account: null);
                        if (refreshedUploadSession is not { StatusCode: HttpStatusCode.OK } refreshedSessionResponse)
                        {
                            Console.WriteLine($"[sync] Upload refresh FAILED operation={entry.OperationId} session={session.SessionId} entry={LogValue.Escape(entry.RelativePath)} after chunk-confirmation-timeout");
                            return;
                        }

                        await using var refreshedSessionStream = await refreshedSessionResponse.Content.ReadAsStreamAsync(transferCancellationToken);
                        var refreshedSession = await JsonSerializer.DeserializeAsync<UploadSessionDto>(
                            refreshedSessionStream,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                            transferCancellationToken);
                        if (refreshedSession == null)
                        {
                            return;
                        }

                        // The shared session's accepted set is replaced with the server's view;
                        // the counters in the parallel path are separate from it.
                        session.UploadedChunkIndexes = [.. refreshedSession.UploadedChunkIndexes ?? []];
                        // When the server finished the session meanwhile, its final state, sizes,
                        // committed path and timestamp are copied into the shared session object
                        // before returning.
                        if (string.Equals(refreshedSession.State, "completed", StringComparison.OrdinalIgnoreCase))
                        {
                            session.State = refreshedSession.State;
                            session.ChunkSizeBytes = refreshedSession.ChunkSizeBytes;
                            session.TotalChunks = refreshedSession.TotalChunks;
                            session.CommittedFilePath = refreshedSession.CommittedFilePath;
                            session.UpdatedAtUtc = refreshedSession.UpdatedAtUtc;
                            Console.WriteLine($"[sync] Upload completed after confirmation timeout entry={LogValue.Escape(entry.RelativePath)} chunk={chunkIndex + 1}/{session.TotalChunks}");
                            return;
                        }

                        // Either branch only logs. The chunk is not re-sent here, and
                        // chunkWireBytesReported is not credited on this path.
                        if (session.UploadedChunkIndexes.Contains(chunkIndex))
                        {
                            Console.WriteLine($"[sync] Upload confirmed chunk after confirmation timeout entry={LogValue.Escape(entry.RelativePath)} chunk={chunkIndex + 1}/{session.TotalChunks} wireBytes={chunkLength}");
                        }
                        else
                        {
                            Console.WriteLine($"[sync] Upload chunk still missing after timeout entry={LogValue.Escape(entry.RelativePath)} chunk={chunkIndex + 1}/{session.TotalChunks} wireBytes={chunkLength}");
                        }

                        break;
                    }
                    default:
                        break;
                }

                // A final boundary check ensures that neither the serial loop nor a worker records
                // success across a changed boundary.
                ThrowIfUploadBoundaryChanged();
            }

            // The serial path runs when parallel streams are off or at most one chunk remains. An
            // abort signal ends the cycle with null; any other exception propagates to the catches
            // and the finally below.
            if (!useParallelStreams || chunkIndexes.Count <= 1)
            {
                foreach (var chunkIndex in chunkIndexes)
                {
                    try
                    {
                        await UploadChunkAsync(chunkIndex, cancellationToken);
                    }
                    catch (UploadChunkAbortCycleSignal)
                    {
                        return null;
                    }
                }
            }
            else
            {
                // Logs the file, its upload size, the number of chunks left and the stream count
                // before the workers start.
                Console.WriteLine($"[sync] Parallel upload: {LogValue.Escape(entry.RelativePath)} ({FormatBytes(uploadFileSize)}, {chunkIndexes.Count} chunks) using {configuredParallelUploadStreams} streams");
                // The linked source lets any worker stop all the others without cancelling the
                // caller's token.
                using var uploadCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Workers pull chunk indexes from this shared queue, and refused chunks are pushed
                // back onto it.
                var chunkQueue = new ConcurrentQueue<int>(chunkIndexes);
                // abortCycle and propagate are written under outcomeGate and read only after every
                // worker has finished.
                var abortCycle = false;
                Exception? propagate = null;
                var outcomeGate = new object();

                // There are never more workers than chunks; for example, 8 streams with 3 chunks
                // left start 3 workers.
                var workerCount = Math.Min(configuredParallelUploadStreams, chunkIndexes.Count);
                // The semaphore holds one slot per worker. A slot is taken before each chunk and
                // released in the finally.
                using var streamSlots = new SemaphoreSlim(workerCount, workerCount);

                // Acknowledgement and refusal bookkeeping shared by the workers.
                var streamGate = new object();
                // These counters, guarded by streamGate, only feed the staging-refusal log line:
                // total acknowledgements, the run since the last refusal, and the totals at the
                // last refusal overall and per chunk.
                var ackedChunks = 0;
                var ackStreak = 0;
                var lastRefusalTick = long.MinValue;
                var ackedChunksAtLastRefusal = 0;
                var ackedChunksAtChunkRefusal = new Dictionary<int, int>();
                Task[] workers = new Task[workerCount];
                for (var workerIndex = 0; workerIndex < workerCount; workerIndex++)
                {
                    // Each worker loops until the queue is empty or the linked token is cancelled.
                    workers[workerIndex] = Task.Run(async () =>
                    {
                        while (!uploadCts.IsCancellationRequested)
                        {
                            // An empty queue ends this worker.
                            if (!chunkQueue.TryDequeue(out var chunkIndex))
                            {
                                break;
                            }

                            try
                            {
                                // Cancellation while waiting for a slot ends the worker before the
                                // inner try, so no slot is released that was never taken.
                                await streamSlots.WaitAsync(uploadCts.Token);
                            }
                            catch (OperationCanceledException)
                            {
                                break;
                            }

                            try
                            {
                                await UploadChunkAsync(chunkIndex, uploadCts.Token);
                                // After a success the counters are bumped under the lock. Then the
                                // chunk's encrypted resume state and its refusal count are
                                // cleared.
                                lock (streamGate)
                                {
                                    ackedChunks++;
                                    ackStreak++;
                                }

                                uploadQueue.RemoveEncryptedChunkResumeState(entry.RelativePath, chunkIndex);
                                stagingRefusals.TryRemove(chunkIndex, out _);
                            }
                            catch (OperationCanceledException) when (uploadCts.IsCancellationRequested)
                            {
                                // A cancel from the linked source ends this worker quietly; the
                                // overall outcome is decided after all workers join.
                                break;
                            }
                            catch (UploadChunkAbortCycleSignal)
                            {
                                // An abort signal is flagged and every other worker is cancelled,
                                // which makes the method return null.
                                lock (outcomeGate)
                                {
                                    abortCycle = true;
                                }

                                uploadCts.Cancel();
                                break;
                            }
                            catch (UploadStagingRefusedException)
                            {
                                // The server's staging budget refused this chunk: hold this stream
                                // back for a moment and hand the chunk back to the queue.
                                var refusedCount = stagingRefusals.AddOrUpdate(chunkIndex, 1, (_, count) => count + 1);
                                // These locals capture the counters under the lock so the log line
                                // below reads one consistent set of values.
                                int acknowledgedSinceLastRefusal;
                                int acknowledgedSinceChunkRefusal;
                                int streakBeforeRefusal;
                                long previousRefusalTick;
                                lock (streamGate)
                                {
                                    // Example: 12 chunks acknowledged with 9 at the last refusal
                                    // gives 3 since then. A chunk refused for the first time
                                    // reports all 12.
                                    acknowledgedSinceLastRefusal = ackedChunks - ackedChunksAtLastRefusal;
                                    acknowledgedSinceChunkRefusal = ackedChunksAtChunkRefusal.TryGetValue(chunkIndex, out var atChunkRefusal)
                                        ? ackedChunks - atChunkRefusal
                                        : ackedChunks;
                                    streakBeforeRefusal = ackStreak;
                                    previousRefusalTick = lastRefusalTick;
                                    // The streak resets and the current tick and count are stamped
                                    // so the next refusal can measure against this one.
                                    ackStreak = 0;
                                    lastRefusalTick = Environment.TickCount64;
                                    ackedChunksAtLastRefusal = ackedChunks;
                                    ackedChunksAtChunkRefusal[chunkIndex] = ackedChunks;
                                }

                                // long.MinValue is the sentinel for no earlier refusal and prints
                                // as "none".
                                var sinceLastRefusal = previousRefusalTick == long.MinValue
                                    ? "none"
                                    : $"{(Environment.TickCount64 - previousRefusalTick) / 1000.0:0.0}s";
                                Console.WriteLine($"[sync] Staging headroom refused {LogValue.Escape(entry.RelativePath)} chunk {chunkIndex + 1} (refusal #{refusedCount}, ackStreak={streakBeforeRefusal}, acknowledged since last refusal={acknowledgedSinceLastRefusal}, since this chunk's last refusal={acknowledgedSinceChunkRefusal}, last refusal {sinceLastRefusal} ago); re-queueing");
                                // The chunk goes back on the queue, then this stream waits
                                // retryBaseDelay before pulling again. A cancel during the wait
                                // ends the worker.
                                chunkQueue.Enqueue(chunkIndex);
                                try
                                {
                                    await Task.Delay(retryBaseDelay, uploadCts.Token);
                                }
                                catch (OperationCanceledException)
                                {
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Only the first other exception is kept; all workers are
                                // cancelled so the failure surfaces promptly.
                                lock (outcomeGate)
                                {
                                    propagate ??= ex;
                                }

                                uploadCts.Cancel();
                                break;
                            }
                            finally
                            {
                                // Runs for every path that acquired a slot, including the breaks
                                // inside the catches.
                                streamSlots.Release();
                            }
                        }
                    });
                }

                // Workers catch their own exceptions, so this join completes normally and the
                // outcome is inspected afterwards.
                await Task.WhenAll(workers);

                if (propagate != null)
                {
                    // Rethrows the worker's exception with its original stack, so the delta-base
                    // and unusable-session catches below handle it as they would in the serial
                    // path.
                    ExceptionDispatchInfo.Capture(propagate).Throw();
                }

                // Checked after propagate, so a recorded exception takes precedence over an abort.
                if (abortCycle)
                {
                    return null;
                }

                // A caller cancel surfaces here rather than letting completion run with chunks
                // left unsent.
                cancellationToken.ThrowIfCancellationRequested();
            }

            // The log line and metrics record wire bytes against the full-transfer size and the
            // logical size.
            if (isDelta)
            {
                Console.WriteLine($"[sync][DELTA][UPLOAD] Uploaded delta for {LogValue.Escape(entry.RelativePath)}: {FormatBytes(deltaSize)} instead of {FormatBytes(entry.SizeBytes)}{(isEncryptedSession ? " (encrypted)" : "")}");
                Console.WriteLine($"[sync][METRICS] delta-upload wire={deltaSize} full={(isEncryptedSession ? encryptedWireSize!.Value : entry.SizeBytes)} logical={entry.SizeBytes} encrypted={(isEncryptedSession ? 1 : 0)} path={LogValue.Escape(entry.RelativePath)}");
            }

            // The last deferral check before the session is committed server-side.
            if (ShouldDeferStagedUpload(uploadQueue, entry, sourcePath, ObserveStagedSource(serverUrl, uploadQueue, entry, sourcePath, rootFolder)))
            {
                return null;
            }

            // Completion receives the original source path and the logical-hash header along with
            // the session id.
            return await CompleteUploadSessionAsync(serverUrl, httpClient, uploadQueue, sessionScope, stateStore, entry, sourcePath, session.SessionId, retryCount, retryBaseDelay, cancellationToken, expectedAuthorization, logicalContentHashHeader, rootFolder);
        }
        catch (DeltaBaseUnavailableException ex) when (!forceFullUpload)
        {
            // Caught only when the upload was not forced full. The restart passes forceFullUpload
            // true, so a repeat of this error is not caught by this clause again.
            ThrowIfUploadBoundaryChanged();
            // Delta base vanished server-side (expired, or the base upload itself
            // failed): restart against a fresh full-file session under a fresh
            // operation id so nothing stale is resumed or replayed.
            uploadQueue.ClearUploadSession(entry.RelativePath, entry.ContentHash);
            Telemetry.CaptureNotice(
                $"[sync][DELTA] Delta base missing server-side ({ex.Status}, HTTP {ex.StatusCode}); " +
                "re-uploading the full file.",
                "sync-delta-base-missing",
                ["sync-delta-base-missing-" + ex.Status]);
            // A null re-mint ends the cycle with null instead of restarting.
            var remintedOperationId = uploadQueue.RemintOperationId(entry.OperationId, entry.RelativePath, entry.ContentHash);
            if (remintedOperationId is null) return null; // ownership or content moved; rebuild next cycle
            // The with-expression copies the record, so the caller's entry keeps its old session
            // and operation ids.
            var fullEntry = entry with { UploadSessionId = null, OperationId = remintedOperationId };
            // The restart reuses this frame's plaintext and wire snapshots, which stay alive until
            // this frame exits. The lineage base and ciphertext path are omitted, so no encrypted
            // delta is tried. This frame's finally deletes its own delta file after the recursive
            // call returns.
            return await UploadFileAsync(
                serverUrl, httpClient, uploadQueue, stateStore, fullEntry, sourcePath,
                retryCount, retryBaseDelay, cancellationToken, forceFullUpload: true,
                sessionRecoveryAttempted, rootFolder,
                expectedAuthorization, sessionScope,
                plaintextSnapshot, prevalidatedWireSnapshot, encryptedWireHash, encryptedWireSize,
                logicalContentHashHeader);
        }
        catch (UploadSessionUnusableException ex)
        {
            // Also raised from inside GetOrCreateUploadSessionAsync, covering both a stale resumed
            // session and an unusable fresh one.
            ThrowIfUploadBoundaryChanged();
            // A cached session that is no longer usable server-side (expired or aborted)
            // would be resumed again on every cycle; restart against a fresh operation id
            // and let the cycle open a healthy session.
            uploadQueue.ClearUploadSession(entry.RelativePath, entry.ContentHash);
            // sessionRecoveryAttempted is true only on the restart below, which bounds this
            // recovery to one recursive retry.
            if (sessionRecoveryAttempted)
            {
                // A brand-new session came back unusable too: fail this cycle and let the
                // next cycle re-mint instead of looping here.
                Console.WriteLine(
                    $"[sync][RECOVER] Fresh upload session for {LogValue.Escape(entry.RelativePath)} came back " +
                    $"'{ex.State}' too; deferring to the next cycle.");
                Telemetry.CaptureNotice(
                    $"[sync] Freshly created upload session was immediately '{ex.State}' " +
                    "server-side; upload deferred. This should never happen — server-side session lifecycle bug.",
                    "sync-upload-session-unusable",
                    ["sync-upload-session-unusable-fresh-session"]);
                return null;
            }

            Console.WriteLine(
                $"[sync][RECOVER] Upload session {ex.SessionId} for {LogValue.Escape(entry.RelativePath)} is " +
                $"'{ex.State}' server-side; restarting the upload under a fresh operation id.");
            // "ciphertext_changed" is produced locally by GetOrCreateUploadSessionAsync rather
            // than by the server, so no telemetry notice is raised for it.
            if (!string.Equals(ex.State, "ciphertext_changed", StringComparison.Ordinal))
            {
                Telemetry.CaptureNotice(
                    $"[sync] Upload session was '{ex.State}' server-side (relay TTL sweep after an " +
                    "interrupted upload); restarted under a fresh operation id.",
                    "sync-upload-session-unusable",
                    ["sync-upload-session-unusable-" + ex.State]);
            }
            // As in the delta-base recovery, a null re-mint stops the cycle instead of restarting.
            var remintedOperationId = uploadQueue.RemintOperationId(entry.OperationId, entry.RelativePath, entry.ContentHash);
            if (remintedOperationId is null) return null; // ownership or content moved; rebuild next cycle
            var freshEntry = entry with { UploadSessionId = null, OperationId = remintedOperationId };
            // The retry passes sessionRecoveryAttempted: true so a second unusable session takes
            // the early return above. forceFullUpload is passed through unchanged.
            return await UploadFileAsync(
                serverUrl, httpClient, uploadQueue, stateStore, freshEntry, sourcePath,
                retryCount, retryBaseDelay, cancellationToken, forceFullUpload, sessionRecoveryAttempted: true,
                rootFolder, expectedAuthorization, sessionScope,
                plaintextSnapshot, prevalidatedWireSnapshot, encryptedWireHash, encryptedWireSize,
                logicalContentHashHeader);
        }
        finally
        {
            // Runs after any recursive restart returns, deleting only this frame's delta file.
            if (deltaPath != null)
                DeleteDeltaTempFile(deltaPath);
        }
    }

    /// <summary>
    /// Returns the stored session when it still matches this entry, otherwise creates one. Returns
    /// null when creation is deferred, too large or fails softly. It throws on an operation
    /// conflict, an unusable session or a changed ciphertext so the caller can restart.
    /// </summary>
    internal static async Task<UploadSessionDto?> GetOrCreateUploadSessionAsync(
        string serverUrl,
        HttpClient httpClient,
        DurableUploadQueueStore uploadQueue,
        UploadConflictRecoveryScope sessionScope,
        DurableUploadQueueEntry entry,
        long chunkSizeBytes,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        LocalMutationAuthorizationObservation? expectedAuthorization = null,
        string? sessionWireHash = null,
        long? sessionWireSize = null,
        string? logicalContentHashHeader = null,
        string? rootFolder = null)
    {
        // Without a caller-supplied observation, the authorization is observed now and used for
        // every check in this method.
        var authorization = expectedAuthorization ?? AgentReaderMode.ObserveMutationAuthorization();
        ThrowIfMutationBoundaryChanged(authorization, sessionScope, cancellationToken);
        // Encrypted sessions are matched by ciphertext hash and size; plaintext sessions by the
        // entry's own content hash and size.
        var expectedSessionHash = sessionWireHash ?? entry.ContentHash;
        var expectedSessionSize = sessionWireSize ?? entry.SizeBytes;
        UploadSessionDto? existingSession = null;
        if (!string.IsNullOrWhiteSpace(entry.UploadSessionId))
        {
            // An unsuccessful status response leaves existingSession null, so creation follows.
            using var statusResponse = await SendWithRetryAsync(
                cancellationToken => httpClient.GetAsync(serverUrl + "/upload-sessions/" + entry.UploadSessionId, cancellationToken),
                retryCount,
                retryBaseDelay,
                cancellationToken,
                false,
                false);

            if (statusResponse.IsSuccessStatusCode)
            {
                await using var statusStream = await statusResponse.Content.ReadAsStreamAsync(cancellationToken);
                existingSession = await JsonSerializer.DeserializeAsync<UploadSessionDto>(
                    statusStream,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                    cancellationToken);
            }
        }

        // Checked after the status fetch and before the stored session is reused or deleted.
        ThrowIfMutationBoundaryChanged(authorization, sessionScope, cancellationToken);

        // Reuse requires the path (ordinal), hash (case-insensitive) and size to all match. A
        // match in a non-reusable state throws so the caller restarts under a fresh id.
        if (existingSession != null &&
            string.Equals(existingSession.RelativePath, entry.RelativePath, StringComparison.Ordinal) &&
            string.Equals(existingSession.ContentHash, expectedSessionHash, StringComparison.OrdinalIgnoreCase) &&
            existingSession.SizeBytes == expectedSessionSize)
        {
            if (!UploadSessionGuard.IsReusable(existingSession.State))
            {
                throw new UploadSessionUnusableException(entry.RelativePath, existingSession.SessionId, existingSession.State);
            }

            return existingSession;
        }

        // A surviving encrypted session for the same path but a different ciphertext
        // holds foreign staged bytes: drop it server-side and report it as unusable.
        if (existingSession != null &&
            sessionWireHash != null &&
            string.Equals(existingSession.RelativePath, entry.RelativePath, StringComparison.Ordinal))
        {
            // A completed session for the same operation and size resumes instead of being deleted.
            if (string.Equals(existingSession.State, "completed", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(existingSession.OperationId, entry.OperationId, StringComparison.Ordinal) &&
                existingSession.SizeBytes == expectedSessionSize)
            {
                // A completed session for the same operation and size is returned even though its
                // hash differs from the expected one.
                return existingSession;
            }

            // The delete is best effort. A cancel from the caller's token still propagates, while
            // any other failure is swallowed.
            try
            {
                (await httpClient.DeleteAsync(serverUrl + "/upload-sessions/" + existingSession.SessionId, cancellationToken)).Dispose();
            }
            catch (Exception cleanupException) when (cleanupException is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // Best effort: the incompatible session is never resumed.
            }

            // "ciphertext_changed" makes UploadFileAsync clear the session and restart without a
            // telemetry notice.
            throw new UploadSessionUnusableException(entry.RelativePath, existingSession.SessionId, "ciphertext_changed");
        }

        // The request is built inside the lambda so each retry sends a fresh message.
        using var createResponse = await SendWithRetryAsync(
            async cancellationToken =>
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, serverUrl + "/upload-sessions")
                {
                    Content = JsonContent.Create(new CreateUploadSessionRequest(
                        entry.OperationId,
                        entry.RelativePath,
                        Path.GetFileName(entry.RelativePath),
                        expectedSessionHash,
                        expectedSessionSize,
                        chunkSizeBytes)),
                };
                // The logical hash and size headers go out only when a header value was supplied;
                // the size is formatted with the invariant culture.
                if (!string.IsNullOrWhiteSpace(logicalContentHashHeader))
                {
                    request.Headers.TryAddWithoutValidation("X-Logical-Content-Hash", logicalContentHashHeader);
                    request.Headers.TryAddWithoutValidation("X-Logical-Size-Bytes", entry.SizeBytes.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                // The boundary is checked again immediately before each send, inside the tracked
                // start.
                return await StartTrackedUploadRequestAsync(
                    uploadQueue,
                    [entry],
                    sessionScope,
                    request,
                    () =>
                    {
                        ThrowIfMutationBoundaryChanged(authorization, sessionScope, cancellationToken);
                        return httpClient.SendAsync(request, cancellationToken);
                    },
                    cancellationToken);
            },
            retryCount,
            retryBaseDelay,
            cancellationToken,
            true,
            false);

        // Failures are classified in order. An operation conflict throws, a storage refusal
        // defers, a too-large upload returns null, and an authorization rejection is checked next.
        // Anything else is reported and returns null.
        ThrowIfMutationBoundaryChanged(authorization, sessionScope, cancellationToken);
        if (!createResponse.IsSuccessStatusCode)
        {
            var createBody = await createResponse.Content.ReadAsStringAsync(cancellationToken);
            if (UploadOperationConflictRecovery.IsOperationConflict(createResponse.StatusCode, createBody))
            {
                throw new UploadOperationIdentityConflictException();
            }

            if (TryDeferOnStorageRefusal(createResponse.StatusCode, createBody, uploadQueue, entry, rootFolder, serverUrl, expectedSessionSize, "upload-session-create"))
            {
                return null;
            }

            if (IsUploadTooLarge(createResponse.StatusCode, createBody, entry.RelativePath, entry.SizeBytes))
            {
                return null;
            }

            ThrowIfUploadAuthorizationRejected(createResponse.StatusCode, createBody, entry.RelativePath);
            ReportUploadSessionFailure(createResponse.StatusCode, createBody, entry.RelativePath);
            Console.WriteLine($"[sync] Upload session create failed operation={entry.OperationId} path={LogValue.Escape(entry.RelativePath)} status={(int)createResponse.StatusCode} body={createBody}");
            return null;
        }

        await using var createStream = await createResponse.Content.ReadAsStreamAsync(cancellationToken);
        // The response is parsed case-insensitively and can come back null, which the caller
        // treats as no session.
        var session = await JsonSerializer.DeserializeAsync<UploadSessionDto>(
            createStream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
            cancellationToken);
        // A brand-new session in a non-reusable state throws. UploadFileAsync's
        // sessionRecoveryAttempted flag stops that from looping.
        if (session is not null && !UploadSessionGuard.IsReusable(session.State))
        {
            throw new UploadSessionUnusableException(entry.RelativePath, session.SessionId, session.State);
        }

        return session;
    }

    /// <summary>
    /// Gives the byte length of one chunk. Every chunk before the last is full size, and the last
    /// carries the remainder. Example: 10 MiB in 4 MiB chunks over 3 chunks gives 4, 4 and 2 MiB.
    /// For 8 MiB over 2 chunks the remainder is 0, so the last chunk is a full 4 MiB.
    /// </summary>
    internal static long GetChunkLength(long sizeBytes, long chunkSizeBytes, int chunkIndex, int totalChunks)
    {
        if (chunkIndex < totalChunks - 1)
        {
            return chunkSizeBytes;
        }

        var remainder = sizeBytes % chunkSizeBytes;
        return remainder == 0 ? chunkSizeBytes : remainder;
    }
}
