using VellaTor.Core.Diagnostics;

namespace VellaTor.Agent;

/// <summary>The retention sweep's control-plane wake. A change observed
/// while a sweep runs stays pending for the next wait, and settling a wake
/// never delays the wait's existing deadline. One instance and its consumer
/// live for the agent's lifetime.</summary>
internal sealed class RetentionSweepWake
{
    /// <summary>The idleness window that settles the delivery edge of a
    /// change before it triggers a pass, so a pass never runs against
    /// partially applied state.</summary>
    public static readonly TimeSpan SettleDelay = TimeSpan.FromSeconds(10);

    /// <summary>The hard ceiling that bounds one change's settle windows,
    /// so a policy edited on every keystroke can never defer a pass
    /// indefinitely.</summary>
    public static readonly TimeSpan MaxSettle = TimeSpan.FromSeconds(60);

    private readonly Func<RetentionPolicyKey>? _readPolicy;
    /// <summary>
    /// The maximum count of 1 keeps at most one wake pending. Further signals fold into it because
    /// Signal swallows the full-semaphore error.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);
    // The persisted policy the consumer last applied; only the consumer
    // thread reads and writes it, so it needs no synchronization.
    private RetentionPolicyKey _applied;

    public RetentionSweepWake(Func<RetentionPolicyKey>? readPolicy = null)
    {
        _readPolicy = readPolicy;
    }

    /// <summary>Records a policy the pass just read or wrote, so the
    /// subscription fired by the agent's own write is recognized as a
    /// no-op rather than a waking. Consumer thread only.</summary>
    public void MarkApplied(RetentionPolicyKey key)
    {
        _applied = key;
    }

    /// <summary>Bounded, so a slow notification-delivery edge can neither
    /// queue wakes against an expired horizon nor buffer work into the
    /// rebuilt horizon. Thread-safe: the notification edge signals it too,
    /// from the dispatcher's thread. Drops whenever a wake is already
    /// pending, whatever the pending wake's reason.</summary>
    public void Signal()
    {
        try
        {
            _signal.Release();
        }
        catch (SemaphoreFullException)
        {
            // A wake is already pending; the consumer will observe it.
        }
    }

    /// <summary>Waits out the interval's deadline or until a control-plane
    /// wake arrives. A wake triggers a sweep once its change stops arriving
    /// for `settle`, or `maxSettle` after the first, whichever comes first,
    /// and never later than the deadline; a wake whose reader yields the
    /// policy the last pass applied is discarded and keeps waiting.
    /// Returns true when a wake should run a sweep, and false when the
    /// deadline passed without one.</summary>
    public async Task<bool> WaitAsync(TimeSpan interval, CancellationToken cancellationToken,
        TimeSpan? settle = null, TimeSpan? maxSettle = null)
    {
        // The deadline is fixed once per call. A discarded wake loops back to this deadline rather
        // than starting a new interval.
        for (DateTime deadline = DateTime.UtcNow + interval; ; )
        {
            TimeSpan remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero || !await _signal.WaitAsync(remaining, cancellationToken))
            {
                return false;
            }
            // The settle ceiling is measured from the first wake and clamped to the interval
            // deadline, so settling never runs past it.
            DateTime settleDeadline = DateTime.UtcNow + (maxSettle ?? MaxSettle);
            if (settleDeadline > deadline)
            {
                settleDeadline = deadline;
            }
            // Each wake that arrives within the quiet window restarts that window. For example,
            // with settle 10s, maxSettle 60s and a wake every 5s, the call returns about 60s after
            // the first wake.
            for (TimeSpan left = settleDeadline - DateTime.UtcNow; left > TimeSpan.Zero;
                 left = settleDeadline - DateTime.UtcNow)
            {
                TimeSpan quiet = settle ?? SettleDelay;
                if (!await _signal.WaitAsync(quiet < left ? quiet : left, cancellationToken))
                {
                    break;
                }
            }
            // One comparison classifies the wake: equal means nothing
            // persisted changed since the last applied pass, unreadable
            // means a change is present whose content cannot be examined
            // and the pass surfaces it for itself.
            if (_readPolicy is null || _applied is null || ReadOrNull() != _applied)
            {
                return true;
            }
        }
    }

    private RetentionPolicyKey? ReadOrNull()
    {
        try
        {
            // A throwing reader yields null, and null never equals a non-null applied key, so a
            // reader failure always runs a sweep.
            return _readPolicy!();
        }
        catch (Exception exception)
        {
            // The fingerprint includes the exception type, so each failure type is grouped
            // separately.
            Telemetry.CaptureNotice(
                $"retention policy reader failed while deciding whether to wake the sweep: {exception.GetType().Name}",
                "agent.trash-retention",
                $"trash-retention-wake-reader-{exception.GetType().Name}");
            return null;
        }
    }
}
