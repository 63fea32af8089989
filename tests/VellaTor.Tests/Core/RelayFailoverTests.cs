/*
 * Exercises AgentCredentialAwareRelayHandler, which sends Bearer-authenticated relay requests
 * through a primary inner handler and a mirror inner handler that share one RelayFallbackState.
 * The constructor sets the two origin environment variables to fixed loopback addresses, and
 * Dispose clears them so no later test inherits them. The handler needs these variables to map a
 * primary URL onto the mirror. Recorder handlers stand in for the network: each one logs every URI
 * it receives and answers from a delegate, so a test can see which side got which request. When
 * the primary throws a transport error, the request goes to the mirror and a fallback window
 * opens. An HTTP error status from the primary does neither.
 */
using System.Net;
using System.Net.Http.Headers;
using VellaTor.Core.NetworkFallback;
using Xunit;

namespace VellaTor.Tests.Core;

/// <summary>The agent's credential-aware relay handler over the Core failover rules.</summary>
public sealed class RelayFailoverTests : IDisposable
{
    /// <summary>
    /// The two origins differ only in port. A rewrite therefore shows in the recorded URI as a port
    /// change, for example :59101/me becoming :59102/me.
    /// </summary>
    private const string Primary = "http://127.0.0.1:59101";
    private const string Mirror = "http://127.0.0.1:59102";

    public RelayFailoverTests()
    {
        Environment.SetEnvironmentVariable(RelayFallbackEndpoints.PrimaryOriginVariable, Primary);
        Environment.SetEnvironmentVariable(RelayFallbackEndpoints.MirrorOriginVariable, Mirror);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(RelayFallbackEndpoints.PrimaryOriginVariable, null);
        Environment.SetEnvironmentVariable(RelayFallbackEndpoints.MirrorOriginVariable, null);
    }

    /// <summary>
    /// Records each request URI in arrival order and returns whatever the delegate yields. A
    /// delegate that throws makes SendAsync throw before any task is returned, which is how a
    /// transport failure is produced.
    /// </summary>
    private sealed class Recorder(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<Uri> Seen { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Seen.Add(request.RequestUri!);
            return Task.FromResult(answer(request));
        }
    }

    /// <summary>
    /// Builds a GET that carries a Bearer header, the credential-bearing kind of request the
    /// handler redirects.
    /// </summary>
    private static HttpRequestMessage Authenticated(string url)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "t");
        return request;
    }

    [Fact]
    public async Task TransportFailureOnPrimaryReplaysOnMirrorAndOpensTheWindow()
    {
        // The primary's delegate always throws HttpRequestException, so no response ever comes
        // from it.
        var primary = new Recorder(_ => throw new HttpRequestException("connection refused"));
        var mirror = new Recorder(_ => new HttpResponseMessage(HttpStatusCode.OK));
        var state = new RelayFallbackState();
        using var client = new HttpClient(new AgentCredentialAwareRelayHandler(primary, mirror, state));

        // The handler sends the same path and query to the mirror, and the assertion below checks
        // that the query string (since=3) survives the switch.
        using var response = await client.SendAsync(Authenticated(Primary + "/folders/f1/changes?since=3"));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(Mirror + "/folders/f1/changes?since=3", Assert.Single(mirror.Seen).ToString());
        Assert.True(state.IsActive(TimeProvider.System));

        // The next credential-bearing call starts on the mirror without touching the primary.
        using var next = await client.SendAsync(Authenticated(Primary + "/me"));
        // The primary still has only the first call, so while the window is open the /me request
        // went straight to the mirror.
        Assert.Single(primary.Seen);
        Assert.Equal(Mirror + "/me", mirror.Seen[^1].ToString());
    }

    [Fact]
    public async Task HttpErrorAnswerIsNotAFailover()
    {
        var primary = new Recorder(_ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
        var mirror = new Recorder(_ => new HttpResponseMessage(HttpStatusCode.OK));
        var state = new RelayFallbackState();
        using var client = new HttpClient(new AgentCredentialAwareRelayHandler(primary, mirror, state));

        using var response = await client.SendAsync(Authenticated(Primary + "/me"));

        // The 503 is a real answer from the primary and is passed back unchanged; the mirror stays
        // untouched and no window opens.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        Assert.Empty(mirror.Seen);
        Assert.False(state.IsActive(TimeProvider.System));
    }
}
