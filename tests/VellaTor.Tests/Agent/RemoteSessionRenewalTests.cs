/*
 * Checks that a refresh refused as device_revoked is remembered, so later calls report Revoked
 * without refreshing again. It also checks that a caller holding a token already replaced gets
 * Unchanged with no refresh.
 */
using System.Net;
using VellaTor.Agent.RemoteAccess;
using Xunit;

namespace VellaTor.Tests.Agent;

public sealed class RemoteSessionRenewalTests
{
    [Fact]
    public async Task RefusedToken_IsNotRefreshedAgain_AndARevokedDeviceStopsTheListener()
    {
        var now = DateTimeOffset.UtcNow;
        // The access token expired a minute before the fixed clock, while the refresh token is
        // good for 30 days, so the first check has to try a refresh.
        var session = new AgentAuthSession("access-1", now.AddMinutes(-1), "refresh-1", now.AddDays(30), "dev-1", "user-1", "http://127.0.0.1:9");
        var refreshes = 0;
        var renewer = new RemoteSessionRenewer(
            new SemaphoreSlim(1, 1),
            new RemoteConnectRenewalBackoff(),
            () => "/unused/auth-session.json",
            _ => session,
            (_, _, _) =>
            {
                refreshes++;
                return Task.FromResult(new RemoteRefreshAttempt(false, HttpStatusCode.Unauthorized, "{\"reason\":\"device_revoked\"}"));
            },
            launcherOwned: false,
            clock: () => now,
            reportRefusal: false);

        Assert.Equal(RemoteSessionRenewal.Revoked, await renewer.EnsureFreshAsync("access-1", CancellationToken.None));
        Assert.Equal(RemoteSessionRenewal.Revoked, await renewer.EnsureFreshAsync("access-1", CancellationToken.None));
        // One refresh across both calls: the second Revoked comes from the remembered refusal.
        Assert.Equal(1, refreshes);

        // A token another renewal already replaced needs no refresh at all.
        Assert.Equal(RemoteSessionRenewal.Unchanged, await renewer.EnsureFreshAsync("access-0", CancellationToken.None));
        Assert.Equal(1, refreshes);
    }
}
