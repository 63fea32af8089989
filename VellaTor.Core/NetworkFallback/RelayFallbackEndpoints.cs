using System.Net.Http;
using System.Net.Sockets;

namespace VellaTor.Core.NetworkFallback;

/// <summary>
/// The official relay and its mirror. Both origins come from the environment
/// (VELLATOR_RELAY_PRIMARY_ORIGIN, VELLATOR_RELAY_MIRROR_ORIGIN); without them no URI is official and
/// nothing fails over.
/// </summary>
public static class RelayFallbackEndpoints
{
    public const string PrimaryOriginVariable = "VELLATOR_RELAY_PRIMARY_ORIGIN";
    public const string MirrorOriginVariable = "VELLATOR_RELAY_MIRROR_ORIGIN";

    private static Uri? Origin(string variable) =>
        Uri.TryCreate(Environment.GetEnvironmentVariable(variable)?.Trim(), UriKind.Absolute, out var uri)
            && uri.Scheme is "https" or "http"
            ? new Uri(uri.GetLeftPart(UriPartial.Authority))
            : null;

    private static bool SameOrigin(Uri? uri, Uri? origin) =>
        uri is { IsAbsoluteUri: true } && origin is not null
        && string.Equals(uri.Scheme, origin.Scheme, StringComparison.OrdinalIgnoreCase)
        && string.Equals(uri.IdnHost, origin.IdnHost, StringComparison.OrdinalIgnoreCase)
        && uri.Port == origin.Port;

    public static bool IsPrimaryOfficialRelayUri(Uri? uri) => SameOrigin(uri, Origin(PrimaryOriginVariable));

    /// <summary>True for a URI on the mirror origin (where sync traffic goes while failed over).</summary>
    public static bool IsSyncFallbackUri(Uri? uri) => SameOrigin(uri, Origin(MirrorOriginVariable));

    public static bool IsOfficialRelayPeerUri(Uri? uri) => IsPrimaryOfficialRelayUri(uri) || IsSyncFallbackUri(uri);

    /// <summary>The same path and query on the mirror; URIs off the primary origin come back unchanged.</summary>
    public static Uri RewriteToFallback(Uri uri) => Rebase(uri, Origin(PrimaryOriginVariable), Origin(MirrorOriginVariable));

    /// <summary>The same path and query on the primary origin; URIs off the mirror come back unchanged.</summary>
    public static Uri RewriteToPrimaryOrigin(Uri uri) => Rebase(uri, Origin(MirrorOriginVariable), Origin(PrimaryOriginVariable));

    private static Uri Rebase(Uri uri, Uri? from, Uri? to)
    {
        if (to is null || !SameOrigin(uri, from)) return uri;
        return new UriBuilder(uri) { Scheme = to.Scheme, Host = to.Host, Port = to.Port }.Uri;
    }

    /// <summary>The primary API base for a server URL, so a mirror URL and its primary name one account.</summary>
    public static string ResolvePrimaryApiBaseUrl(string serverUrl) =>
        Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri) && IsSyncFallbackUri(uri)
            ? RewriteToPrimaryOrigin(uri).ToString().TrimEnd('/')
            : serverUrl.TrimEnd('/');

    /// <summary>
    /// True when two server URLs name the same relay: equal origin and path (ignoring case of the
    /// host and a trailing slash), with the mirror counted as its primary.
    /// </summary>
    public static bool AreSameRelayEndpoint(string? first, string? second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second)) return false;
        if (!Uri.TryCreate(ResolvePrimaryApiBaseUrl(first.Trim()), UriKind.Absolute, out var a)
            || !Uri.TryCreate(ResolvePrimaryApiBaseUrl(second.Trim()), UriKind.Absolute, out var b))
            return string.Equals(first.Trim().TrimEnd('/'), second.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        return SameOrigin(a, b)
            && string.Equals(a.AbsolutePath.TrimEnd('/'), b.AbsolutePath.TrimEnd('/'), StringComparison.Ordinal);
    }

    /// <summary>Failures of the transport itself (no HTTP answer): worth replaying on the mirror.</summary>
    public static bool IsTransientFailure(Exception exception) => exception switch
    {
        HttpRequestException { StatusCode: null } => true,
        SocketException or TimeoutException => true,
        TaskCanceledException { InnerException: TimeoutException } => true,
        IOException io => io.InnerException is SocketException or null,
        _ => false,
    };
}
