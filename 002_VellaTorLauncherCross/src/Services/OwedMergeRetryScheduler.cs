/*
 * Runs caller-supplied merge passes one at a time on a loop that Wake starts. Under one lock,
 * _running marks a live loop, _inPass marks a pass in progress, and _rerun records a wake seen
 * during that pass. After each pass the loop reruns at once if woken, waits until the returned due
 * time if one was given, or exits. _stopped is checked on every wake and before every pass.
 */
namespace VellaTor.Launcher.Cross.Services;

/// Single-flight scheduler for owed-list merge passes. A pass may return
/// the time it next falls due; a wake during that wait cuts it short, and
/// a wake during a pass asks for one more pass right after it.
internal sealed class OwedMergeRetryScheduler
{
    private readonly Func<Task<DateTimeOffset?>> _runPass;
    private readonly Func<bool> _stopped;
    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();
    private CancellationTokenSource? _wait;
    private bool _running;
    private bool _inPass;
    private bool _rerun;

    public OwedMergeRetryScheduler(
        Func<Task<DateTimeOffset?>> runPass,
        Func<bool> stopped,
        Func<DateTimeOffset>? now = null)
    {
        _runPass = runPass;
        _stopped = stopped;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    internal Task? Current { get; private set; }

    public void Wake()
    {
        lock (_gate)
        {
            if (_stopped())
                return;
            if (_running)
            {
                if (_inPass)
                {
                    _rerun = true;
                    return;
                }
                // A wake during the wait cancels the delay token, so the next pass starts right
                // away.
                _wait?.Cancel();
                return;
            }
            _running = true;
        }
        // Current exposes the loop task so its completion or failure can be observed.
        Current = RunAsync();
    }

    private async Task RunAsync()
    {
        var wait = TimeSpan.Zero;
        try
        {
            while (true)
            {
                // The first pass and reruns skip the delay. Cancellation is swallowed because it
                // only means the wait was cut short.
                if (wait > TimeSpan.Zero && _wait is { } waiter)
                {
                    try { await Task.Delay(wait, waiter.Token); }
                    catch (OperationCanceledException) { }
                    finally
                    {
                        // Nulling _wait under the lock before Dispose keeps Wake from cancelling a
                        // disposed source.
                        lock (_gate)
                            _wait = null;
                        waiter.Dispose();
                    }
                }

                lock (_gate)
                {
                    if (_stopped())
                    {
                        _running = false;
                        return;
                    }
                    _inPass = true;
                    // Clearing _rerun here means only wakes that arrive during this pass request
                    // another pass.
                    _rerun = false;
                }

                var due = await _runPass();
                lock (_gate)
                {
                    _inPass = false;
                    if (_rerun)
                    {
                        wait = TimeSpan.Zero;
                        continue;
                    }
                    if (due is { } value)
                    {
                        var delay = value - _now();
                        // A due time already past waits one second rather than spinning. Due 30 s
                        // ahead waits 30 s, while due 5 s ago waits 1 s.
                        wait = delay > TimeSpan.Zero ? delay : TimeSpan.FromSeconds(1);
                        _wait = new CancellationTokenSource();
                        continue;
                    }
                    _running = false;
                    return;
                }
            }
        }
        catch
        {
            // When a pass throws, resetting the flags lets a later Wake start a new loop. The
            // exception still faults Current.
            lock (_gate)
                _running = _inPass = false;
            throw;
        }
    }
}
