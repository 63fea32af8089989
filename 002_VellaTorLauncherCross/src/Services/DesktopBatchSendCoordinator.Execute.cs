using System.IO;
using System.Linq;
using VellaTor.Launcher.Cross.State;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

internal sealed partial class DesktopBatchSendCoordinator
{
    /// <summary>How long a committed batch waits before the next delivery check.</summary>
    private static readonly TimeSpan ObservationInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Drives one batch under its journal lease, one exclusive run at a time: eligibility and
    /// preparation, create (adopting a relay batch an earlier create may have made), item uploads,
    /// commit, then delivery observation. Every step is checkpointed, so a resumed run continues
    /// where the last one stopped. A recall or cancel intent withdraws the relay batch instead.
    /// </summary>
    private async Task<BatchSendOperationSnapshot> ExecuteAsync(BatchSendOperationSnapshot operation, long generation, string? note, bool submit,
        Action<BatchSendOperationSnapshot>? fingerprinted, CancellationToken ct, bool transportRetryAllowed = false, bool automatic = false,
        bool observeNow = false, long stopRevision = 0)
    {
        await _commands.WaitAsync(ct);
        var owner = operation.Owner;
        var key = new ObservationKey(owner, operation.OperationId, generation);
        using var run = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lock (_gate)
        {
            if (_disposed) { _commands.Release(); throw new ObjectDisposedException(nameof(DesktopBatchSendCoordinator)); }
            _active = run;
            _activeOperationId = operation.OperationId;
            _activeOwner = owner;
            _activeGeneration = generation;
            _cancelIntent = _pendingCancellation.Remove(operation.OperationId);
            if (_cancelIntent) run.Cancel();
        }
        bool Current() => !_disposed && _isCurrent(owner, generation);
        var row = operation;
        try
        {
            using var lease = _store.TryAcquire(owner, operation.RouteKind, operation.OperationId, generation, Current) ?? throw new IOException("The batch is busy.");
            BatchSendOperationSnapshot Save(BatchSendOperationSnapshot value)
            {
                // The run's row follows each checkpoint, so an outcome written after a step that
                // threw builds on the revision last saved and knows the relay batch it created.
                var saved = row = lease.Save(value);
                Updated?.Invoke(saved);
                return saved;
            }
            row = lease.Load() ?? (submit ? Save(operation) : operation);
            if (row.IsTerminal || ObservationStopped(key, stopRevision))
                return row;
            void Check(CancellationToken token) { token.ThrowIfCancellationRequested(); lease.Check(); }
            // The runtime lives under the caller's token, not the run's: each step gets the run's
            // token, and a user cancel ends the run while the withdraw below still goes out. It is
            // built for this run's generation, which the lease stamps on the row at its next save (a
            // row last saved before a restart still names the earlier run's).
            using var runtime = submit ? await _initRuntime(row, ct, ct, Check) : await _runtime(row with { ExecutionGeneration = generation }, ct, Check);
            var client = runtime.Client;
            try
            {
                row = await DriveAsync(row, note, fingerprinted, runtime, Save, Check, key, stopRevision, run.Token);
            }
            catch (OperationCanceledException) when (_cancelIntent && !ct.IsCancellationRequested && Current())
            {
                // A user cancel before the commit withdraws the relay batch; after the commit the
                // files are already offered, so only a recall can take them back.
                row = Save(row with { CancelIntent = true, NextRetryAtUtc = null });
                if (row.CommitConfirmedAtUtc is null)
                {
                    if (row.RemoteBatchId is not null) await client.CancelAsync(row, ct);
                    row = Save(row with { Phase = "Cancelled", LastErrorCode = null });
                }
                Trace(row, "cancelled");
            }
            catch (BatchPressureHttpException pressure) when (Current())
            {
                row = Save(row with { Phase = "Paused", LastErrorCode = pressure.BackpressureCode, NextRetryAtUtc = DateTimeOffset.UtcNow + (pressure.RetryAfter ?? PreAdmissionRetryHold) });
                Trace(row, "relay-busy");
            }
            catch (Exception exception) when (IsTransportFault(exception, run.Token) && Current() && !run.IsCancellationRequested)
            {
                // Before the create nothing can exist on the relay, so the submit may simply retry;
                // from the create on, the outcome is unknown until a lookup settles it.
                var created = row.CreateIntentRecorded;
                var retry = !created && transportRetryAllowed && !ExecutorAlreadyRetried(exception);
                row = Save(row with
                {
                    Phase = created ? "OutcomeUnknown" : row.Phase,
                    LastErrorCode = retry ? TransportRetryCode : RelayUnreachableCode,
                    NextRetryAtUtc = retry ? null : DateTimeOffset.UtcNow + PreAdmissionRetryHold,
                });
                Trace(row, "transport-fault");
            }
            catch (Exception exception) when (exception is ManualTransferE2eException or ManualTransferE2eHttpException or BatchSourceUnreadableException or InvalidDataException && Current())
            {
                var code = exception switch
                {
                    ManualTransferE2eException refusal => refusal.Code,
                    ManualTransferE2eHttpException http => http.Code ?? "relay_rejected",
                    BatchSourceUnreadableException => "batch_source_unreadable",
                    _ => "batch_invalid_data",
                };
                var phase = row.Phase;
                row = Save(row with { Phase = "FailedTerminal", LastErrorCode = code, NextRetryAtUtc = null });
                ReportBatchFailure(row, "failed code=" + code, "failed", code, phase);
            }
            if (row.IsTerminal)
                row = await ReleaseTerminalPayloadAsync(row, () => runtime.Payload, Save, Current, ct);
            return row;
        }
        finally
        {
            lock (_gate)
            {
                if (ReferenceEquals(_active, run))
                {
                    _active = null;
                    _activeOperationId = null;
                    _cancelIntent = false;
                }
            }
            _commands.Release();
            DrivingEnded?.Invoke(owner);
        }
    }

