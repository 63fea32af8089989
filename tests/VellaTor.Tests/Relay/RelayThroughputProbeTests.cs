/*
 * Checks that the agent's upload-direction throughput probe, given a 10-second timeout against a
 * freshly started relay host, reports Passed.
 */
using Xunit;

namespace VellaTor.Tests.Relay;

/// <summary>The agent's relay throughput probe against the relay stand-in.</summary>
public sealed class RelayThroughputProbeTests
{
    [Fact]
    public async Task Upload_direction_probe_passes_when_the_relay_reads_the_whole_body_and_refuses_its_bounds()
    {
        await using var relay = await StandInRelay.StartAsync("relay-test");
        using var http = new HttpClient();

        var direction = await AgentRelayThroughputProbe.ProbeUploadDirectionAsync(http, relay.Url, TimeSpan.FromSeconds(10), CancellationToken.None);

        Assert.Equal(AgentRelayThroughputProbe.UploadDirection.Passed, direction);
    }
}
