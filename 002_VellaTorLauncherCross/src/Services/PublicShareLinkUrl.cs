namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The public address of a share link: the relay's base, the link token, and the end-to-end key
/// fragment after '#', which browsers never send to the relay.
/// </summary>
internal static class PublicShareLinkUrl
{
    internal static string PublicBaseUrl(string serverUrl) => RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);

    internal static string Format(string serverUrl, string token, string? e2eFragment)
    {
        var url = PublicBaseUrl(serverUrl) + "/s/" + Uri.EscapeDataString(token);
        return string.IsNullOrEmpty(e2eFragment) ? url : url + "#" + e2eFragment.TrimStart('#');
    }
}
