using System.Net;

namespace VellaTor.Core;

/// <summary>How to read the relay's answer to a session refresh.</summary>
public static class RelayRefreshAnswer
{
    /// <summary>
    /// True when the relay refused the refresh itself (the session is gone: bad, expired, revoked
    /// or unknown refresh token), as opposed to a passing failure (429, 5xx) worth retrying.
    /// </summary>
    public static bool IsRelayRefusal(HttpStatusCode status, string? errorCode, string? body)
    {
        if (status is HttpStatusCode.TooManyRequests || (int)status >= 500) return false;
        if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Gone)
            return true;
        if (status != HttpStatusCode.BadRequest) return false;
        // A 400 refuses the session only when it names the refresh grant; other 400s are malformed requests.
        var text = errorCode ?? body ?? string.Empty;
        return text.Contains("invalid_grant", StringComparison.OrdinalIgnoreCase)
            || text.Contains("refresh_token", StringComparison.OrdinalIgnoreCase)
            || text.Contains("revoked", StringComparison.OrdinalIgnoreCase)
            || text.Contains("expired", StringComparison.OrdinalIgnoreCase);
    }
}
