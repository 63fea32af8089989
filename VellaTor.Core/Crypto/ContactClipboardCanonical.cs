using System.Globalization;

namespace VellaTor.Core.Crypto;

/// <summary>Canonical forms that contact-clipboard records and signatures are bound to.</summary>
public static class ContactClipboardCanonical
{
    /// <summary>
    /// A relay origin as "scheme://host[:port]": lower-case, default port dropped, no path. Only
    /// https is accepted, and http for a loopback relay; anything else (user info, query, fragment,
    /// a path below the origin) throws <see cref="FormatException"/>.
    /// </summary>
    public static string NormalizeRelayOrigin(string relay)
    {
        if (!Uri.TryCreate(relay?.Trim(), UriKind.Absolute, out var uri))
            throw new FormatException("The relay origin is not an absolute URL.");
        var https = uri.Scheme == Uri.UriSchemeHttps;
        if (!https && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            throw new FormatException("The relay origin must use https (http only on loopback).");
        if (uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.AbsolutePath != "/")
            throw new FormatException("The relay origin must be a bare scheme, host and port.");
        var host = uri.IdnHost.ToLowerInvariant();
        if (uri.HostNameType == UriHostNameType.IPv6) host = "[" + host.Trim('[', ']') + "]";
        return uri.IsDefaultPort
            ? uri.Scheme + "://" + host
            : uri.Scheme + "://" + host + ":" + uri.Port.ToString(CultureInfo.InvariantCulture);
    }
}
