/*
 * Support types for draining a durable upload queue to a relay server, plus a few helpers for
 * renames, remote-session signals and batch downloads. UploadDrainPass holds one pass's settings
 * and the filters applied to pending entries; ContinueDrainAsync starts another pass only while
 * passes remain and the pending count has dropped. The large and non-batch workers share a byte
 * budget in `available`: each reserves its entry's size under a lock, uploads, records the result
 * through CompleteUpload, and returns the reservation if the upload did not complete. Scope and
 * mutation authority are checked again after every await, so work stops once the pass no longer
 * holds authority. BatchConflictHeadLookup reads the relay heads at most once per batch and
 * confirms a matching head before the caller acts on it.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using FastRsync.Delta;
using FastRsync.Hash;
using FastRsync.Signature;
using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;
using VellaTor.Agent;
using VellaTor.Agent.Sync;
using VellaTor.Core.NetworkFallback;
using VellaTor.Core.Sync;

internal partial class Program
{
    sealed partial class ScannedFileEntry
    {
        /// <summary>
        /// A match on size, last-write ticks and content sample (ordinal) counts as the same
        /// content, so the matched hash becomes known at once. Otherwise the state store must first
        /// accept a backfill of the fingerprint, and the hash is recorded only if that succeeds.
        /// </summary>
        internal void RecordMatchedFingerprint( long length, long lastWriteTicks, string sample, string matchedHash)
        {
            if (currentState.SizeBytes == length && currentState.LastWriteTicks == lastWriteTicks && string.Equals(currentState.ContentSample, sample, StringComparison.Ordinal))
            {
                // Marking is needed only when a verification epoch is active and this entry was
                // not deep-verified in it. If a path set is being collected, the path is added to
                // that set; otherwise it is persisted straight to the state store.
                if (fileStaging.fingerprintVerificationEpoch is { } epoch && currentState.DeepVerifiedEpoch != epoch)
                    if (fileStaging.verifiedFingerprintPaths is { } epochPaths)
                        epochPaths.Add(relativePath);
                    else
                        fileStaging.stateStore.MarkFingerprintVerified(relativePath, epoch);
                SetKnownHash(fileStaging.filePath, matchedHash, fileStaging.knownHashes, fileStaging.gate);
                return;
            }
            // The epoch is passed on to the backfill as well, so a backfilled fingerprint is tied
            // to the same verification epoch as the direct path above.
            if (fileStaging.stateStore.TryBackfillSyncedFingerprint(
                relativePath, currentState.Version, matchedHash, length, lastWriteTicks, sample, fileStaging.fingerprintVerificationEpoch))
                SetKnownHash(fileStaging.filePath, matchedHash, fileStaging.knownHashes, fileStaging.gate);
        }
    }
    sealed class RenameRequest
    {
        public string renameSourceRelativePath;
        public ScannedFileEntry target;
        /// <summary>
        /// Posts a JSON body with `fromPath` (the old relative path) and `toPath` (the target's
        /// current relative path) to `serverUrl + "/rename"`. It uses the target's staging
        /// HttpClient and does not check the response.
        /// </summary>
        internal Task<HttpResponseMessage> SendAsync( CancellationToken ct)
        {
            var payload = JsonSerializer.Serialize(
                new { fromPath = renameSourceRelativePath, toPath = target.relativePath });
            var content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");
            return target.fileStaging.httpClient.PostAsync(
                target.fileStaging.serverUrl + "/rename", content, ct);
        }
    }
    sealed class UploadDrainPass
    {
        public DurableUploadQueueStore uploadQueue;
        public HttpClient httpClient;
        public string serverUrl;
        public HashSet<string> deferredRestageEntries;
        public UploadConflictRecoveryScope conflictRecoveryScope;
        public LocalMutationAuthorizationObservation currentMutationAuthorization;
        public CancellationToken cancellationToken;
        public DateTime drainPassStartedUtc;
        public string rootFolder;
        public LocalStateStore stateStore;
        /// <summary>
        /// Passes left in this drain window. ContinueDrainAsync recurses with this value minus one,
        /// and only while it is above one.
        /// </summary>
        public int remainingWindowPasses;
        /// <summary>
        /// Pending count taken before the pass. It is compared with the count afterwards so that a
        /// pass that made no progress ends the drain rather than looping.
        /// </summary>
        public int pendingBeforeDrain;
        public string bootstrapToken;
        public int retryCount;
        public TimeSpan retryBaseDelay;
        public bool batchEnabled;
        public int batchMaxFiles;
        public long batchMaxBytes;
        public long batchFileSizeThreshold;
        public string folderId;
        public Action<DateTimeOffset> onUploadSucceeded;
        public ScanDrainOwnership scanDrainOwnership;
        /// <summary>
        /// Shared byte budget for the workers. Zero means nothing may start. A positive value is
        /// reserved per entry and returned on failure. long.MaxValue is never changed, and a
        /// negative value skips both the size check and the reservation.
        /// </summary>
        public long available;
        /// <summary>
        /// Looks for the first pending entry with the same path and hash (case-insensitive) that
        /// has a restage base version. Because &amp;&amp; short-circuits, HasRestageBaseVersion
        /// runs only for entries whose path and hash already match. The candidate's key goes into
        /// deferredRestageEntries, which IsNotDeferredRestage uses to filter it out, and the set is
        /// passed on to later recursive passes.
        /// </summary>
        internal void DeferRestageCandidate(DurableUploadQueueEntry entry)
        {
            var restageCandidate = uploadQueue.ListPending().FirstOrDefault(
                candidate => candidate.RelativePath.Equals(entry.RelativePath, StringComparison.OrdinalIgnoreCase) &&
                             candidate.ContentHash.Equals(entry.ContentHash, StringComparison.OrdinalIgnoreCase) &&
                             UploadOperationConflictRecovery.HasRestageBaseVersion(
                                 httpClient,
                                 serverUrl,
                                 uploadQueue,
                                 candidate));
            if (restageCandidate is not null)
                deferredRestageEntries.Add(Program.RestageEntryKey(restageCandidate));
        }
        /// <summary>
        /// Both conditions must hold: the conflict-recovery scope is still current, and the
        /// mutation authorization is still current when checked with this pass's token.
        /// </summary>
        internal bool IsAuthorityCurrent()
            => UploadOperationConflictRecovery.IsCurrentScope(conflictRecoveryScope) &&
               Program.IsCurrentMutationAuthorization(currentMutationAuthorization, cancellationToken);
        internal bool IsNotDeferredRestage(DurableUploadQueueEntry entry)
            => !deferredRestageEntries.Contains(Program.RestageEntryKey(entry));
        /// <summary>
        /// Uses the pass start time rather than the current clock, so every entry in one pass is
        /// judged at the same instant.
        /// </summary>
        internal bool IsNotRefusalDeferred(DurableUploadQueueEntry entry)
            => !UnattributedUploadRefusalBackoff.IsDeferred(
                entry.RelativePath,
                entry.ContentHash,
                drainPassStartedUtc);
        internal bool IsStillPending(DurableUploadQueueEntry entry)
        {
            // A false result from TryDropRemovedSourceEntry keeps the entry in this pass. Otherwise the entry is
            // dropped, and EmitUploadAbandoned runs for it only while authority is still current.
            if (!Program.TryDropRemovedSourceEntry(
                rootFolder,
                entry.RelativePath,
                stateStore,
                uploadQueue,
                drainPassStartedUtc,
                IsAuthorityCurrent))
                return true;
            // The entry has already been dropped here. When authority is lost, it is left out of
            // the pass without an abandon event.
            if (!IsAuthorityCurrent()) return false;
            Program.EmitUploadAbandoned(entry, true);
            return false;
        }
        /// <summary>
        /// An entry is blocked only by a TargetIntegrity marker whose hash differs from its own
        /// (case-insensitive). A marker with any other reason, or one with the same hash, lets the
        /// entry through. For example, a marker for hash "AB" does not block an entry with hash
        /// "ab" but does block one with "cd".
        /// </summary>
        internal bool IsNotIntegrityBlocked(DurableUploadQueueEntry entry)
        {
            var marker = stateStore.GetUnrestorable(entry.RelativePath);
            return marker is null ||
                   marker.Reason != UnrestorableReason.TargetIntegrity ||
                   string.Equals(
                       marker.ContentHash,
                       entry.ContentHash,
                       StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Cancellation throws, and lost authority ends the pass quietly. An empty queue clears the
        /// quota-blocked and no-subscriber hold state. Otherwise another pass runs on the same
        /// deferredRestageEntries set.
        /// </summary>
        internal async Task ContinueDrainAsync()
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsAuthorityCurrent()) return;
            var pendingAfterPass = uploadQueue.CountPending();
            if (pendingAfterPass == 0)
            {
                UploadOperationConflictRecovery.NoteRelayHeadsRead(
                    conflictRecoveryScope);
                UploadQuotaState.ClearQuotaBlocked();
                NoSubscriberHoldTracker.Observe(false, DateTimeOffset.UtcNow);
                return;
            }

            // For example, with 10 pending before, 7 after and 3 passes left, a pass runs with 2
            // left. If 10 or more remain, or only 1 pass is left, the drain stops here.
            if (remainingWindowPasses <= 1 ||
                pendingAfterPass >= pendingBeforeDrain) return;
            await DrainUploadQueuePassAsync(
                uploadQueue, serverUrl, httpClient, bootstrapToken,
                stateStore, rootFolder, retryCount, retryBaseDelay,
                batchEnabled, batchMaxFiles, batchMaxBytes,
                batchFileSizeThreshold, folderId, cancellationToken,
                onUploadSucceeded, scanDrainOwnership,
                remainingWindowPasses - 1, deferredRestageEntries);
        }
        /// <summary>
        /// Compares directly with the current budget, without the zero and negative special cases
        /// the workers apply.
        /// </summary>
        internal bool ExceedsAvailable(DurableUploadQueueEntry e) => e.SizeBytes > available;
        /// <summary>
        /// Only entries strictly below the threshold whose object file still exists on disk go to
        /// batching.
        /// </summary>
        internal bool IsBatchCandidate(DurableUploadQueueEntry e)
            => e.SizeBytes < batchFileSizeThreshold && File.Exists(e.ObjectPath);
        /// <summary>
        /// Passes CancellationToken.None instead of the pass token, so this check does not depend
        /// on whether the pass was cancelled.
        /// </summary>
        internal bool IsAuthorityCurrentUncancelled()
            => UploadOperationConflictRecovery.IsCurrentScope(conflictRecoveryScope) &&
               Program.IsCurrentMutationAuthorization(currentMutationAuthorization, CancellationToken.None) &&
               UploadOperationConflictRecovery.IsCurrentScope(conflictRecoveryScope);
    }
    sealed partial class UploadDrainState
    {
        /// <summary>
        /// Lock that guards drain.available and the error fields below while large uploads run
        /// concurrently.
        /// </summary>
        public object drainStateGate;
        public DeviceUploadCoordinationException? coordinationError;
        public UploadIdentityHistoryUnavailableException? historyError;
        /// <summary>
        /// First fault recorded while draining, for example a cancellation seen by a large worker.
        /// Once set, no more large uploads start.
        /// </summary>
        public Exception? deferredFault;
        /// <summary>
        /// Queue entry keys held back by the batch conflict lookup whenever the relay head
        /// confirmation did not come back as satisfied.
        /// </summary>
        public HashSet<string> heldEntries;
        public RelayHeadUnreadableException? batchHeadUnreadable;
        public HashSet<string> smallFilePaths;
        public UploadDrainPass drain;
        internal bool IsNotSmallFile(DurableUploadQueueEntry e) => !smallFilePaths.Contains(e.RelativePath);
    }
    sealed class BatchConflictHeadLookup
    {
        /// <summary>
        /// Set before the load is awaited, so the manifest list is fetched at most once per lookup
        /// instance, even if that fetch returns null.
        /// </summary>
        public bool batchRelayHeadsRead;
        public List<ServerFileRecord>? batchRelayHeads;
        public UploadDrainState drainState;
        /// <summary>
        /// Decides what a conflicted batch entry should do: Unverifiable when authority, history or
        /// keys are missing; NoMatch when a non-keyed comparison could disclose a plaintext hash;
        /// otherwise the relay-head lookup, with a found head confirmed before it is treated as
        /// Holds.
        /// </summary>
        internal async Task<RelayHeadLookupResult> LookupAsync( DurableUploadQueueEntry conflicted)
        {
            drainState.drain.cancellationToken.ThrowIfCancellationRequested();
            if (!drainState.drain.IsAuthorityCurrent())
                return new RelayHeadLookupResult(
                    RelayHeadLookupState.Unverifiable, null);
            UploadIdentityEvidence evidence;
            try
            {
                evidence = drainState.drain.uploadQueue.ReadIdentityEvidence(
                    conflicted,
                    drainState.drain.conflictRecoveryScope);
            }
            catch (Exception ex) when (
                ex is SqliteException or IOException)
            {
                // ??= keeps only the first history error, so later lookups in the same batch do
                // not overwrite it.
                drainState.historyError ??=
                new UploadIdentityHistoryUnavailableException(
                    "Batch conflict history cannot be read.");
                return new RelayHeadLookupResult(
                    RelayHeadLookupState.Unverifiable, null);
            }
            if (evidence is UploadIdentityEvidence.Missing or
                UploadIdentityEvidence.Ambiguous)
            {
                drainState.historyError ??=
                new UploadIdentityHistoryUnavailableException(
                    "Batch conflict history is unavailable in the current scope.");
                return new RelayHeadLookupResult(
                    RelayHeadLookupState.Unverifiable, null);
            }
            // Evidence held only in keyed form needs a key for history recovery. Plain evidence is
            // refused when keyed identity could disclose plaintext hashes.
            var keyedOnly =
                evidence is UploadIdentityEvidence.KeyedRow or
                    UploadIdentityEvidence.KeyedSnapshot;
            if (keyedOnly &&
                !KeyedContentIdentity.HasKeyForHistoryRecovery)
                return new RelayHeadLookupResult(
                    RelayHeadLookupState.Unverifiable, null);
            if (!keyedOnly &&
                KeyedContentIdentity.MayDisclosePlaintextHash)
                return new RelayHeadLookupResult(
                    RelayHeadLookupState.NoMatch, null);
            // The heads are shared by every conflicted entry in the batch, so the first lookup
            // pays for the network read.
            if (!batchRelayHeadsRead)
            {
                batchRelayHeadsRead = true;
                batchRelayHeads = await
                    LoadManifestListForConflictAsync(drainState.drain.serverUrl,
                        drainState.drain.httpClient,
                        drainState.drain.conflictRecoveryScope,
                        drainState.drain.cancellationToken,
                        drainState.drain.IsAuthorityCurrent);
            }
            drainState.drain.cancellationToken.ThrowIfCancellationRequested();
            if (!drainState.drain.IsAuthorityCurrent())
                return new RelayHeadLookupResult(
                    RelayHeadLookupState.Unverifiable, null);
            var lookup = UploadOperationConflictRecovery.LookupRelayHead(
                batchRelayHeads,
                conflicted.RelativePath,
                conflicted.ContentHash);
            // No head was found, so the lookup result is returned unchanged without a confirmation
            // round-trip.
            if (lookup.Head is not { } current) return lookup;
            var confirmation = await ConfirmRelayHeadAsync(
                drainState.drain.serverUrl,
                drainState.drain.httpClient,
                drainState.drain.uploadQueue,
                conflicted,
                current,
                drainState.drain.cancellationToken,
                drainState.drain.IsAuthorityCurrent);
            drainState.drain.cancellationToken.ThrowIfCancellationRequested();
            if (!drainState.drain.IsAuthorityCurrent())
                return new RelayHeadLookupResult(
                    RelayHeadLookupState.Unverifiable, null);
            if (confirmation.State == RelayHeadConfirmationState.Satisfied)
                return new RelayHeadLookupResult(
                    RelayHeadLookupState.Holds, confirmation.Head);
            // Every result other than Satisfied holds the entry out of this drain, whether restage
            // is required or the head stays unverifiable.
            drainState.heldEntries.Add(Program.QueueEntryKey(conflicted));
            if (confirmation.State == RelayHeadConfirmationState.RestageRequired)
                return new RelayHeadLookupResult(
                    RelayHeadLookupState.RestageRequired,
                    confirmation.Head);
            // Reminting is tried only when a restage base version exists, and the result is still
            // Unverifiable whether or not it succeeds.
            if (UploadOperationConflictRecovery.HasRestageBaseVersion(
                drainState.drain.httpClient,
                drainState.drain.serverUrl,
                drainState.drain.uploadQueue,
                conflicted))
                UploadOperationConflictRecovery.TryRemint(
                    drainState.drain.uploadQueue,
                    conflicted,
                    drainState.drain.httpClient,
                    drainState.drain.serverUrl);
            return new RelayHeadLookupResult(
                RelayHeadLookupState.Unverifiable, null);
        }
    }
    sealed class RenameDeferral
    {
        /// <summary>
        /// One-way flag. MarkDeferred only ever sets it to true.
        /// </summary>
        public bool renameDeferred;
        internal void MarkDeferred()
            => renameDeferred = true;
    }
    /// <summary>
    /// Path match is case-insensitive, the same as the queue's other path comparisons.
    /// </summary>
    sealed class BatchResultPathMatch { public DurableUploadQueueEntry entry; internal bool Matches( BatchUploadResultEntry r) => string.Equals(r.RelativePath, entry.RelativePath, StringComparison.OrdinalIgnoreCase); }
    sealed class ConnectSession
    {
        public CancellationTokenSource connectCts;
        public HttpClient connectRefreshHttp;
        public SemaphoreSlim connectRefreshGate;
        public RemoteConnectRenewalBackoff connectRenewBackoff;
        public string connectServerUrl;
        public int? connectLauncherPid;
        /// <summary>
        /// Setting Cancel to true stops the default process termination. The signal is turned into
        /// cancellation of connectCts.
        /// </summary>
        internal void OnCancelKeyPress( object? sender, ConsoleCancelEventArgs eventArgs) { eventArgs.Cancel = true; connectCts.Cancel(); }
        internal void OnPosixSignal( PosixSignalContext context) { context.Cancel = true; connectCts.Cancel(); }
        /// <summary>
        /// Forwards to `are` with this session's client, gate, backoff and URL. The flag passed on
        /// is true only when a launcher PID is set.
        /// </summary>
        internal Task<VellaTor.Agent.RemoteAccess.RemoteSessionRenewal>
            RenewAsync( string? rejectedToken, CancellationToken ct)
            => are(connectRefreshHttp, connectRefreshGate,
                connectRenewBackoff, connectServerUrl, rejectedToken,
                connectLauncherPid is not null, ct, false);
    }
    sealed class RenameDeferralMarker
    {
        public bool renameDeferred;
        internal void MarkDeferred()
            => renameDeferred = true;
    }

    sealed class LargeUploadWorker
    {
        /// <summary>
        /// Held as an int so it can be used with Volatile.Read and Interlocked.Exchange; once set
        /// to 1 it is never cleared.
        /// </summary>
        public int authorityLost;
        public SemaphoreSlim largeGate;
        public UploadDrainState drainState;
        /// <summary>
        /// The wait comes before the try, so a cancelled wait throws without reaching the finally
        /// and never releases a slot it did not take. There is no catch, so upload exceptions
        /// propagate after the finally has returned any reservation.
        /// </summary>
        internal async Task UploadAsync(DurableUploadQueueEntry entry)
        {
            if (Volatile.Read(ref authorityLost) != 0) return;
            await largeGate.WaitAsync(drainState.drain.cancellationToken);
            var reservedAvailable = 0L;
            var completed = false;
            try
            {
                drainState.drain.cancellationToken.ThrowIfCancellationRequested();
                if (!drainState.drain.IsAuthorityCurrent())
                {
                    Interlocked.Exchange(ref authorityLost, 1);
                    return;
                }
                lock (drainState.drainStateGate)
                {
                    // A cancellation seen here is stored as the deferred fault only if none is
                    // recorded yet, and then blocks further large uploads.
                    if (drainState.drain.cancellationToken.IsCancellationRequested &&
                        drainState.deferredFault is null)
                        drainState.deferredFault =
                            new OperationCanceledException(
                                drainState.drain.cancellationToken);
                    if (drainState.coordinationError is not null ||
                        drainState.historyError is not null ||
                        drainState.deferredFault is not null) return;
                    // With a budget of 0 nothing starts, and with a positive budget the entry must
                    // fit. For example, 50 bytes left stops a 60-byte entry.
                    if (drainState.drain.available == 0 ||
                        (drainState.drain.available > 0 &&
                         entry.SizeBytes > drainState.drain.available)) return;
                    // Reservation example: with 100 bytes left, a 40-byte entry leaves 60 and
                    // records 40 to be returned if the upload does not complete.
                    if (drainState.drain.available > 0 &&
                        drainState.drain.available != long.MaxValue)
                    {
                        drainState.drain.available -= entry.SizeBytes;
                        reservedAvailable = entry.SizeBytes;
                    }
                }
                var record = await drainState.UploadLargeEntryAsync(entry);
                drainState.drain.cancellationToken.ThrowIfCancellationRequested();
                if (!drainState.drain.IsAuthorityCurrent())
                {
                    Interlocked.Exchange(ref authorityLost, 1);
                    return;
                }
                // A null record means the upload produced nothing to record. The finally then
                // returns the reservation.
                if (record is null) return;
                bool recorded;
                lock (drainState.drainStateGate)
                {
                    // Completion runs under the same lock as the budget, so queue and state
                    // updates from parallel workers do not interleave.
                    recorded = CompleteUpload(
                        drainState.drain.uploadQueue,
                        drainState.drain.stateStore,
                        drainState.drain.rootFolder,
                        entry,
                        record.Version,
                        entry.ContentHash,
                        drainState.drain.onUploadSucceeded,
                        drainState.drain.scanDrainOwnership,
                        record.LocalUploadOperationId,
                        record);
                }
                if (!recorded) return;
                completed = true;
                UploadBatchScheduler.ReportSuccess();
                Console.WriteLine($"[sync][METRICS] done-add size={entry.SizeBytes} type=UPLOAD path={LogValue.Escape(entry.RelativePath)}");
            }
            finally
            {
                // Any path that leaves completed false returns the reserved bytes, unless the
                // budget is unbounded.
                if (!completed && reservedAvailable > 0)
                    lock (drainState.drainStateGate)
                    {
                        if (drainState.drain.available != long.MaxValue)
                            drainState.drain.available += reservedAvailable;
                    }
                largeGate.Release();
            }
        }
    }
    sealed class BatchResultMatch { public DurableUploadQueueEntry entry; internal bool Matches( BatchUploadResultEntry result) => string.Equals(result.RelativePath, entry.RelativePath, StringComparison.OrdinalIgnoreCase); }
    sealed class NonBatchUploadWorker
    {
        /// <summary>
        /// Set by the first exception so that tasks not yet started return before waiting on the
        /// gate.
        /// </summary>
        public int stopStarting;
        // Sticky: the scan authority was lost and must never reopen mid-drain.
        public int authorityLost;
        public SemaphoreSlim nonBatchGate;
        public object nonBatchStateGate;
        public Exception? firstFailure;
        public UploadDrainPass drain;
        /// <summary>
        /// Same reserve, upload, complete and return flow as the large worker, but exceptions are
        /// caught here: the first is kept in firstFailure and stops further starts instead of
        /// propagating.
        /// </summary>
        internal async Task UploadAsync( DurableUploadQueueEntry entry)
        {
            if (Volatile.Read(ref stopStarting) != 0 ||
                Volatile.Read(ref authorityLost) != 0) return;
            await nonBatchGate.WaitAsync(drain.cancellationToken);
            var reservedAvailable = 0L;
            var completed = false;
            try
            {
                drain.cancellationToken.ThrowIfCancellationRequested();
                if (!drain.IsAuthorityCurrent())
                {
                    Interlocked.Exchange(ref authorityLost, 1);
                    return;
                }
                lock (nonBatchStateGate)
                {
                    // Once any upload has failed, later entries do not reserve budget or start.
                    if (firstFailure is not null ||
                        drain.available == 0 ||
                        (drain.available > 0 &&
                         entry.SizeBytes > drain.available))
                        return;
                    if (drain.available > 0 &&
                        drain.available != long.MaxValue)
                    {
                        drain.available -= entry.SizeBytes;
                        reservedAvailable = entry.SizeBytes;
                    }
                }
                var record = await UploadRelativePathAttemptAsync(
                    drain.serverUrl, drain.httpClient, drain.uploadQueue,
                    drain.stateStore, entry, ResolveEntryPath(entry, drain.rootFolder),
                    drain.retryCount, drain.retryBaseDelay, drain.cancellationToken,
                    null, drain.rootFolder, drain.conflictRecoveryScope,
                    drain.currentMutationAuthorization);
                drain.cancellationToken.ThrowIfCancellationRequested();
                if (!drain.IsAuthorityCurrent())
                {
                    Interlocked.Exchange(ref authorityLost, 1);
                    return;
                }
                // A null record leads to a search for a matching pending entry with a restage base
                // version, which then stays deferred for the rest of the drain.
                if (record is null)
                {
                    drain.DeferRestageCandidate(entry);
                    return;
                }
                // Only uploads the relay did not deduplicate are reported as accepted to the stall
                // backoff.
                if (!record.RelayDeduplicated)
                    SyncStallBackoff.NoteIndividualUploadAccepted();
                bool recorded;
                lock (nonBatchStateGate)
                {
                    recorded = CompleteUpload(
                        drain.uploadQueue,
                        drain.stateStore,
                        drain.rootFolder,
                        entry,
                        record.Version,
                        entry.ContentHash,
                        drain.onUploadSucceeded,
                        drain.scanDrainOwnership,
                        record.LocalUploadOperationId,
                        record);
                }
                if (!recorded) return;
                completed = true;
                UploadBatchScheduler.ReportSuccess();
                Console.WriteLine($"[sync][METRICS] done-add size={entry.SizeBytes} type=UPLOAD path={LogValue.Escape(entry.RelativePath)}");
            }
            catch (Exception ex)
            {
                // Cancellation thrown inside the try also ends up here, so it becomes firstFailure
                // like any other exception.
                Interlocked.Exchange(ref stopStarting, 1);
                lock (nonBatchStateGate)
                    firstFailure ??= ex;
            }
            finally
            {
                // Budget return matches the large worker: only reserved bytes from an upload that
                // did not complete, and never for an unbounded budget.
                if (!completed && reservedAvailable > 0)
                    lock (nonBatchStateGate)
                    {
                        if (drain.available != long.MaxValue)
                            drain.available += reservedAvailable;
                    }
                nonBatchGate.Release();
            }
        }
    }

    sealed class BatchUploadSend
    {
        public HttpClient httpClient;
        public string serverUrl;
        public string manifest;
        public List<BatchUploadPayloadPart> payloadParts;
        public DurableUploadQueueStore uploadQueue;
        public List<DurableUploadQueueEntry> entries;
        public UploadConflictRecoveryScope batchScope;
        /// <summary>
        /// The start callback records the request against the batch's queue entries and scope
        /// before it goes out, using the same token as the send.
        /// </summary>
        internal Task<HttpResponseMessage> SendAsync(CancellationToken ct)
            => UploadAttemptTransport.SendBatchAsync(
                httpClient,
                serverUrl,
                manifest,
                payloadParts,
                ct,
                null,
                (request, start) => Program.StartTrackedUploadRequestAsync(
                    uploadQueue,
                    entries,
                    batchScope,
                    request,
                    start,
                    ct,
                    null));
    }

    sealed class PlaintextSnapshotSource
    {
        public DurableUploadQueueEntry entry;
        public ValidatedUploadSnapshot plaintextSnapshot;
        public string folderRootForSnapshot;
        internal Stream OpenStream()
            => OpenValidatedSnapshot(plaintextSnapshot, entry, folderRootForSnapshot);
    }

    sealed class WireSnapshotSource
    {
        public ValidatedUploadSnapshot wireSnapshot;
        public PlaintextSnapshotSource plaintextSource;
        /// <summary>
        /// Opens the wire snapshot but validates it against the entry and folder root taken from
        /// the plaintext source.
        /// </summary>
        internal Stream OpenStream()
            => OpenValidatedSnapshot(wireSnapshot, plaintextSource.entry, plaintextSource.folderRootForSnapshot);
    }

    sealed class BatchDownloadRequest
    {
        public CancellationTokenSource batchDeadline;
        public string batchUrl;
        public bool batchTspuActive;
        public HttpClient httpClient;
        internal Task<HttpResponseMessage> SendAsync( CancellationToken ct)
        {
            // Each send re-arms the deadline to a full chunk timeout. ResponseHeadersRead returns
            // once headers arrive, so the body can be read as a stream.
            batchDeadline.CancelAfter(TspuTransportBudget.DefaultChunkTimeout);
            var req = new HttpRequestMessage(HttpMethod.Get, batchUrl);
            if (batchTspuActive)
                TspuTransportBudget.ConfigureChunkRequest(req, true);
            return httpClient.SendAsync(
                req,
                HttpCompletionOption.ResponseHeadersRead,
                ct);
        }
        /// <summary>
        /// The argument is ignored. Each call pushes the deadline out again by the full chunk
        /// timeout.
        /// </summary>
        internal void ExtendDeadline( long _)
            => batchDeadline.CancelAfter(TspuTransportBudget.DefaultChunkTimeout);
    }
    sealed class BatchManifestValidator
    {
        public Dictionary<string, ServerFileRecord> requestedById;
        /// <summary>
        /// Returns true on the first disagreement between a manifest entry and the record requested
        /// under its Id. Paths must match exactly (ordinal), status must be "ok" or "missing", and
        /// a "missing" entry must report size 0.
        /// </summary>
        internal bool IsInvalid( BatchDownloadManifestEntry entry)
        {
            if (!requestedById.TryGetValue(entry.Id, out var expected) ||
                !string.Equals(
                    entry.RelativePath, expected.RelativePath, StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(entry.RelativePath) ||
                entry.SizeBytes < 0 ||
                entry.Status is not ("ok" or "missing")) return true;
            if (entry.Status == "missing" && entry.SizeBytes != 0)
                return true;
            if (entry.WireSizeBytes is < 0 || entry.LogicalSizeBytes is < 0)
                return true;
            // For an "ok" entry, a reported wire size must equal SizeBytes. For example, a wire
            // size of 120 with SizeBytes 100 is invalid.
            if (entry.Status == "ok" && entry.WireSizeBytes is { } wire &&
                wire != entry.SizeBytes)
                return true;
            // The size computed by TransferSizeBytes from the requested record must also equal SizeBytes.
            if (entry.Status == "ok" &&
                Program.TransferSizeBytes(expected) != entry.SizeBytes)
                return true;
            // Checked only when the requested record has a logical size, so an entry with no
            // logical size fails against an expected one.
            if (entry.Status == "ok" &&
                expected.LogicalSizeBytes is { } expectedLogicalSize &&
                expectedLogicalSize != entry.LogicalSizeBytes)
                return true;
            // Hashes are compared case-insensitively and only when the requested record has a
            // non-blank hash; a blank expected hash accepts any value.
            if (entry.Status == "ok" &&
                !string.IsNullOrWhiteSpace(expected.LogicalContentHash) &&
                !string.Equals(
                    expected.LogicalContentHash,
                    entry.LogicalContentHash,
                    StringComparison.OrdinalIgnoreCase))
                return true;
            return entry.Status == "ok" &&
                   !string.IsNullOrWhiteSpace(expected.WireContentHash) &&
                   !string.Equals(
                       expected.WireContentHash,
                       entry.WireContentHash,
                       StringComparison.OrdinalIgnoreCase);
        }
    }
    sealed class ManifestIdMatch { public BatchDownloadManifestEntry entry; internal bool Matches( ServerFileRecord record) => record.Id == entry.Id; }
    sealed partial class QueuedEntryUpload
    {
        public UploadConflictRecoveryScope conflictRecoveryScope;
        public LocalMutationAuthorizationObservation conflictRecoveryAuthorization;
        public CancellationToken cancellationToken;
        public DurableUploadQueueEntry entry;
        public DurableUploadQueueStore uploadQueue;
        public string publicationIdentity;
        public string serverUrl;
        public HttpClient httpClient;
        public LocalStateStore stateStore;
        public string sourcePath;
        public int retryCount;
        public TimeSpan retryBaseDelay;
        public string rootFolder;
        /// <summary>
        /// Same two-part authority check as the drain pass, using this upload's own scope and
        /// authorization observation.
        /// </summary>
        internal bool IsAuthorityCurrent()
            => UploadOperationConflictRecovery.IsCurrentScope(conflictRecoveryScope) &&
               Program.IsCurrentMutationAuthorization(conflictRecoveryAuthorization, cancellationToken);
    }
}
