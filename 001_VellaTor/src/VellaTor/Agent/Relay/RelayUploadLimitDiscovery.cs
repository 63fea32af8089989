using System.Collections.Concurrent;
using System.Text.Json;
using VellaTor.Core.Transfers;

namespace VellaTor.Agent;

/// <summary>
/// What a relay says of itself on <c>GET /version</c>: its capability names, and a
/// <c>maxUploadBytes</c> when it states one (learned into <see cref="RelayTransferLimits"/>).
/// Asked once per relay in the background; until it answers nothing is assumed.
/// </summary>
internal static class RelayUploadLimitDiscovery
{
    private static readonly HttpClient Http = new(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };

    private static readonly ConcurrentDictionary<string, Task<IReadOnlySet<string>>> Answers = new();

    private static string RelayKey(string? relayBaseUrl)
        => string.IsNullOrWhiteSpace(relayBaseUrl) ? string.Empty : relayBaseUrl.Trim().TrimEnd('/').ToLowerInvariant();

    /// <summary>The relay's advertised capabilities once it answered; null while asking (or when the URL is unusable).</summary>
    internal static IReadOnlySet<string>? Capabilities(string serverUrl)
    {
        if (!Uri.TryCreate(serverUrl?.Trim(), UriKind.Absolute, out var relay))
            return null;
        var answer = Answers.GetOrAdd(RelayKey(serverUrl), _ => Task.Run(() => AskAsync(relay, serverUrl!)));
        return answer.IsCompletedSuccessfully ? answer.Result : null;
    }

    /// <summary>Drops what the relay said so the next question asks it again.</summary>
    internal static void Forget(string? relayBaseUrl) => Answers.TryRemove(RelayKey(relayBaseUrl), out _);

    private static async Task<IReadOnlySet<string>> AskAsync(Uri relay, string serverUrl)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var response = await Http.GetAsync(new Uri(relay, "/version")).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return names;
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            RelayTransferLimits.LearnFromRelayResponse(body, serverUrl);
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("capabilities", out var list)
                && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in list.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.String)
                        names.Add(item.GetString()!);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException)
        {
            // An unreachable or unreadable relay advertises nothing; Forget lets a later question retry.
        }
        return names;
    }
}
