namespace VellaTor.Launcher.Cross.Services;

/// Shared lifecycle for an on-demand UI tick. A runner starts only after
/// its first real work item, and the tick must recheck for work after it
/// clears the running flag so a signal cannot be lost.
internal sealed class OnDemandTimerGate
{
    private int _running;
    private volatile bool _suspended;

    public bool IsRunning => Volatile.Read(ref _running) == 1;
    /// <summary>
    /// Only the caller that flips the flag from 0 to 1 gets true and must start the tick; while
    /// suspended, Request always returns false.
    /// </summary>
    public bool Request() => !_suspended
        && Interlocked.CompareExchange(ref _running, 1, 0) == 0;

    public bool ShouldStopAfterTick(Func<bool> hasWork)
    {
        if (hasWork())
            return false;

        // Work arriving between the first check and this clear is caught by the recheck. If
        // another Request already claimed the flag, this tick stops and that runner carries on.
        Volatile.Write(ref _running, 0);
        return !hasWork()
            || Interlocked.CompareExchange(ref _running, 1, 0) != 0;
    }

    public void Suspend()
    {
        _suspended = true;
        Volatile.Write(ref _running, 0);
    }

    public void Resume()
    {
        _suspended = false;
        Volatile.Write(ref _running, 1);
    }
}
