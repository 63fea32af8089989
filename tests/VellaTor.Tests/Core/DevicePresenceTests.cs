/*
 * Checks the launcher's presence store: heartbeats are judged on the relay's clock, and devices
 * never seen, or not heard from for an hour, resolve to Unknown.
 */
using VellaTor.Core.Devices;
using VellaTor.Launcher.Cross.State;
using Xunit;

namespace VellaTor.Tests.Core;

/// <summary>The launcher's presence store over Core's presence policy.</summary>
public sealed class DevicePresenceTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void RecentHeartbeatOnTheServerClockIsOnlineOldOneOffline()
    {
        var store = new PresenceFactStore();
        // The relay's clock runs ten minutes ahead of this machine.
        store.ObserveServerClock(TimeSpan.FromMinutes(10));
        // Heartbeats are stamped in server time, so against the server's now, recent is 30 seconds
        // old and old is an hour old.
        store.Observe("recent", Now.AddMinutes(10).AddSeconds(-30), Now);
        store.Observe("old", Now.AddMinutes(10).AddHours(-1), Now);

        Assert.Equal(DevicePresence.Online, store.Resolve("recent", Now));
        Assert.Equal(DevicePresence.Offline, store.Resolve("old", Now));
    }

    [Fact]
    public void UnseenDevicesAndStaleKnowledgeAreUnknown()
    {
        var store = new PresenceFactStore();
        store.Observe("d1", Now.AddSeconds(-10), Now);

        Assert.Equal(DevicePresence.Unknown, store.Resolve("never-seen", Now));
        // d1 was seen ten seconds before Now, but an hour later that knowledge is stale and
        // resolves to Unknown rather than Offline.
        Assert.Equal(DevicePresence.Unknown, store.Resolve("d1", Now.AddHours(1)));
    }
}
