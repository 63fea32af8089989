using System.Net;
using System.Net.Http;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// Asks the relay whether <paramref name="accessToken"/> is still a live session (GET /me):
    /// 2xx accepted, 401/403 refused, no answer unreachable, anything else unavailable.
    /// </summary>
    private async Task<RelaySessionProbe> ProbeRelaySessionAsync(string relay, string? accessToken)
    {
        if (string.IsNullOrWhiteSpace(accessToken)) return RelaySessionProbe.Refused;
        if (string.IsNullOrWhiteSpace(relay)) return RelaySessionProbe.Unavailable;
        try
        {
            using var client = _auth.BuildBearerClient(accessToken, TimeSpan.FromSeconds(15));
            using var response = await client.GetAsync(relay.TrimEnd('/') + "/me");
            if (response.IsSuccessStatusCode) return RelaySessionProbe.Accepted;
            return response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                ? RelaySessionProbe.Refused
                : RelaySessionProbe.Unavailable;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return RelaySessionProbe.Unreachable;
        }
    }
}
