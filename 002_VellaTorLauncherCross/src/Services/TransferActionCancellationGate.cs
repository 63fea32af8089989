namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Cancellation for the actions running on one transfer. Each <see cref="Begin"/> hands out a lease whose
/// token is cancelled when the account context changes or the gate is disposed. A lease stays current
/// only while the context it began under still matches and no context change happened since.
/// </summary>
internal sealed class TransferActionCancellationGate : IDisposable
{
    private readonly object _lock = new();
    private readonly HashSet<TransferActionCancellationLease> _active = [];
    private CancellationTokenSource _cts = new();
    private long _epoch;
    private bool _disposed;

    /// <summary>True when no lease is outstanding.</summary>
    public bool IsIdle
    {
        get { lock (_lock) return _active.Count == 0; }
    }

    public TransferActionCancellationLease Begin(TransferOperationContext owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var lease = new TransferActionCancellationLease(this, owner, _epoch, CancellationTokenSource.CreateLinkedTokenSource(_cts.Token));
            _active.Add(lease);
            return lease;
        }
    }

    public bool IsCurrent(TransferActionCancellationLease lease, TransferOperationContext current)
    {
        ArgumentNullException.ThrowIfNull(lease);
        lock (_lock)
        {
            return !_disposed
                && ReferenceEquals(lease.Gate, this)
                && lease.Epoch == _epoch
                && _active.Contains(lease)
                && !lease.Token.IsCancellationRequested
                && lease.Owner.Matches(current);
        }
    }

    /// <summary>Cancels every outstanding lease; leases begun afterwards get a fresh token.</summary>
    public void CancelForContextChange()
    {
        CancellationTokenSource old;
        lock (_lock)
        {
            if (_disposed) return;
            _epoch++;
            old = _cts;
            _cts = new CancellationTokenSource();
        }
        old.Cancel();
        old.Dispose();
    }

    internal void Release(TransferActionCancellationLease lease)
    {
        lock (_lock) _active.Remove(lease);
    }

    public void Dispose()
    {
        CancellationTokenSource cts;
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            _epoch++;
            cts = _cts;
        }
        cts.Cancel();
        cts.Dispose();
    }
}

/// <summary>One running action on a transfer: its owner context and cancellation token.</summary>
internal sealed class TransferActionCancellationLease : IDisposable
{
    private readonly CancellationTokenSource _cts;
    private int _disposed;

    internal TransferActionCancellationLease(
        TransferActionCancellationGate gate,
        TransferOperationContext owner,
        long epoch,
        CancellationTokenSource cts)
    {
        Gate = gate;
        Owner = owner;
        Epoch = epoch;
        _cts = cts;
        Token = cts.Token;
    }

    internal TransferActionCancellationGate Gate { get; }
    internal TransferOperationContext Owner { get; }
    internal long Epoch { get; }
    public CancellationToken Token { get; }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Gate.Release(this);
        _cts.Dispose();
    }
}
