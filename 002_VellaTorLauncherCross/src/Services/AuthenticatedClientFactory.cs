using System.Net.Http.Headers;
using VellaTor.Core;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Relay clients that carry a bearer token.</summary>
internal static class AuthenticatedClientFactory
{
    /// <summary>A pooled client without redirects, so the bearer never follows a 3xx to another host.</summary>
    public static HttpClient CreateNoRedirect(TimeSpan timeout, string bearer)
    {
        var client = ClientVersionInfo.CreateStrictPooledRelayClient();
        client.Timeout = timeout;
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        return client;
    }
}
