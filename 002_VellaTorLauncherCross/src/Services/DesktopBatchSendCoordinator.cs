/*
 * Coordinates batch file sends for an owner against a journal store. SubmitAsync builds a fresh
 * operation snapshot and drives it through ExecuteAsync, retrying a bounded number of times before
 * admission; ResumeAsync, RecallAsync and RecoverAsync re-drive rows already in the journal.
 * In-memory state under _gate records the planned and active operations, so Cancel, Fence, Stop
 * and Dispose can cancel the right token source. _commands serializes recall, payload cleanup and
 * Stop checkpoint writes, and per-operation store leases keep concurrent workers apart. Each Stop
 * bumps a revision for its owner/operation/generation key, and later commands compare that
 * revision against the one they captured earlier.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.State;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Transfers;
namespace VellaTor.Launcher.Cross.Services;
internal sealed partial class DesktopBatchSendCoordinator : IDisposable
{
    /// <summary>
    /// Journal of operation snapshots for each owner; it also hands out the per-operation leases
    /// used for every write below.
    /// </summary>
    private readonly BatchSendJournalStore _store;
    private readonly Func<BatchSendOperationSnapshot, CancellationToken, Action<CancellationToken>, Task<BatchSendRuntime>> _runtime;
    /// <summary>
    /// Run factory that takes a second token; when none is supplied, the constructor builds one
    /// that forwards to _runtime.
    /// </summary>
    private readonly Func<BatchSendOperationSnapshot, CancellationToken, CancellationToken, Action<CancellationToken>, Task<BatchSendRuntime>> _initRuntime;
    /// <summary>
    /// Tells whether an owner/generation pair is still current. It is checked before mutating,
    /// inside every lease predicate, and while pruning stop entries.
    /// </summary>
    private readonly Func<BatchSendOwner, long, bool> _isCurrent;
    /// <summary>
    /// Optional payload provider for each operation; when null, CleanupExpiredPayloadsAsync does
    /// nothing.
    /// </summary>
    private readonly Func<BatchSendOperationSnapshot, IBatchPayloadProvider>? _localPayload;
    /// <summary>
    /// Admission switch keyed by route name ("own-device" or "contact-account").
    /// </summary>
    private readonly Func<string, bool> _admission;
    /// <summary>
    /// Guards the in-memory bookkeeping below; store reads and awaits happen outside it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Single-slot async gate serializing recall, expired-payload cleanup and Stop checkpoint
    /// writes.
    /// </summary>
    private readonly SemaphoreSlim _commands = new(1, 1);
    /// <summary>
    /// Consulted by IsDriving alongside the planned and active operation ids.
    /// </summary>
    private readonly Dictionary<string, int> _queuedOperations = new(StringComparer.Ordinal);
    /// <summary>
    /// A stop is keyed by generation as well, so a Stop recorded under one generation never matches
    /// checks made under another.
    /// </summary>
    private readonly record struct ObservationKey(BatchSendOwner Owner, string OperationId, long Generation);
    /// <summary>
    /// Revision grows by one on each Stop for the key. Pending counts Stop persists that have not
    /// finished yet; the entry can be pruned only at zero.
    /// </summary>
    private sealed class ObservationStop
    {
        internal long Revision;
        internal int Pending;
    }
    /// <summary>
    /// Adapts a plain delegate to IProgress so upload byte progress can be forwarded without a
    /// synchronization context.
    /// </summary>
    private sealed class BatchProgress(Action<UploadByteProgress> report) : IProgress<UploadByteProgress>
    {
        public void Report(UploadByteProgress value) => report(value);
    }
    /// <summary>
    /// Live Stop entries. A command captures the revision before it runs and later checks it with
    /// ObservationStopped.
    /// </summary>
    private readonly Dictionary<ObservationKey, ObservationStop> _observationStops = new();
    /// <summary>
    /// Ids whose SubmitAsync call is still in progress, including its retry back-off waits.
    /// </summary>
    private readonly HashSet<string> _plannedOperations = new(StringComparer.Ordinal);
    /// <summary>
    /// Cancel requests for planned ids that do not hold the active slot; they cut short the next or
    /// current back-off wait.
    /// </summary>
    private readonly HashSet<string> _pendingCancellation = new(StringComparer.Ordinal);
    /// <summary>
    /// Linked token source for each back-off delay in progress, so Cancel can end the wait early.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _backoffs = new(StringComparer.Ordinal);
    /// <summary>
    /// Static, so the report throttle is shared by every coordinator instance; it is locked on
    /// itself rather than on _gate.
    /// </summary>
    private static readonly Dictionary<string, DateTimeOffset> RecoveryFailureReported = new(StringComparer.Ordinal);
    /// <summary>
    /// Token source of the running operation; Cancel, Fence, Dispose and a matching Stop all cancel
    /// it.
    /// </summary>
    private CancellationTokenSource? _active;
    /// <summary>
    /// Set when Cancel targets the active operation and cleared by Fence, so a fenced run is not
    /// taken as a user cancel.
    /// </summary>
    private bool _cancelIntent;
    private string? _activeOperationId;
    private BatchSendOwner _activeOwner;
    private long _activeGeneration;
    /// <summary>
    /// Bumped by Fence. Stop captures it, and the checkpoint lease predicate requires it to be
    /// unchanged.
    /// </summary>
    private long _fenceRevision;
    private bool _disposed;
    private readonly Action<string, string[]?> _trace;
    private static readonly TimeSpan PreAdmissionRetryHold = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Per-check deadline for the eligibility exchange: a check that does not
    /// answer within this window reports as a timed-out (transient) admission
    /// rather than parking the send.
    /// </summary>
    internal static readonly TimeSpan DefaultEligibilityDeadline = TimeSpan.FromSeconds(30);
    /// <summary>Deadline for eligibility exchanges; defaults to
    /// <see cref="DefaultEligibilityDeadline"/>.</summary>
    internal TimeSpan EligibilityDeadline { get; set; } = DefaultEligibilityDeadline;

    /// <summary>
    /// True when the id is active, being submitted, or in the queue map.
    /// </summary>
    internal bool IsDriving(string operationId)
    {
        lock (_gate) return _activeOperationId == operationId || _plannedOperations.Contains(operationId) || _queuedOperations.ContainsKey(operationId);
    }

    internal event Action<BatchSendOwner>? DrivingEnded;
    /// <summary>
    /// In the code here it is raised after each journal save, with the saved snapshot.
    /// </summary>
    internal event Action<BatchSendOperationSnapshot>? Updated;
    internal event Action<BatchSendOperationSnapshot, UploadByteProgress>? ProgressChanged;

    /// <summary>Pre-admission retry delay by attempt number (1-based count of
    /// completed attempts).</summary>
    internal Func<int, TimeSpan> PreAdmissionRetryDelay { get; set; } = attempt => TimeSpan.FromSeconds(2 * attempt);
    /// <summary>Wait budget for the exclusive send gate when Stop only wanted to
    /// persist an observation checkpoint. Stop is prompt: a busy gate stops
    /// waiting and the checkpoint persists under the operation lease; the late
    /// waiter persists once the gate frees up, detached from the caller.</summary>
    internal TimeSpan StopGateWaitForQa { get; set; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The one LastErrorCode that makes SubmitAsync retry and makes RecoveryDue pick up a row that
    /// is otherwise not due.
    /// </summary>
    internal const string TransportRetryCode = "batch_transport_retry";
    internal const string RelayUnreachableCode = "batch_relay_unreachable";
    /// <summary>
    /// With 3, attempts 1 and 2 run with transport retry allowed; attempt 3 runs without it and its
    /// result is returned as is.
    /// </summary>
    internal const int PreAdmissionTransportAttempts = 3;

    internal DesktopBatchSendCoordinator(BatchSendJournalStore store, Func<BatchSendOperationSnapshot, CancellationToken, Action<CancellationToken>, Task<BatchSendRuntime>> runtime, Func<BatchSendOwner, long, bool> isCurrent, Func<BatchSendOperationSnapshot, IBatchPayloadProvider>? localPayload = null, Func<string, bool>? admission = null, Action<string, string[]?>? trace = null, Func<BatchSendOperationSnapshot, CancellationToken, CancellationToken, Action<CancellationToken>, Task<BatchSendRuntime>>? initRuntime = null)
    {
        // The default trace sends plain lines to DiagLog.Step and fingerprinted lines to
        // DiagLog.Notice with the tag array.
        _trace = trace ?? ((line, fingerprint) => { if (fingerprint is null) DiagLog.Step("BATCH-SEND", line); else DiagLog.Notice("BATCH-SEND", line, fingerprint); });
        _store = store;
        _runtime = runtime;
        // The default init factory uses the init token when it can be cancelled, otherwise the run
        // token.
        _initRuntime = initRuntime ?? ((op, ct, initCt, check) => runtime(op, initCt.CanBeCanceled ? initCt : ct, check));
        _isCurrent = isCurrent;
        _localPayload = localPayload;
        // By default "own-device" follows the own-send flag and every other route follows the
        // contact-send flag.
        _admission = admission ?? (route => route switch { "own-device" => FeatureFlags.DesktopBatchOwnSend, _ => FeatureFlags.DesktopBatchContactSend });
    }

    internal IReadOnlyList<BatchSendOperationSnapshot> ForOwner(BatchSendOwner owner) => _store.ForOwner(owner);
    /// <summary>Records the operation as planned while the submit runs, so a
    /// Cancel is accepted before execution takes the active slot; transport
    /// failures before admission are retried a bounded number of times.</summary>
    internal async Task<BatchSendOperationSnapshot> SubmitAsync(BatchSendOwner owner, long generation, long draftRevision, IReadOnlyList<SendFileDraftItem> files, BatchSendDestination destination, string? note, Action<BatchSendOperationSnapshot>? fingerprinted = null, CancellationToken ct = default, Action<string>? planned = null)
    {
        // Rejects the request before anything is recorded: the note must pass validation, there
        // must be 2 to 100 files all valid, and the destination kind must be ownDevice or
        // contactAccount.
        var checkedNote = TransferNoteText.Validate(note);
        if (!checkedNote.CanSubmit || files.Count is < 2 or > 100 || files.Any(item => !item.IsValid) || destination.Kind is not ("ownDevice" or "contactAccount"))
        {
            throw new InvalidOperationException("The collection is not ready to submit.");
        }
        // A 32-hex-digit id, passed as both of the snapshot's first two id fields.
        var operationId = Guid.NewGuid().ToString("N");
        var route = destination.Kind == "ownDevice" ? "own-device" : "contact-account";
        // Admission is read at submit time, after the shape checks.
        if (!_admission(route))
        {
            throw new InvalidOperationException("New batch admission is disabled.");
        }
        // Route kind 1 for own device and 2 for contact. Each item gets its own id and starts as
        // "missing"/"reserved"/"none". The size sum is checked, so an overflowing total throws
        // OverflowException. The "e2e-items" value and the note flag are set only when a note
        // exists, and the phase starts at "Initial".
        var operation = new BatchSendOperationSnapshot(
            1,
            0,
            operationId,
            operationId,
            route,
            destination.Kind == "ownDevice" ? 1 : 2,
            owner,
            destination,
            generation,
            draftRevision,
            DateTimeOffset.UtcNow,
            files.Select((item, index) => new BatchSendItem(index, Guid.NewGuid().ToString("N"), item.FileName, item.SizeBytes, item.SourceIdentity, item.SourcePath, item.SourceStamp, null, null, null, null, null, null, null, "missing", "reserved", "none", null)).ToArray(),
            files.Aggregate(0L, (sum, item) => checked(sum + item.SizeBytes)),
            checkedNote.Text is null ? null : "e2e-items",
            checkedNote.Text is not null,
            "Initial");
        // Recorded before the callback and the first run, so a Cancel that arrives before the run
        // takes the active slot can still find this id.
        lock (_gate) _plannedOperations.Add(operationId);
        try
        {
            // Lets the caller learn the id before execution starts, for example so it can call
            // Cancel with it.
            planned?.Invoke(operationId);
            var attempt = 1;
            while (true)
            {
                // Attempt 1 of 3 gives true, attempt 2 gives true, attempt 3 gives false.
                var retryAllowed = attempt < PreAdmissionTransportAttempts;
                // Copied into a local so the lambda runs this attempt's snapshot and not one
                // reassigned by a later iteration.
                var current = operation;
                var executed = await Task.Run(() => ExecuteAsync(current, generation, checkedNote.Text, true, fingerprinted, ct, transportRetryAllowed: retryAllowed), ct);
                // Stops on a terminal result, on any error code other than the transport retry
                // code, or after the last allowed attempt. Otherwise the next attempt starts from
                // the returned snapshot.
                if (executed.IsTerminal || executed.LastErrorCode != TransportRetryCode || !retryAllowed) return executed;
                operation = executed;
                // Linked, so either caller cancellation or Cancel on this id ends the delay.
                using var backoff = CancellationTokenSource.CreateLinkedTokenSource(ct);
                lock (_gate)
                {
                    // Registering the source and checking pending cancellation under the same lock
                    // means a Cancel that landed before registration still cancels this wait, and
                    // one after it finds the source in _backoffs.
                    _backoffs[operationId] = backoff;
                    if (_pendingCancellation.Contains(operationId)) backoff.Cancel();
                }
                // With the default delay, the wait is 2 s after attempt 1 and 4 s after attempt 2.
                // Only a Cancel-driven wake-up is swallowed, and the loop goes on to the next
                // attempt; caller cancellation propagates.
                try { await Task.Delay(PreAdmissionRetryDelay(attempt), backoff.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
                finally { lock (_gate) _backoffs.Remove(operationId); }
                attempt++;
            }
        }
        finally
        {
            // Runs on every exit path, including throws, so the id stops counting as planned and a
            // leftover pending cancel cannot reach a later run.
            lock (_gate) { _plannedOperations.Remove(operationId); _pendingCancellation.Remove(operationId); }
        }
    }
    /// <summary>
    /// The stop revision is captured before the row is read, so any Stop issued afterwards is
    /// detectable. A row not found for the owner yields null without running.
    /// </summary>
    internal async Task<BatchSendOperationSnapshot> ResumeAsync(BatchSendOwner owner, string operationId, long generation, CancellationToken ct = default)
    {
        var stopRevision = StopRevision(new ObservationKey(owner, operationId, generation));
        var operation = _store.ForOwner(owner).SingleOrDefault(row => row.OperationId == operationId);
        return operation is null ? null : await Task.Run(() => ExecuteAsync(operation, generation, null, false, null, ct, stopRevision: stopRevision), ct);
    }
    /// <summary>
    /// Stop only applies to a non-terminal operation whose commit has been confirmed; for anything
    /// else it returns without effect.
    /// </summary>
    internal async Task StopAsync(BatchSendOwner owner, string operationId, long generation, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var operation = _store.ForOwner(owner).SingleOrDefault(row => row.OperationId == operationId);
        if (operation is null || operation.IsTerminal || !operation.CommitConfirmedAtUtc.HasValue) return;
        var key = new ObservationKey(owner, operationId, generation);
        ObservationStop? stop = null;
        long fenceRevision = 0;
        // When the mutation is declined (disposed, or owner/generation no longer current), nothing
        // is registered and nothing is persisted.
        if (!_store.TryMutate(generation, () =>
        {
            ct.ThrowIfCancellationRequested();
            if (_disposed || !_isCurrent(owner, generation)) return false;
            lock (_gate)
            {
                ct.ThrowIfCancellationRequested();
                if (_disposed) return false;
                fenceRevision = _fenceRevision;
                // The first Stop for a key creates the entry. Later ones reuse it, so commands
                // that captured an older revision see a change.
                if (!_observationStops.TryGetValue(key, out stop)) _observationStops.Add(key, stop = new ObservationStop());
                // Pending is taken here and given back only when the persist finishes, so the
                // entry survives until the checkpoint is settled.
                stop.Revision = checked(stop.Revision + 1);
                stop.Pending++;
                // Cancels the run only when owner, id and generation all match the active slot.
                if (_activeOperationId == operationId && _activeOwner == owner && _activeGeneration == generation) _active?.Cancel();
            }
            return true;
        })) return;
        // The journal write must land even when Stop is cancelled, so it runs
        // detached from the caller's token.
        await Task.Run(() => PersistStopAsync(owner, operationId, generation, stop!, fenceRevision));
    }
    /// <summary>
    /// Waits for the command gate for StopGateWaitForQa (30 s by default) and otherwise falls back
    /// to writing under the lease alone.
    /// </summary>
    private async Task PersistStopAsync(BatchSendOwner owner, string operationId, long generation, ObservationStop stop, long fenceRevision)
    {
        var acquired = false;
        var detached = false;
        try
        {
            acquired = await _commands.WaitAsync(StopGateWaitForQa);
            if (!acquired)
            {
                // The gate is held by in-flight work. The operation lease still
                // excludes every worker, so the checkpoint is safe without the
                // gate: Stop stays prompt and the late waiter re-reads state
                // once the gate frees up.
                Telemetry.CaptureNotice("batch Stop could not take the command gate; persisting it under the operation lease", area: "launcher-batch-send", tags: ["batch-stop-gate-timeout"]);
                // If the lease is also held by a live worker, the write is handed to a detached
                // task, which takes over the Pending decrement.
                if (PersistStopUnderLease(owner, operationId, generation, fenceRevision, out var busy) is false && busy)
                {
                    // Marks the hand-off so the finally block does not give back Pending twice.
                    detached = true;
                    _ = Task.Run(() => PersistStopDetachedAsync(owner, operationId, generation, stop, fenceRevision));
                }
                return;
            }
            // Holding the gate, a busy lease is treated as an error and throws IOException; the
            // finally block still gives back Pending and prunes.
            PersistStopUnderLease(owner, operationId, generation, fenceRevision, out _, true);
        }
        finally
        {
            if (acquired) _commands.Release();
            if (!detached)
            {
                lock (_gate) stop.Pending--;
                PruneObservationStops();
            }
        }
    }
    /// <summary>Persist the detached Stop checkpoint once the gate frees up,
    /// bounded by a generous watchdog so a wedged holder cannot keep it forever.</summary>
    private async Task PersistStopDetachedAsync(BatchSendOwner owner, string operationId, long generation, ObservationStop stop, long fenceRevision)
    {
        // Waits up to ten minutes for the gate. It runs unobserved, so failures are reported to
        // telemetry instead of thrown.
        var acquired = false;
        try
        {
            acquired = await _commands.WaitAsync(TimeSpan.FromMinutes(10));
            if (!acquired)
            {
                Telemetry.CaptureNotice("batch Stop could not be persisted: the send gate stayed busy for 10 minutes", area: "launcher-batch-send", tags: ["batch-stop-detached-gate-timeout"]);
                return;
            }
            PersistStopUnderLease(owner, operationId, generation, fenceRevision, out _, true);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Telemetry.CaptureError("batch Stop could not be persisted after the gate freed up", exception);
        }
        finally
        {
            if (acquired) _commands.Release();
            // Always gives back Pending so the stop entry can eventually be pruned.
            lock (_gate) stop.Pending--;
            PruneObservationStops();
        }
    }
    /// <summary>Write the Stop checkpoint under the operation lease. Returns
    /// true when the checkpoint was written or no longer applies; returns false
    /// with busy=true when the lease is held by a live worker.</summary>
    private bool PersistStopUnderLease(BatchSendOwner owner, string operationId, long generation, long fenceRevision, out bool busy, bool throwWhenBusy = false)
    {
        // Returns true without writing when the row is gone, terminal or not commit-confirmed,
        // because the checkpoint no longer applies.
        busy = false;
        var operation = _store.ForOwner(owner).SingleOrDefault(row => row.OperationId == operationId);
        if (operation is null || operation.IsTerminal || !operation.CommitConfirmedAtUtc.HasValue) return true;
        // Besides disposal and currency, the lease predicate requires the fence revision captured
        // by Stop, so a Fence since then denies the lease.
        using var lease = _store.TryAcquire(owner, operation.RouteKind, operation.OperationId, generation, () => !_disposed && _fenceRevision == fenceRevision && _isCurrent(owner, generation));
        if (lease is null)
        {
            if (throwWhenBusy) throw new IOException("The batch is busy.");
            busy = true;
            return false;
        }
        // Reloaded under the lease because the row may have changed since the unlocked read above.
        operation = lease.Load();
        if (operation.IsTerminal || !operation.CommitConfirmedAtUtc.HasValue) return true;
        // Clears the retry time and writes exactly the shape PausedObservation matches, so only an
        // observeNow recovery picks this row up again.
        operation = lease.Save(operation with { Phase = "Paused", NextRetryAtUtc = null, LastErrorCode = "observation_stopped" });
        Trace(operation, "stop");
        Updated?.Invoke(operation);
        return true;
    }
    /// <summary>
    /// The stop revision is captured on the caller's thread, before any waiting for the gate, so a
    /// Stop issued later always counts.
    /// </summary>
    internal Task<BatchSendOperationSnapshot> RecallAsync(BatchSendOwner owner, string operationId, long generation, CancellationToken ct = default)
    {
        var key = new ObservationKey(owner, operationId, generation);
        var stopRevision = StopRevision(key);
        return Task.Run(() => RecallCoreAsync(owner, operationId, generation, key, stopRevision, ct), ct);
    }
    private async Task<BatchSendOperationSnapshot> RecallCoreAsync(BatchSendOwner owner, string operationId, long generation, ObservationKey key, long stopRevision, CancellationToken ct)
    {
        // Recall holds the command gate only while it records the intent, not while the send runs.
        await _commands.WaitAsync(ct);
        BatchSendOperationSnapshot operation;
        try
        {
            operation = _store.ForOwner(owner).SingleOrDefault(row => row.OperationId == operationId);
            // An operation that is missing, terminal, or stopped since the capture is returned
            // without recording a recall.
            if (operation is null || operation.IsTerminal || ObservationStopped(key, stopRevision)) return operation!;
            // A lease held elsewhere surfaces as IOException.
            using var lease = _store.TryAcquire(owner, operation.RouteKind, operation.OperationId, generation, () => !_disposed && _isCurrent(owner, generation)) ?? throw new IOException("The batch is busy.");
            operation = lease.Load();
            if (operation.IsTerminal) return operation;
            var recorded = false;
            // The mutator rechecks the stop at save time and returns null to skip the write;
            // recorded tells whether RecallIntent was actually written.
            operation = lease.Save(operation, value =>
            {
                if (ObservationStopped(key, stopRevision)) return null;
                recorded = true;
                return value with { RecallIntent = true };
            });
            if (!recorded) return operation;
            Trace(operation, "recall-requested");
            Updated?.Invoke(operation);
        }
        finally { _commands.Release(); }
        // Execution starts after the gate is released, so a long-running send does not block Stop
        // checkpoints or cleanup.
        return await ExecuteAsync(operation, generation, null, false, null, ct, stopRevision: stopRevision);
    }
    /// <summary>
    /// Without observeNow, the whole pass is skipped while the active operation is still inside its
    /// SubmitAsync, and rows being submitted are filtered out; observeNow disables both checks.
    /// </summary>
    internal async Task RecoverAsync(BatchSendOwner owner, long generation, CancellationToken ct = default, bool observeNow = false)
    {
        if (!observeNow)
        {
            lock (_gate)
            {
                if (_activeOperationId != null && _plannedOperations.Contains(_activeOperationId)) return;
            }
        }
        bool Planned(BatchSendOperationSnapshot row)
        {
            if (observeNow) return false;
            lock (_gate) return _plannedOperations.Contains(row.OperationId);
        }
        // A pending retry is recovered automatically only once its deadline has
        // passed; terminal operations never recover.
        var operations = _store.ForOwner(owner)
            .Select(row => (Row: row, StopRevision: StopRevision(new ObservationKey(owner, row.OperationId, generation))))
            .ToArray();
        // Runs payload cleanup first; it takes the command gate itself.
        await CleanupExpiredPayloadsAsync(owner, generation, ct);
        // Due rows run one at a time, oldest first.
        foreach (var request in operations.Where(request => !Planned(request.Row) && RecoveryDue(request.Row, observeNow)).OrderBy(request => request.Row.CreatedAtUtc))
        {
            // Ends the pass as soon as the generation goes stale or the caller cancels.
            if (!_isCurrent(owner, generation) || ct.IsCancellationRequested) return;
            // Cancellation ends the pass. IOException and other failures skip only this row, and
            // the others are still attempted.
            try { await Task.Run(() => ExecuteAsync(request.Row, generation, null, false, null, ct, automatic: true, observeNow: observeNow, stopRevision: request.StopRevision), ct); }
            catch (OperationCanceledException) { return; }
            // A busy or failed I/O step is retried on the next pass.
            catch (IOException) { continue; }
            catch (Exception exception) { ReportRecoveryFailure(request.Row, exception); continue; }
        }
    }
    /// <summary>Reports an unexpected recovery failure, rate limited per failure
    /// shape and phase so a recurring poison row cannot flood the reports.</summary>
    private static void ReportRecoveryFailure(BatchSendOperationSnapshot row, Exception exception)
    {
        // The shape is type name plus phase, for example "InvalidOperationException:Committing";
        // each shape is reported at most once per ten minutes.
        var shape = exception.GetType().Name + ":" + row.Phase;
        lock (RecoveryFailureReported)
        {
            var now = DateTimeOffset.UtcNow;
            if (RecoveryFailureReported.TryGetValue(shape, out var reported) && now - reported < TimeSpan.FromMinutes(10)) return;
            RecoveryFailureReported[shape] = now;
        }
        Telemetry.CaptureNotice($"batch send recovery failed in {row.Phase}: {exception.GetType().Name}: {exception.Message}", area: "batch-send-recovery", tags: ["batch-send-recovery", shape]);
    }
    /// <summary>
    /// Handles at most 100 rows not yet marked clean per call. Rows whose lease is busy are skipped
    /// and picked up on a later call.
    /// </summary>
    internal async Task CleanupExpiredPayloadsAsync(BatchSendOwner owner, long generation, CancellationToken ct = default)
    {
        if (_localPayload is null) return;
        bool LeaseStillCurrent() => !_disposed && _isCurrent(owner, generation);
        await _commands.WaitAsync(ct);
        try
        {
            var sweep = new Dictionary<string, IBatchPayloadProvider>(StringComparer.Ordinal);
            foreach (var row in _store.ForOwner(owner).Where(row => !row.CleanupCompleted).Take(100))
            {
                ct.ThrowIfCancellationRequested();
                // A stale generation ends the whole call, and no sweep runs.
                if (!LeaseStillCurrent()) return;
                using var lease = _store.TryAcquire(owner, row.RouteKind, row.OperationId, generation, LeaseStillCurrent);
                if (lease is null) continue;
                var current = lease.Load();
                if (current is null) continue;
                IBatchPayloadProvider? payload = null;
                if (current.IsTerminal)
                {
                    // Terminal rows go through ReleaseTerminalPayloadAsync. The provider is
                    // created lazily through the factory lambda, and each save raises Updated.
                    current = await ReleaseTerminalPayloadAsync(current, () => payload = _localPayload(current), value =>
                    {
                        var saved = lease.Save(value);
                        Updated?.Invoke(saved);
                        return saved;
                    }, LeaseStillCurrent, ct);
                    // A sweep is registered only if the release completed and the factory was
                    // actually invoked.
                    if (current.CleanupCompleted && payload is not null) sweep.TryAdd(current.RouteKind, payload);
                    continue;
                }
                payload = _localPayload(current);
                // A non-terminal row is released only after its provider says it has expired, and
                // only then is it marked clean.
                if (!payload.CanReleaseExpired(current, DateTimeOffset.UtcNow)) continue;
                await payload.ReleaseAsync(current, ct);
                current = lease.Save(current with { CleanupCompleted = true });
                Updated?.Invoke(current);
                // Keeps the first provider seen for each route kind, so each route is swept once.
                sweep.TryAdd(current.RouteKind, payload);
            }
            // Sweeps run only while the generation is still current.
            if (LeaseStillCurrent()) foreach (var payload in sweep.Values) await payload.SweepExpiredAsync(ct);
        }
        finally { _commands.Release(); }
    }
    /// <summary>
    /// With no id, Cancel targets the active operation, or the only planned one; with several
    /// planned and none active, it does nothing.
    /// </summary>
    internal void Cancel(string? operationId = null)
    {
        lock (_gate)
        {
            operationId ??= _activeOperationId ?? (_plannedOperations.Count == 1 ? _plannedOperations.Single() : null);
            if (operationId is null) return;
            if (_activeOperationId == operationId)
            {
                // Records that the user asked to cancel before cancelling the run token.
                _cancelIntent = true;
                _active?.Cancel();
            }
            else if (_plannedOperations.Contains(operationId))
            {
                // The id is not active yet, so the cancel is held for SubmitAsync and any back-off
                // wait is cut short.
                _pendingCancellation.Add(operationId);
                if (_backoffs.TryGetValue(operationId, out var backoff)) backoff.Cancel();
            }
        }
    }
    /// <summary>
    /// Invalidates Stop checkpoints captured before this point and cancels the running send without
    /// recording it as a user cancel.
    /// </summary>
    internal void Fence()
    {
        lock (_gate)
        {
            _fenceRevision++;
            _cancelIntent = false;
            _active?.Cancel();
        }
    }
    internal int ObservationStopCount { get { lock (_gate) return _observationStops.Count; } }
    /// <summary>
    /// Candidates are copied under the lock, and store reads happen outside it. For a current
    /// generation, an entry is kept until its row is terminal; a missing row also keeps it. For a
    /// stale generation, the entry is dropped.
    /// </summary>
    private void PruneObservationStops()
    {
        KeyValuePair<ObservationKey, ObservationStop>[] released;
        lock (_gate) released = _observationStops.Where(pair => pair.Value.Pending == 0).ToArray();
        foreach (var pair in released)
        {
            if (_isCurrent(pair.Key.Owner, pair.Key.Generation))
            {
                var current = _store.ForOwner(pair.Key.Owner).SingleOrDefault(row => row.OperationId == pair.Key.OperationId);
                if (current is not { IsTerminal: true }) continue;
            }
            lock (_gate)
            {
                // Removes the entry only if it is the same object and still has nothing pending,
                // so a Stop that arrived during the store read keeps it.
                if (_observationStops.TryGetValue(pair.Key, out var stop) && ReferenceEquals(stop, pair.Value) && stop.Pending == 0) _observationStops.Remove(pair.Key);
            }
        }
    }
    /// <summary>
    /// Prunes first so finished entries do not leak into new captures; a key with no entry reports
    /// 0.
    /// </summary>
    private long StopRevision(ObservationKey key)
    {
        PruneObservationStops();
        lock (_gate) return _observationStops.TryGetValue(key, out var stop) ? stop.Revision : 0;
    }
    /// <summary>
    /// For example, captured 0 with an entry at revision 1 means stopped; captured 2 with the entry
    /// still at 2 and Pending 0 means not stopped; a Pending of 1 means stopped.
    /// </summary>
    private bool ObservationStopped(ObservationKey key, long revision)
    {
        lock (_gate) return _observationStops.TryGetValue(key, out var stop) && (stop.Revision != revision || stop.Pending != 0);
    }
    /// <summary>
    /// Beyond the automatic rules, a row parked with the transport retry code is due whenever no
    /// submit for it is in progress.
    /// </summary>
    private bool RecoveryDue(BatchSendOperationSnapshot row, bool observeNow = false)
    {
        if (AutomaticDue(row, observeNow)) return true;
        if (row.IsTerminal || row.LastErrorCode != TransportRetryCode) return false;
        lock (_gate) return !_plannedOperations.Contains(row.OperationId);
    }
    /// <summary>
    /// A non-terminal row is due if its retry time has passed, or if it has no retry time and is in
    /// an in-flight phase ("Uploading", for example). With observeNow, observation-only and
    /// Stop-paused rows are due as well.
    /// </summary>
    private static bool AutomaticDue(BatchSendOperationSnapshot row, bool observeNow = false)
        => !row.IsTerminal && (row.NextRetryAtUtc is { } retryAt && retryAt <= DateTimeOffset.UtcNow || observeNow && (ObservationOnly(row) || PausedObservation(row))
            || row.NextRetryAtUtc is null && row.Phase is "Initial" or "Fingerprinted" or "Prepared" or "Creating" or "Uploading" or "Committing");
    /// <summary>
    /// Exactly the shape PersistStopUnderLease writes: paused, commit confirmed, and no recall or
    /// cancel intent.
    /// </summary>
    private static bool PausedObservation(BatchSendOperationSnapshot row)
        => row is { Phase: "Paused", LastErrorCode: "observation_stopped", CommitConfirmedAtUtc: not null, RecallIntent: false, CancelIntent: false };
    /// <summary>
    /// A commit-confirmed row waiting on the receiver side, with a retry time set and no recall or
    /// cancel intent.
    /// </summary>
    private static bool ObservationOnly(BatchSendOperationSnapshot row)
        => row is { NextRetryAtUtc: { }, CommitConfirmedAtUtc: not null, RecallIntent: false, CancelIntent: false } &&
           row.Phase is "WaitingForDevice" or "WaitingForAccept" or "Receiving";
    /// <summary>
    /// Run an exchange against its own deadline: when the deadline (and not the
    /// caller's token) ends a still-current exchange, it surfaces as a
    /// <see cref="TimeoutException"/>.
    /// </summary>
    internal static async Task<T> RunEligibilityWithDeadlineAsync<T>(TimeSpan timeout, Func<bool> isCurrent, CancellationToken ct, Func<CancellationToken, Task<T>> action)
    {
        // The linked source ends either on the caller's token or after the timeout.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        try
        {
            return await action(deadline.Token);
        }
        catch (OperationCanceledException exception) when (!ct.IsCancellationRequested && isCurrent() && (deadline.IsCancellationRequested || TransferSendAdmission.IsRequestTimeout(exception, ct)))
        {
            // Only a deadline-driven end of a still-current exchange becomes TimeoutException;
            // caller cancellation and stale exchanges still surface as OperationCanceledException.
            throw new TimeoutException("The relay did not answer in time.", exception);
        }
    }
    /// <summary>
    /// Walks the whole inner-exception chain, so a wrapped BatchTransportExhaustedException still
    /// counts.
    /// </summary>
    private static bool ExecutorAlreadyRetried(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is BatchTransportExhaustedException) return true;
        }
        return false;
    }
    internal static bool IsTransportFault(Exception exception, CancellationToken ct = default)
    {
        // HTTP failures, timeouts and request timeouts count as transport faults directly.
        if (exception is HttpRequestException or TimeoutException || TransferSendAdmission.IsRequestTimeout(exception, ct)) return true;
        // Missing files or directories are local faults. Any other IOException counts only when it
        // or an inner exception is a network, socket or TLS failure.
        if (exception is not IOException || exception is FileNotFoundException or DirectoryNotFoundException) return false;
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is HttpIOException or HttpRequestException or SocketException or AuthenticationException) return true;
        }
        return false;
    }
    private void Trace(BatchSendOperationSnapshot row, string step)
    {
        // Shows the first 8 characters of the id and the delivered count over the total, for
        // example "delivered=3/5".
        var line = $"batch={row.OperationId.Substring(0, 8)} route={row.RouteKind} {step} delivered={row.Items.Count(item => item.SlotState == "delivered")}/{row.Items.Count}";
        _trace(line + (row.LastErrorCode is { } code ? " code=" + code : ""), null);
    }
    /// <summary>
    /// Sent through the fingerprint path, so the kind, cause and phase become report tags.
    /// </summary>
    private void ReportBatchFailure(BatchSendOperationSnapshot row, string message, string kind, string cause, string phase)
        => _trace("batch=" + row.OperationId.Substring(0, 8) + " " + message, ["batch-send-" + kind, cause, phase]);
    /// <summary>
    /// Takes an exclusive lock file in the store root; a null result means another holder has it
    /// open. The caller owns the returned stream and releases the lock by disposing it.
    /// </summary>
    private FileStream? TryWorkerLease()
    {
        try
        {
            var path = Path.Combine(_store.Root, ".payload-worker.lock");
            var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            BatchSendJournalStore.ProtectFile(path);
            return stream;
        }
        catch (IOException)
        {
            return null;
        }
    }
    /// <summary>
    /// Marks the coordinator disposed, which makes StopAsync and every lease predicate here fail,
    /// and cancels the running send.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _active?.Cancel();
        }
    }
}