    private async Task<BatchSendOperationSnapshot> DriveAsync(BatchSendOperationSnapshot row, string? note, Action<BatchSendOperationSnapshot>? fingerprinted,
        BatchSendRuntime runtime, Func<BatchSendOperationSnapshot, BatchSendOperationSnapshot> save, Action<CancellationToken> check,
        ObservationKey key, long stopRevision, CancellationToken ct)
    {
        var client = runtime.Client;
        if (row.RecallIntent)
        {
            // The recall records what the relay holds for the batch after it: the slots it withdrew,
            // or the outcome the batch had already reached (declined or delivered before the recall).
            if (row.RemoteBatchId is not null)
            {
                await client.RecallAsync(row, ct);
                if (await client.LookupAsync(row, ct) is { Outcome: "found" } after) row = Observed(row, after);
            }
            row = save(row with { Phase = row.Phase is "Delivered" or "Declined" or "Expired" ? row.Phase : "Recalled", NextRetryAtUtc = null, LastErrorCode = null });
            Trace(row, "recalled");
            return row;
        }
        if (row.CancelIntent && row.CommitConfirmedAtUtc is null)
        {
            if (row.RemoteBatchId is not null) await client.CancelAsync(row, ct);
            return save(row with { Phase = "Cancelled", NextRetryAtUtc = null });
        }
        if (row.Phase is "Initial" or "Fingerprinted")
        {
            var limits = await RunEligibilityWithDeadlineAsync(EligibilityDeadline, () => _isCurrent(key.Owner, key.Generation), ct, token => client.CheckEligibilityAsync(row, token));
            if (row.Items.Count > limits.MaxItems) throw new ManualTransferE2eException("batch_too_many_items");
            row = await runtime.Payload.PrepareAsync(row, note, limits, save, ct);
            if (row.Items.Any(item => item.WireLength > limits.MaxItemWireBytes) || row.Items.Sum(item => item.WireLength ?? 0) > limits.MaxBatchWireBytes)
                throw new ManualTransferE2eException("batch_too_large");
            if (row.Fingerprint is not null) fingerprinted?.Invoke(row);
            Trace(row, "prepared");
        }
        if (row.RemoteBatchId is null)
        {
            // A create that was recorded but never answered may still have made the batch: adopt it.
            if (row.CreateIntentRecorded && await client.LookupAsync(row, ct) is { Outcome: "found", BatchId: { } found })
                row = save(row with { RemoteBatchId = found, Phase = "Uploading", LastErrorCode = null });
            else
            {
                row = save(row with { Phase = "Creating", CreateIntentRecorded = true, LastErrorCode = null, NextRetryAtUtc = null });
                var id = await client.CreateAsync(row, ct);
                row = save(row with { RemoteBatchId = id, Phase = "Uploading" });
                Trace(row, "created");
            }
        }
        if (row.CommitConfirmedAtUtc is null)
        {
            foreach (var item in row.Items.Where(item => item.UploadState != "uploaded").ToArray())
            {
                check(ct);
                var current = row;
                var progress = new BatchProgress(value => ProgressChanged?.Invoke(current, value));
                var transferId = await client.UploadAsync(row, item, progress, ct);
                row = save(row with
                {
                    Phase = "Uploading", LastErrorCode = null,
                    Items = row.Items.Select(other => other.Index == item.Index
                        ? other with { RemoteTransferId = transferId ?? other.RemoteTransferId, UploadState = "uploaded", SlotState = "uploaded", UploadedBytes = other.WireLength ?? 0 }
                        : other).ToArray(),
                });
            }
            row = save(row with { Phase = "Committing" });
            await client.CommitAsync(row, ct);
            row = save(row with { Phase = Waiting(row), CommitConfirmedAtUtc = DateTimeOffset.UtcNow, NextRetryAtUtc = DateTimeOffset.UtcNow + ObservationInterval });
            Trace(row, "committed");
            return row;
        }
        // Committed: observe delivery through the relay's lookup.
        if (ObservationStopped(key, stopRevision)) return row;
        var lookup = await client.LookupAsync(row, ct);
        if (lookup is not { Outcome: "found" }) return save(row with { Phase = "Expired", NextRetryAtUtc = null });
        row = Observed(row, lookup);
        row = save(row with { LastErrorCode = null, NextRetryAtUtc = row.Phase is "Receiving" or "WaitingForDevice" or "WaitingForAccept" ? DateTimeOffset.UtcNow + ObservationInterval : null });
        Trace(row, "observed");
        return row;
    }

