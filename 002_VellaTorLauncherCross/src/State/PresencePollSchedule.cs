using System;
using VellaTor.Core.Devices;

namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// Consecutive-failure count and retry cadence for presence polling.
/// </summary>
internal sealed class PresencePollSchedule
{
    // First retry follows after one second; later retries back off up to two
    // minutes.
    public static readonly TimeSpan FirstRetryDelay = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(2);
    public int ConsecutiveFailures { get; private set; }

    /// <summary>Returns true only for the second consecutive failure.</summary>
    public bool RecordFailure()
    {
        ConsecutiveFailures++;
        // This is true once per failure streak; the third and later failures return false.
        return ConsecutiveFailures == 2;
    }

    public void RecordSuccess() => ConsecutiveFailures = 0;

    public void Reset() => ConsecutiveFailures = 0;

    /// <summary>
    /// Delay before the next attempt. Without failures this is the normal
    /// roster refresh interval; the first failure retries after
    /// <see cref="FirstRetryDelay"/>, and later failures double the normal
    /// interval up to <see cref="MaxBackoff"/>.
    /// </summary>
    public TimeSpan NextDelay()
    {
        if (ConsecutiveFailures == 0)
            return DevicePresencePolicy.RosterRefreshInterval;
        if (ConsecutiveFailures == 1)
            return FirstRetryDelay;

        // The bounded exponent avoids overflow after very many failures.
        var exponent = Math.Min(ConsecutiveFailures - 1, 6);
        var delay = TimeSpan.FromTicks(DevicePresencePolicy.RosterRefreshInterval.Ticks << exponent);
        return delay < MaxBackoff ? delay : MaxBackoff;
    }
}
