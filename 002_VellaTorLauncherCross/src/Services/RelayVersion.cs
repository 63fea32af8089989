using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The relay's GET /version answer: its version and the capabilities it advertises.</summary>
internal sealed record RelayVersion(string Version, IReadOnlyList<string> Capabilities)
{
    private sealed record VersionDto(string? Version, List<string>? Capabilities);

    public bool Advertises(string capability) => Capabilities.Contains(capability, StringComparer.Ordinal);

    /// <summary>Null when the relay cannot be reached or its answer is not a version; cancellation propagates.</summary>
    public static async Task<RelayVersion?> ProbeAsync(HttpClient http, string serverUrl, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await http.GetAsync(serverUrl.TrimEnd('/') + "/version", cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return null;
            var dto = await response.Content.ReadFromJsonAsync<VersionDto>(cancellationToken).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(dto?.Version) ? null : new RelayVersion(dto.Version, dto.Capabilities ?? []);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or NotSupportedException
                                   || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }
}
