using System;
using System.Linq;
using System.Web;
using VellaTor.Core.Auth;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Reads what is pasted into (or opened by) the sign-in flow: an auth link
/// (<c>pelverel://auth?authId=..&amp;secret=..[&amp;intent=..]</c>, the vellator:// scheme or an https
/// page ending in /auth) or a bare e-mail code of 6 to 8 digits.
/// </summary>
internal static class AuthLinkParser
{
    /// <summary>The intent a link carries when it names none: the e-mail sign-in link.</summary>
    public const string DefaultIntent = "link";

    private const int MinCodeDigits = 6;
    private const int MaxCodeDigits = 8;

    public static bool TryParse(string? raw, out string authId, out string secret) =>
        TryParse(raw, out authId, out secret, out _);

    public static bool TryParse(string? raw, out string authId, out string secret, out string intent)
    {
        authId = secret = string.Empty;
        intent = DefaultIntent;
        var text = raw?.Trim();
        if (string.IsNullOrEmpty(text) || !Uri.TryCreate(text, UriKind.Absolute, out var uri)) return false;
        var isAppLink = (uri.Scheme is "pelverel" or "vellator")
            && string.Equals(uri.Host, "auth", StringComparison.OrdinalIgnoreCase);
        var isWebLink = (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            && uri.AbsolutePath.TrimEnd('/').EndsWith("/auth", StringComparison.OrdinalIgnoreCase);
        if (!isAppLink && !isWebLink) return false;
        var query = HttpUtility.ParseQueryString(uri.Query);
        var id = query["authId"]?.Trim();
        var key = query["secret"]?.Trim();
        // Both halves are needed: the id alone cannot sign in.
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(key)) return false;
        authId = id;
        secret = key;
        if (query["intent"]?.Trim() is { Length: > 0 } named) intent = named;
        return true;
    }

    /// <summary>An auth link fills the id and secret; a code fills the digits (spaces and dashes dropped).</summary>
    public static PastedAuthInputKind Classify(string? raw, out string? authId, out string? secret, out string? code)
    {
        authId = secret = code = null;
        if (TryParse(raw, out var id, out var key))
        {
            authId = id;
            secret = key;
            return PastedAuthInputKind.AuthLink;
        }
        var text = (raw ?? string.Empty).Trim();
        if (text.Length == 0 || !text.All(c => char.IsAsciiDigit(c) || c is ' ' or '-')) return PastedAuthInputKind.Unknown;
        var digits = new string(text.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length is < MinCodeDigits or > MaxCodeDigits) return PastedAuthInputKind.Unknown;
        code = digits;
        return PastedAuthInputKind.Code;
    }
}
