namespace VellaTor.Core.Diagnostics;

/// <summary>
/// Folds bursts of file-watcher errors: the first error of a burst asks for a reconciliation and
/// arms a backoff that doubles while errors keep coming (5 s up to 5 min); errors inside the backoff
/// are only counted. Telemetry is captured at most once per hour.
/// </summary>
public sealed class SyncWatcherErrorThrottle
{
    public static readonly TimeSpan InitialBackoff = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan CaptureInterval = TimeSpan.FromHours(1);

    /// <summary>What to do about one watcher error.</summary>
    /// <param name="ReconcileNow">Request a reconciliation now (false while folded into a running backoff).</param>
    /// <param name="InotifyLimit">The error is the Linux inotify watch limit.</param>
    /// <param name="Backoff">Wait before the next check.</param>
    /// <param name="Suppressed">Errors folded since the last reconciliation.</param>
    /// <param name="Capture">Report this one to telemetry.</param>
    public sealed record Decision(bool ReconcileNow, bool InotifyLimit, TimeSpan Backoff, int Suppressed, bool Capture);

    private readonly object _gate = new();
    private TimeSpan _backoff = TimeSpan.Zero;
    private DateTimeOffset _quietUntil = DateTimeOffset.MinValue;
    private DateTimeOffset _lastCapture = DateTimeOffset.MinValue;
    private int _folded;

    public Decision Observe(Exception? exception, DateTimeOffset utcNow)
    {
        var inotify = IsInotifyLimit(exception);
        lock (_gate)
        {
            if (utcNow < _quietUntil)
            {
                _folded++;
                return new Decision(false, inotify, _quietUntil - utcNow, _folded, false);
            }
            // A new error right after the previous backoff doubles it; after a quiet spell it starts over.
            _backoff = _backoff == TimeSpan.Zero || utcNow - _quietUntil > MaxBackoff
                ? InitialBackoff
                : TimeSpan.FromTicks(Math.Min(_backoff.Ticks * 2, MaxBackoff.Ticks));
            _quietUntil = utcNow + _backoff;
            var folded = _folded;
            _folded = 0;
            var capture = utcNow - _lastCapture >= CaptureInterval;
            if (capture) _lastCapture = utcNow;
            return new Decision(true, inotify, _backoff, folded, capture);
        }
    }

    /// <summary>True for the Linux "inotify watch/instance limit reached" failure (ENOSPC from inotify_add_watch).</summary>
    public static bool IsInotifyLimit(Exception? exception)
    {
        for (var ex = exception; ex is not null; ex = ex.InnerException)
        {
            if (ex is IOException && (ex.Message.Contains("inotify", StringComparison.OrdinalIgnoreCase)
                                      || (OperatingSystem.IsLinux() && (ex.HResult & 0xFFFF) == 28)))
                return true;
        }
        return false;
    }
}
