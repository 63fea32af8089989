using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core.Volume;

namespace VellaTor.Agent;

/// <summary>
/// Lists the folders the daemon may sync (GET /folders, narrowed to one user when a user id is
/// known) from one relay: the configured one, or the server of the volume a selected folder lives on.
/// </summary>
internal sealed class RelayFolderSessionsClient(string serverUrl, HttpClient httpClient, string? userId)
{
    public string ServerUrl => serverUrl;

    public async Task<SelectedFolder[]> ListSessionsAsync(CancellationToken cancellationToken)
    {
        var url = serverUrl.TrimEnd('/') + "/folders" + (string.IsNullOrWhiteSpace(userId) ? "" : "?userId=" + Uri.EscapeDataString(userId));
        using var response = await httpClient.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<SelectedFolder[]>(JsonSerializerOptions.Web, cancellationToken) ?? [];
    }
}