    /// <summary>The row with the slot states the relay's lookup found and the phase they add up to.</summary>
    private static BatchSendOperationSnapshot Observed(BatchSendOperationSnapshot row, ManualBatchRecoveryLookup lookup)
    {
        var states = lookup.Slots.ToDictionary(slot => slot.Index, slot => slot.State);
        row = row with { Items = row.Items.Select(item => states.TryGetValue(item.Index, out var state) ? item with { SlotState = state } : item).ToArray() };
        var phase = row.Items.All(item => item.SlotState == "delivered") ? "Delivered"
            : row.Items.All(item => item.SlotState is "recalled" or "withdrawn" or "cancelled") ? "Recalled"
            : row.Items.All(item => item.SlotState == "declined") ? "Declined"
            : lookup.ExpiresAtUtc < DateTimeOffset.UtcNow ? "Expired"
            : row.Items.Any(item => item.SlotState == "delivered") ? "Receiving" : Waiting(row);
        return row with { Phase = phase };
    }

    /// <summary>A committed batch not yet received waits for the device, or, sent to a contact, for the contact to accept it.</summary>
    private static string Waiting(BatchSendOperationSnapshot row) => row.RouteKind == "contact-account" ? "WaitingForAccept" : "WaitingForDevice";

    /// <summary>
    /// Releases a terminal batch's local payload once (staged encrypted files), under the payload
    /// worker lock so only one process deletes; a busy lock or a lost lease leaves it for a later pass.
    /// </summary>
    private async Task<BatchSendOperationSnapshot> ReleaseTerminalPayloadAsync(BatchSendOperationSnapshot row, Func<IBatchPayloadProvider> payload,
        Func<BatchSendOperationSnapshot, BatchSendOperationSnapshot> save, Func<bool> leaseStillCurrent, CancellationToken ct)
    {
        if (!row.IsTerminal || row.CleanupCompleted) return row;
        using var worker = TryWorkerLease();
        if (worker is null || !leaseStillCurrent()) return row;
        await payload().ReleaseAsync(row, ct);
        return save(row with { CleanupCompleted = true });
    }
}
