namespace VellaTor.Launcher.Cross.Services;

/// <summary>The relay's answer to GET /share-links: this device's share links.</summary>
internal sealed record ShareLinksResponse(IReadOnlyList<ShareLinkSummary>? Links);
