using RelayServer;
using Xunit;

namespace VellaTor.Tests.Relay;

/// <summary>The agent's relay throughput probe against the relay stand-in.</summary>
public sealed class RelayThroughputProbeTests
{
    [Fact]
    public async Task Upload_direction_probe_passes_when_the_relay_reads_the_whole_body_and_refuses_its_bounds()
    {
        var relay = RelayHost.Build(["--urls", "http://127.0.0.1:0", "--DataDir", Directory.CreateTempSubdirectory("relay-test").FullName]);
        await relay.StartAsync();
        await using var _ = relay;
        using var http = new HttpClient();

        var direction = await AgentRelayThroughputProbe.ProbeUploadDirectionAsync(http, relay.Urls.First(), TimeSpan.FromSeconds(10), CancellationToken.None);

        Assert.Equal(AgentRelayThroughputProbe.UploadDirection.Passed, direction);
    }
}
