/*
 * Checks how relay health results map to an online flag and a string key, when heartbeats count as
 * starved, and the retry delay for each network status.
 */
using VellaTor.Launcher.Cross;
using Xunit;

namespace VellaTor.Tests.Launcher.Rules;

public class RelayHealthRulesTests
{
    private static readonly DateTimeOffset T = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan Tolerance = TimeSpan.FromSeconds(30);

    [Fact]
    public void Presentation_HealthyDegradedStreamIsSpeedLimited_AnsweredFailureIsOffline_TransientMissIsUnknown()
    {
        // A healthy check with a degraded direct stream shows speed-limited even though the
        // network status says unreachable.
        Assert.Equal((true, "Shell_RelaySpeedLimited"), MainWindow.ResolveRelayHealthPresentation(
            new ServerHealthCheckResult(true, "p", "m", NetworkStatus: NetworkPathStatus.VellaTorUnreachable, IsDegradedDirectStream: true)));
        Assert.Equal((null, "Shell_VellaTorUnreachable"), MainWindow.ResolveRelayHealthPresentation(
            new ServerHealthCheckResult(false, "p", "m", NetworkStatus: NetworkPathStatus.VellaTorUnreachable, IsDegradedDirectStream: true)));
        // An explicit RelayUnhealthy status counts as offline even when the failure is transient;
        // without a status only a non-transient failure does, and a transient one leaves online
        // unknown.
        Assert.Equal((false, "Shell_RelayUnhealthy"), MainWindow.ResolveRelayHealthPresentation(
            new ServerHealthCheckResult(false, "p", "m", IsTransient: true, NetworkStatus: NetworkPathStatus.RelayUnhealthy)));
        Assert.Equal((false, "Shell_RelayUnhealthy"), MainWindow.ResolveRelayHealthPresentation(
            new ServerHealthCheckResult(false, "p", "m", IsTransient: false)));
        Assert.Equal((null, "Shell_RelayUnknown"), MainWindow.ResolveRelayHealthPresentation(
            new ServerHealthCheckResult(false, "p", "m", IsTransient: true)));
    }

    [Fact]
    public void HeartbeatStarvation_NeedsLatenessPastToleranceAndHalfTheMissedTicks_AndABackoffIsNeverStarvation()
    {
        // Now is 200 s after T with a 60 s interval, so a tick due at T+60 is 140 s late, well
        // past the 30 s tolerance.
        var now = T + TimeSpan.FromSeconds(200);
        Assert.True(MainWindow.IsRelayHeartbeatStarved(now, T, T + Interval, 2, Interval, Tolerance));
        // The lateness is the same, but a count of 1 instead of 2 is not enough to call it
        // starved.
        Assert.False(MainWindow.IsRelayHeartbeatStarved(now, T, T + Interval, 1, Interval, Tolerance));
        // Due at T+180, the tick is only 20 s late, so it is not starved despite the count of 3.
        Assert.False(MainWindow.IsRelayHeartbeatStarved(now, T, T + TimeSpan.FromSeconds(180), 3, Interval, Tolerance));
        // A MinValue second argument never counts as starved.
        Assert.False(MainWindow.IsRelayHeartbeatStarved(now, DateTimeOffset.MinValue, T, 3, Interval, Tolerance));
        // At T+90 the tick is exactly 30 s late, which equals the tolerance and is not past it.
        Assert.False(MainWindow.IsRelayHeartbeatStarved(T + TimeSpan.FromSeconds(90), T, T + Interval, 3, Interval, Tolerance));
    }

    [Fact]
    public void ConnectivityRetry_BacksOffOnlyWhenOffline_DoublingFrom30s_WithTheRelayCapAt120s()
    {
        // RelayUnhealthy retries at once, whatever the attempt count.
        Assert.Equal(TimeSpan.Zero, MainWindow.ResolveConnectivityRetryDelay(NetworkPathStatus.RelayUnhealthy, 4));
        Assert.Equal(TimeSpan.FromSeconds(30), MainWindow.ResolveConnectivityRetryDelay(NetworkPathStatus.NoInternet, 0));
        Assert.Equal(TimeSpan.FromSeconds(480), MainWindow.ResolveConnectivityRetryDelay(NetworkPathStatus.NoInternet, 9));
        // Unreachable gives 60 s at attempt 2 and stops at 120 s by attempt 5, while NoInternet
        // reaches 480 s by attempt 9.
        Assert.Equal(TimeSpan.FromSeconds(60), MainWindow.ResolveConnectivityRetryDelay(NetworkPathStatus.VellaTorUnreachable, 2));
        Assert.Equal(TimeSpan.FromSeconds(120), MainWindow.ResolveConnectivityRetryDelay(NetworkPathStatus.VellaTorUnreachable, 5));
    }
}
