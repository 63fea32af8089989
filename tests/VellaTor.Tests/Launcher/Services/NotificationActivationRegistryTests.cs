/*
 * Checks that activation tokens resolve once and expire after their lifetime, with an injectable
 * clock.
 */
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher.Services;

public class NotificationActivationRegistryTests
{
    [Fact]
    public void Token_ResolvesOnceAndExpiresAfterItsLifetime()
    {
        var now = DateTimeOffset.UnixEpoch;
        var registry = new NotificationActivationRegistry(() => now, lifetime: TimeSpan.FromMinutes(5));
        var once = registry.Add("people");
        var late = registry.Add("send");

        Assert.True(registry.TryResolve(once, out var route));
        Assert.Equal("people", route);
        Assert.False(registry.TryResolve(once, out _));

        // Exactly five minutes later the unused token is already expired, so the lifetime boundary
        // itself counts as expired.
        now += TimeSpan.FromMinutes(5);
        Assert.False(registry.TryResolve(late, out _));
    }
}
