using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>How far the listed share links' URLs and owner copies agree, for the share-link log line.</summary>
internal static class ShareLinkUrlDiagnostics
{
    /// <summary>
    /// Counts, led by a space so they append to the list counts: owner copies sent, links this
    /// device can open, live links without a URL, and owner copies missed by cause.
    /// </summary>
    public static string Describe<TCopy>(
        IReadOnlyList<ShareLinkSummary> links,
        IReadOnlyDictionary<string, TCopy>? ownerCopies,
        DateTimeOffset now,
        bool ownAppSendable,
        IReadOnlyDictionary<string, ShareLinkOwnerCopyMiss> misses)
    {
        var live = links.Where(link => link.RevokedAtUtc is null && link.ExpiresAtUtc > now).ToArray();
        var copies = ownerCopies?.Count ?? 0;
        var resolved = links.Count(link => link.OwnerCopy is not null);
        var noUrl = live.Count(link => string.IsNullOrWhiteSpace(link.Url) && string.IsNullOrWhiteSpace(link.OwnerCopy?.Url));
        var missText = string.Join(',', misses.Values.GroupBy(miss => miss).OrderBy(group => group.Key)
            .Select(group => group.Key.ToString().ToLowerInvariant() + ":" + group.Count()));
        return $" live={live.Length} copies={copies} resolved={resolved} nourl={noUrl} sendable={(ownAppSendable ? 1 : 0)}"
            + (missText.Length == 0 ? string.Empty : " misses=" + missText);
    }

    /// <summary>Logs each live link created here whose owner copy was sent but could not be read.</summary>
    public static void ReportUnreadable<TCopy>(
        IReadOnlyList<ShareLinkSummary> links,
        IReadOnlyDictionary<string, TCopy>? ownerCopies,
        DateTimeOffset now,
        bool ownAppSendable,
        IReadOnlyDictionary<string, ShareLinkOwnerCopyMiss> misses)
    {
        foreach (var link in links)
        {
            if (link.RevokedAtUtc is not null || link.ExpiresAtUtc <= now || !link.CreatorEntry)
                continue;
            if (ownerCopies?.ContainsKey(link.Id) != true || !misses.TryGetValue(link.Id, out var miss))
                continue;
            DiagLog.Step("SHARELINK", $"owner-copy unreadable link={link.Id} cause={miss.ToString().ToLowerInvariant()} sendable={ownAppSendable}");
        }
    }
}
