using VellaTor.Core.NetworkFallback;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The relay's API base for a server URL the user entered: trimmed, without a trailing slash, the
/// mirror named by its primary origin. The API is served at the base itself (/auth/…, /folders…).
/// </summary>
public static class RelayEndpointResolver
{
    public static string ResolveApiBaseUrl(string? serverUrl)
        => string.IsNullOrWhiteSpace(serverUrl)
            ? string.Empty
            : RelayFallbackEndpoints.ResolvePrimaryApiBaseUrl(serverUrl.Trim()).TrimEnd('/');

    /// <summary>The API base, then the mirror's, when the relay is the official one and a mirror is configured.</summary>
    public static IReadOnlyList<string> GetApiCandidates(string? serverUrl)
    {
        var primary = ResolveApiBaseUrl(serverUrl);
        if (primary.Length == 0) return [];
        if (Uri.TryCreate(primary, UriKind.Absolute, out var uri) && RelayFallbackEndpoints.IsPrimaryOfficialRelayUri(uri))
        {
            var mirror = RelayFallbackEndpoints.RewriteToFallback(uri).ToString().TrimEnd('/');
            if (!string.Equals(mirror, primary, StringComparison.OrdinalIgnoreCase)) return [primary, mirror];
        }
        return [primary];
    }

    /// <summary>The relay's capability document (GET {base}/version), when the server URL is an absolute http(s) URL.</summary>
    public static bool TryCreateCapabilityUri(string? serverUrl, out Uri? versionUri)
    {
        versionUri = null;
        var apiBase = ResolveApiBaseUrl(serverUrl);
        if (!Uri.TryCreate(apiBase, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) return false;
        versionUri = new Uri(apiBase + "/version");
        return true;
    }
}
