/*
 * Fetches the file-event list for one folder from a relay server's API without ever throwing to
 * the caller. Blank inputs, 404, 401/403, other non-success statuses and exceptions all produce an
 * empty list, with an optional log callback saying why. GetAsync resolves the API base URL, sends
 * the token as a header, and asks GetExpectedAccessStatusLog about auth-related statuses before
 * the generic failure check.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core;

namespace VellaTor.Launcher.Cross.Services;

public static class FolderFileEventsClient
{
    /// <summary>
    /// Case-insensitive matching lets camelCase response property names bind to the response type's
    /// members.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static async Task<IReadOnlyList<FolderFileEvent>> GetAsync(
        string serverUrl, string token, string folderId,
        Action<string>? log = null, CancellationToken ct = default)
    {
        // Any blank argument short-circuits before a client is created or a request is sent.
        if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(folderId))
            return Array.Empty<FolderFileEvent>();
        try
        {
            // ClientVersionInfo, not a new HttpClient: the sync runtime's reachability probing
            // uses HttpClient concurrently, and concurrent first-constructions abort the host in
            // the packaged build.
            using var http = ClientVersionInfo.CreateGuardedClient();
            http.Timeout = TimeSpan.FromSeconds(10);
            http.DefaultRequestHeaders.Add("X-Api-Token", token);
            var baseUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl.TrimEnd('/'));
            // Escaping keeps the folder id inside a single path segment; for example "a/b" becomes
            // "a%2Fb".
            var url = $"{baseUrl}/folders/{Uri.EscapeDataString(folderId)}/file-events";
            var response = await http.GetAsync(url, ct);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                log?.Invoke($"[fileevents] folder {folderId} not found (404) — returning empty");
                return Array.Empty<FolderFileEvent>();
            }
            // 401 and 403 are treated as expected states and logged with user-facing wording
            // instead of a raw status code.
            if (GetExpectedAccessStatusLog(response.StatusCode) is { } expectedAccessLog)
            {
                log?.Invoke(expectedAccessLog);
                return Array.Empty<FolderFileEvent>();
            }
            if (!response.IsSuccessStatusCode)
            {
                log?.Invoke($"[fileevents] HTTP {(int)response.StatusCode} for folder {folderId}");
                return Array.Empty<FolderFileEvent>();
            }
            var payload = await response.Content.ReadFromJsonAsync<FolderFileEventsResponse>(JsonOptions, ct);
            // A JSON null body or a missing Events list falls back to an empty list.
            return payload?.Events ?? Array.Empty<FolderFileEvent>();
        }
        catch (Exception ex)
        {
            // This also catches timeouts and cancellation, so callers get an empty list rather
            // than an exception.
            log?.Invoke($"[fileevents] error for folder {folderId}: {ex.Message}");
            return Array.Empty<FolderFileEvent>();
        }
    }

    /// <summary>
    /// Returns null for every status except 401 and 403, so the caller's pattern match falls
    /// through to the generic check.
    /// </summary>
    internal static string? GetExpectedAccessStatusLog(HttpStatusCode statusCode) => statusCode switch
    {
        HttpStatusCode.Unauthorized => "[fileevents] activity will load after this device signs in again",
        HttpStatusCode.Forbidden => "[fileevents] activity is unavailable because folder access changed",
        _ => null
    };
}
