/*
 * Starts a real relay host on an OS-chosen loopback port with a temporary data directory. It
 * checks that RelayClient reports connected only after a successful ConnectAsync, and that a later
 * ConnectAsync against the stopped host returns false and clears IsConnected.
 */
using RelayServer;
using VellaTor.Core.Relay;
using Xunit;

namespace VellaTor.Tests.Core;

/// <summary>RelayClient's connection check against the relay stand-in's readiness route.</summary>
public sealed class RelayClientTests
{
    [Fact]
    public async Task Connected_while_the_relay_answers_ready_and_not_after_it_stops()
    {
        // Port 0 lets the OS pick a free port, and relay.Urls then gives the bound address the
        // client is built from.
        var relay = RelayHost.Build(["--urls", "http://127.0.0.1:0", "--DataDir", Directory.CreateTempSubdirectory("relay-client").FullName]);
        await relay.StartAsync();
        using var client = new RelayClient(new Uri(relay.Urls.First()));
        Assert.False(client.IsConnected);

        Assert.True(await client.ConnectAsync());
        Assert.True(client.IsConnected);

        // Stopping and disposing the host closes the port, so the next readiness check gets no
        // answer.
        await relay.StopAsync();
        await relay.DisposeAsync();
        Assert.False(await client.ConnectAsync());
        Assert.False(client.IsConnected);
    }
}
