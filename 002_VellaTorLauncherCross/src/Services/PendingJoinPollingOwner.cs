namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Owns the one poll that waits for a pending folder join to be approved. Beginning a poll
/// cancels the previous one and waits until it has finished applying a result; a poll applies
/// what it learned only inside an application scope and only while its lease is current.
/// </summary>
public sealed class PendingJoinPollingOwner
{
    private readonly SemaphoreSlim _application = new(1, 1);
    private readonly object _gate = new();
    private Lease? _current;

    public sealed class Lease
    {
        private readonly CancellationTokenSource _cts = new();

        internal Lease() => Token = _cts.Token;

        public CancellationToken Token { get; }

        internal void Cancel()
        {
            try { _cts.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>Cancels the running poll, waits for its application to end, and hands out a new lease.</summary>
    public async Task<Lease> BeginAsync()
    {
        await CancelAsync().ConfigureAwait(false);
        var lease = new Lease();
        lock (_gate) _current = lease;
        return lease;
    }

    public bool IsCurrent(Lease lease)
    {
        lock (_gate) return ReferenceEquals(_current, lease) && !lease.Token.IsCancellationRequested;
    }

    /// <summary>The poll ended on its own; its lease stops being current.</summary>
    public void Complete(Lease lease)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_current, lease)) return;
            _current = null;
        }
        lease.Cancel();
    }

    /// <summary>Cancels the running poll without waiting for it.</summary>
    public void Cancel()
    {
        Lease? lease;
        lock (_gate)
        {
            lease = _current;
            _current = null;
        }
        lease?.Cancel();
    }

    /// <summary>Cancels the running poll and waits until it is no longer applying a result.</summary>
    public async Task CancelAsync()
    {
        Cancel();
        await _application.WaitAsync().ConfigureAwait(false);
        _application.Release();
    }

    /// <summary>
    /// Enters the application scope for the lease. Dispose leaves it. Callers re-check
    /// <see cref="IsCurrent"/> inside the scope, since the lease may have been replaced meanwhile.
    /// </summary>
    public async Task<IDisposable> EnterApplicationAsync(Lease lease)
    {
        await _application.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        return new Scope(_application);
    }

    private sealed class Scope(SemaphoreSlim application) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
                application.Release();
        }
    }
}
