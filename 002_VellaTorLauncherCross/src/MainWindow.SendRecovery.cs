using System.Threading;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

// Batch-send recovery passes, collection receipts and the contact send targets.
public partial class MainWindow
{
    // Failure counts per exception fingerprint, with the start of each five-minute window.
    private readonly Dictionary<string, (DateTimeOffset FirstUtc, long Count)> _batchRecoveryFailures = new(StringComparer.Ordinal);

    // The batch recovery pass commits only its refresh state; it carries no rows.
    private readonly TransferSourceSnapshot<TransferViewModel> _batchRecoverySource = new();

    private readonly BatchSendRecoveryGate _batchSendRecovery = new();

    // 1 while a collection receipt poll runs.
    private int _singleCollectionReceiptPolling;

    private readonly List<SendContactTargetViewModel> _contactSendTargets = new();

    private readonly RelayUsageRefreshGenerationGate _contactCapabilityGeneration = new();

    /// <summary>
    /// One recovery pass at a time. An observe-now request that arrives while a pass runs is kept,
    /// and Exit reports it so the caller runs one more pass.
    /// </summary>
    private sealed class BatchSendRecoveryGate
    {
        private readonly object _gate = new();
        private bool _running;
        private bool _observeAgain;

        internal bool TryEnter(bool observeNow)
        {
            lock (_gate)
            {
                if (_running)
                {
                    _observeAgain |= observeNow;
                    return false;
                }
                _running = true;
                return true;
            }
        }

        internal bool Exit()
        {
            lock (_gate)
            {
                _running = false;
                var again = _observeAgain;
                _observeAgain = false;
                return again;
            }
        }
    }

    /// <summary>
    /// Commits one history page to its source under the context current now (handed back to the
    /// caller). Rows replace the source's rows only when the page was read; false when the
    /// request went stale.
    /// </summary>
    private bool ApplyTransferSourcePage<T>(
        TransferSourceSnapshot<T> source,
        TransferSourceRequest request,
        TransferSourceRefreshState state,
        IEnumerable<T>? rows,
        bool pageRead,
        ref TransferOperationContext current)
    {
        current = CaptureTransferContext();
        return source.TryCommit(request, current, state, pageRead ? rows : null);
    }

    /// <summary>Stops batch work once its operation no longer belongs to the current owner, account and session.</summary>
    private void EnsureBatchSendOperationCurrent(BatchSendOperationSnapshot operation, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsCurrentBatchSendOwner(operation.Owner, operation.ExecutionGeneration))
            throw new OperationCanceledException(cancellationToken);
    }
}
