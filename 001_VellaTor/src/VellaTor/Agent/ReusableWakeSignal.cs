namespace VellaTor.Agent;

/// <summary>Owns the one reusable scheduler wake wait, retaining its
/// shutdown observation between idle intervals. Shutdown only cancels the
/// wait without consuming a release, so a control-plane signal recorded
/// during one iteration's shutdown grace is still consumed by the next
/// idle wait rather than by a fresh one.</summary>
internal sealed class ReusableWakeSignal : IDisposable
{
    /// <summary>Replaces the owned wait with a fresh one once the observed
    /// wait completed successfully. Shutdown never advances: after shutdown
    /// is observed the owned wait stays in place, and a wait started while
    /// shutdown lands is not adopted.
    /// </summary>
    public void AdvanceAfterObserved(Task observedWait)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Callers must pass the task they read from WaitTask; a stale task throws.
            if (!ReferenceEquals(observedWait, _waitTask)) throw new InvalidOperationException(
                "Only the currently owned wake wait can be advanced.");
            // A faulted or canceled wait stays owned, so WaitTask keeps returning that completed
            // task.
            if (!observedWait.IsCompletedSuccessfully || _shutdownObserved ||
                _shutdownToken.IsCancellationRequested) return;
            var next = _signal.WaitAsync(_shutdownToken);
            // The token is checked again after the wait starts, so a wait begun as shutdown lands
            // is not adopted.
            if (!_shutdownToken.IsCancellationRequested) _waitTask = next;
        }
    }

    internal ReusableWakeSignal(CancellationToken shutdownToken, int maxSignalCount)
    {
        // The maximum count bounds pending releases. The public constructor passes int.MaxValue,
        // so every signal counts.
        _signal = new SemaphoreSlim(0, maxSignalCount);
        _shutdownToken = shutdownToken;
        _waitTask = _signal.WaitAsync(shutdownToken);
        _shutdownRegistration = shutdownToken.Register(static state =>
            ((ReusableWakeSignal)state!).ObserveShutdown(), this);
    }

    public ReusableWakeSignal(CancellationToken shutdownToken)
        : this(shutdownToken, int.MaxValue) { }

    public Task WaitTask
    {
        get
        {
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                return _waitTask;
            }
        }
    }

    public void Signal()
    {
        try { _signal.Release(); }
        catch (ObjectDisposedException) { }
        catch (SemaphoreFullException) { }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        // This happens outside the lock. Disposing the registration waits for a running shutdown
        // callback, and that callback takes _gate.
        _shutdownRegistration.Dispose();
        _signal.Dispose();
    }

    private void ObserveShutdown()
    {
        lock (_gate) _shutdownObserved = true;
    }

    private readonly SemaphoreSlim _signal;
    private readonly CancellationToken _shutdownToken;
    private readonly CancellationTokenRegistration _shutdownRegistration;
    private readonly object _gate = new();
    private Task _waitTask;
    private bool _shutdownObserved, _disposed;
}
