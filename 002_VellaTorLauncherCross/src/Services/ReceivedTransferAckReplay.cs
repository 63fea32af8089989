using System.Net;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Sends the delivery acks this device still owes: every saved receipt of the owner whose ack the
/// relay has not confirmed. A confirmed ack is written back through the caller's guarded mutation;
/// a transfer the relay no longer holds is settled, since there is nothing left to ack.
/// </summary>
internal sealed class ReceivedTransferAckReplay
{
    private readonly ReceivedTransferStore _store = new();

    internal readonly record struct Result(int Confirmed, int Settled, int StillPending);

    /// <summary>The owner's current receipt of the transfer while its ack is still owed; null otherwise.</summary>
    internal ReceivedTransferRecord? LoadOwnedRecord(TransferOperationContext context, ReceivedTransferRecord record)
        => _store.PendingAck(record.Id, context);

    internal async Task<Result> ReplayAsync(
        TransferOperationContext context,
        Func<string, CancellationToken, Task<ManualTransferRelayOutcome>> ack,
        Func<Func<bool>, bool> mutate,
        CancellationToken lifecycleToken,
        Func<ReceivedTransferRecord, ReceivedTransferRecord?> loadOwned)
    {
        int confirmed = 0, settled = 0, pending = 0;
        var owed = _store.ForOwner(context)
            .Where(record => record.AckState != ReceivedTransferAckState.AckComplete
                             && ReceivedTransferMaterialization.CountsAsSaved(record))
            .ToList();
        foreach (var record in owed)
        {
            lifecycleToken.ThrowIfCancellationRequested();
            // Re-read: another path may have acked or replaced the receipt meanwhile.
            if (loadOwned(record) is not { } current) continue;
            ManualTransferRelayOutcome outcome;
            try
            {
                outcome = await ack(current.Id, lifecycleToken).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !lifecycleToken.IsCancellationRequested)
            {
                DiagLog.Warn("RECV", "delivery receipt replay failed: " + ex.GetType().Name);
                pending++;
                continue;
            }
            if (outcome.Ok || outcome.Status is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            {
                var marked = mutate(() => _store.MarkAckConfirmed(current.Id, context));
                if (!marked) pending++;
                else if (outcome.Ok) confirmed++;
                else settled++;
            }
            else
            {
                pending++;
            }
        }
        return new Result(confirmed, settled, pending);
    }
}
