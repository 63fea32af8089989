namespace VellaTor.Launcher.Cross.Services;

/// <summary>The relay's answer to GET /share-links: this device's share links, and the sealed owner copies by link id.</summary>
internal sealed record ShareLinksResponse(
    IReadOnlyList<ShareLinkSummary>? Links,
    IReadOnlyDictionary<string, VellaTor.Core.Transfers.ShareLinkOwnerCopy>? OwnerCopies = null);
