using System;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    // The Manage relay sheet's rows: this device's live share links.
    private readonly System.Collections.ObjectModel.ObservableCollection<ShareLinkItemViewModel> _manageRelayLinks = new();

    // The manage list shows live links only: not revoked, not expired at `now`, downloads left.
    private static bool IsManageRelayLinkListed(ShareLinkSummary link, DateTimeOffset now) =>
        link.RevokedAtUtc is null
        && link.ExpiresAtUtc > now
        && (link.MaxDownloads is not { } max || link.DownloadCount < max);
}
