namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Stand-in for the process-wide daemon that forwards a local port through the relay. Nothing in the
/// launcher starts a forward yet, so it only says whether one runs and stops it.
/// </summary>
internal sealed class RelayPortForwardService
{
    public static RelayPortForwardService Instance { get; } = new();

    private CancellationTokenSource? _forward;

    public bool IsRunning => Volatile.Read(ref _forward) is { IsCancellationRequested: false };

    /// <summary>Ends the running forward, if any.</summary>
    public void Stop()
    {
        using var forward = Interlocked.Exchange(ref _forward, null);
        forward?.Cancel();
    }
}
