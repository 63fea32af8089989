using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    // The Manage relay sheet's rows: this device's live share links.
    private readonly System.Collections.ObjectModel.ObservableCollection<ShareLinkItemViewModel> _manageRelayLinks = new();

    /// <summary>The sheet's list: one XamlClosure_18.Build_1 row per link; its Revoke reaches this window as the template's root object.</summary>
    private void WireManageRelayLinksList()
    {
        ManageRelayLinksList.ItemTemplate = new FuncDataTemplate<ShareLinkItemViewModel>((_, _) => (Control)XamlClosure_18.Build_1(new RowServices(this)));
        ManageRelayLinksList.ItemsSource = _manageRelayLinks;
    }

    private sealed class RowServices(MainWindow window) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => window;
        public object IntermediateRootObject => window;
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }

    // The manage list shows live links only: not revoked, not expired at `now`, downloads left.
    private static bool IsManageRelayLinkListed(ShareLinkSummary link, DateTimeOffset now) =>
        link.RevokedAtUtc is null
        && link.ExpiresAtUtc > now
        && (link.MaxDownloads is not { } max || link.DownloadCount < max);
}
