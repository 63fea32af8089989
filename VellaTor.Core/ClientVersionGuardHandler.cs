using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Core;

/// <summary>
/// Stamps the client version on each request and turns a relay's 426 (Upgrade Required) answer into
/// a client block for that relay.
/// </summary>
public sealed class ClientVersionGuardHandler : DelegatingHandler
{
    public ClientVersionGuardHandler(HttpMessageHandler innerHandler) : base(innerHandler) { }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        ClientVersionInfo.Stamp(request);
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.UpgradeRequired && request.RequestUri is { IsAbsoluteUri: true } uri)
        {
            var refusal = await ReadRefusalAsync(response, cancellationToken).ConfigureAwait(false);
            ClientBlockState.Instance.MarkBlocked(refusal.MinVersion, refusal.DownloadUrl, refusal.Message ?? string.Empty, true,
                new Uri(uri.GetLeftPart(UriPartial.Authority)));
        }
        return response;
    }

    private sealed record Refusal(string? MinVersion, string? DownloadUrl, string? Message);

    private static async Task<Refusal> ReadRefusalAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            await response.Content.LoadIntoBufferAsync(cancellationToken).ConfigureAwait(false);
            return await response.Content.ReadFromJsonAsync<Refusal>(new JsonSerializerOptions(JsonSerializerDefaults.Web), cancellationToken).ConfigureAwait(false)
                ?? new Refusal(null, null, null);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or HttpRequestException or InvalidOperationException)
        {
            return new Refusal(null, null, null);
        }
    }

    /// <summary>
    /// Asks the relay (GET /version with this build's version) whether it still refuses this build:
    /// null when it did not answer, false when it refused with 426, true otherwise.
    /// </summary>
    public static async Task<bool?> ReadCompatibilityAsync(Uri relay, CancellationToken cancellationToken)
    {
        try
        {
            using var client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
            ClientVersionInfo.Stamp(client);
            using var response = await client.GetAsync(new Uri(relay, "/version"), cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.UpgradeRequired) return false;
            return response.IsSuccessStatusCode ? true : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Re-checks a recorded block against its relay; clears it when the relay now accepts this
    /// build. True while the block stands (also when the relay gave no answer).
    /// </summary>
    public static async Task<bool> RevalidateBlockAsync(string serverUrl, ClientBlockState state, CancellationToken cancellationToken)
    {
        var relay = state.BlockedRelay;
        if (relay is null && !Uri.TryCreate(serverUrl, UriKind.Absolute, out relay)) return state.IsBlocked;
        var compatible = await ReadCompatibilityAsync(relay, cancellationToken).ConfigureAwait(false);
        if (compatible == true) state.Clear();
        return state.IsBlocked;
    }
}
