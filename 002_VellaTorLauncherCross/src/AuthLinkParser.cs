using System.Web;
using VellaTor.Core.Auth;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Reads sign-in links (<c>vellator://auth?authId=…&amp;secret=…[&amp;intent=…]</c>, or the same
/// query on an http(s) link with an <c>/auth</c> path) and tells them apart from the six-digit
/// e-mail code.
/// </summary>
internal static class AuthLinkParser
{
    /// <summary>The intent a link carries when it names none: the e-mail sign-in flow's.</summary>
    public const string DefaultIntent = "link";

    public static bool TryParse(string? raw, out string authId, out string secret) =>
        TryParse(raw, out authId, out secret, out _);

    public static bool TryParse(string? raw, out string authId, out string secret, out string intent)
    {
        authId = secret = string.Empty;
        intent = DefaultIntent;
        var text = raw?.Trim();
        if (string.IsNullOrEmpty(text) || !Uri.TryCreate(text, UriKind.Absolute, out var uri)) return false;
        bool appLink = uri.Scheme.Equals("vellator", StringComparison.OrdinalIgnoreCase)
            && uri.Host.Equals("auth", StringComparison.OrdinalIgnoreCase);
        bool webLink = (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            && uri.AbsolutePath.TrimEnd('/').EndsWith("/auth", StringComparison.OrdinalIgnoreCase);
        if (!appLink && !webLink) return false;
        var query = HttpUtility.ParseQueryString(uri.Query);
        var id = query["authId"]?.Trim();
        var key = query["secret"]?.Trim();
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(key)) return false;
        authId = id;
        secret = key;
        if (query["intent"]?.Trim() is { Length: > 0 } named) intent = named;
        return true;
    }

    /// <summary>A pasted sign-in link, the e-mail code (six ASCII digits, blanks ignored), or neither.</summary>
    public static PastedAuthInputKind Classify(string? raw, out string authId, out string secret, out string candidateCode)
    {
        candidateCode = string.Empty;
        if (TryParse(raw, out authId, out secret)) return PastedAuthInputKind.AuthLink;
        var digits = new string((raw ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (digits.Length == 6 && digits.All(char.IsAsciiDigit))
        {
            candidateCode = digits;
            return PastedAuthInputKind.Code;
        }
        return PastedAuthInputKind.Unknown;
    }
}
