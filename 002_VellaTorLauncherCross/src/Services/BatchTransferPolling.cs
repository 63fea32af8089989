namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The own-device batch transfer polling lifetime and its local-recovery backoff: while the
/// local key is unusable, recovery attempts back off; a usable key resets the backoff.
/// </summary>
internal sealed class BatchTransferPolling : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private int _localRecoveryFailures;

    public void ResetLocalRecoveryBackoff() => Interlocked.Exchange(ref _localRecoveryFailures, 0);

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
    }
}
