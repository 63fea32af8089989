namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Notices the machine waking from sleep: a tick that arrives far later than its period means the
/// process was suspended in between. One watch per process; scheduling again replaces it.
/// </summary>
public static class SyncScheduleManager
{
    private static readonly TimeSpan TickPeriod = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan WakeGap = TimeSpan.FromSeconds(60);
    private static readonly object Gate = new();
    private static Timer? _wakeWatch;

    /// <summary>
    /// On each wake, calls <paramref name="onWake"/> with whether work was pending before the sleep,
    /// when network restore is available or work was pending. Stops once <paramref name="isActive"/> is false.
    /// </summary>
    public static void ScheduleWakeRestore(
        Func<bool> isActive,
        Func<bool> isNetworkRestoreAvailable,
        Func<bool> hasPendingWork,
        Action<bool> onWake)
    {
        var lastTick = DateTimeOffset.UtcNow;
        var pendingBeforeTick = false;
        Timer? timer = null;
        timer = new Timer(_ =>
        {
            if (!isActive())
            {
                Stop(timer);
                return;
            }
            var now = DateTimeOffset.UtcNow;
            var woke = now - lastTick > TickPeriod + WakeGap;
            lastTick = now;
            if (woke && (isNetworkRestoreAvailable() || pendingBeforeTick))
                onWake(pendingBeforeTick);
            pendingBeforeTick = hasPendingWork();
        }, null, TickPeriod, TickPeriod);
        lock (Gate)
        {
            _wakeWatch?.Dispose();
            _wakeWatch = timer;
        }
    }

    private static void Stop(Timer? timer)
    {
        lock (Gate)
        {
            if (!ReferenceEquals(_wakeWatch, timer)) return;
            _wakeWatch = null;
        }
        timer?.Dispose();
    }
}
