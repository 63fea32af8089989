namespace VellaTor.Launcher.Cross.Services;

/// <summary>Links from upgrade moments to the product site's pricing and waitlist pages.</summary>
internal static class UpgradeLinks
{
    /// <summary>The pricing page, tagged with the moment that led there; a blank base means the public site.</summary>
    internal static string BuildPricingUrl(string baseUrl, string? moment) =>
        Build(baseUrl, "pricing", ("moment", moment));

    /// <summary>The waitlist page for one plan, tagged with the moment.</summary>
    internal static string BuildWaitlistUrl(string baseUrl, string? moment, string plan) =>
        Build(baseUrl, "waitlist", ("plan", plan), ("moment", moment));

    private static string Build(string baseUrl, string page, params (string Name, string? Value)[] query)
    {
        var site = string.IsNullOrWhiteSpace(baseUrl) ? UpdateDownloadUrlResolver.PublicSite : baseUrl.Trim().TrimEnd('/');
        var parts = query.Where(q => !string.IsNullOrWhiteSpace(q.Value))
            .Select(q => q.Name + "=" + Uri.EscapeDataString(q.Value!.Trim()));
        var joined = string.Join("&", parts);
        return site + "/" + page + (joined.Length == 0 ? string.Empty : "?" + joined);
    }
}
