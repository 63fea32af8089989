/*
 * Checks that setting presence visibility sends a PUT with the right path, JSON body and bearer
 * token, using a handler that records the request and answers 200 instead of sending it.
 */
using System.Net;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher.Services;

public class AccountNameClientTests
{
    private sealed class Capture : HttpMessageHandler
    {
        public HttpRequestMessage? Request;
        public string? Body;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            Body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
            return new HttpResponseMessage(HttpStatusCode.OK);
        }
    }

    [Fact]
    public async Task PresenceVisibility_PutsTheSwitchWithTheSessionResolvedAtSendTime()
    {
        var handler = new Capture();
        var token = "first";
        // disposeHandler: false keeps the capturing handler usable even if the client made here is
        // disposed.
        var client = new AccountNameClient(
            () => Task.FromResult<string?>(token),
            (t, _) => new HttpClient(handler, disposeHandler: false) { DefaultRequestHeaders = { Authorization = new("Bearer", t) } });
        // The token changes after construction, and the request must carry current, which proves
        // the token is fetched when sending rather than when the client is built.
        token = "current";

        var result = await client.SetPresenceVisibilityAsync("http://127.0.0.1:5000/", sharePresence: false);

        Assert.Equal(NameChangeOutcome.Ok, result.Outcome);
        Assert.Equal(HttpMethod.Put, handler.Request!.Method);
        Assert.Equal("/me/contacts/presence-visibility", handler.Request.RequestUri!.AbsolutePath);
        Assert.Equal("current", handler.Request.Headers.Authorization!.Parameter);
        Assert.Equal("{\"sharePresence\":false}", handler.Body);
    }
}
