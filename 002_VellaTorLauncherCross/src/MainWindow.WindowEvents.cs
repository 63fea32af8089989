using System.Net.NetworkInformation;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

// The window's own subscriptions and timers: the uploads-held banner, sent-file presence, the relay heartbeat,
// the presence clock's look at the health dot and network changes (the close and detach paths undo them:
// MainWindow.AgentStartAndWindowLifecycle.cs, MainWindow.TimingsAndEventHandlers.cs), and the folder detail's entry to the folder's file events.
public partial class MainWindow
{
    private void WireWindowEvents()
    {
        UploadLedgerStartup.Changed += OnUploadsHeldChanged;
        DetachedFromVisualTree += OnUploadsHeldDetached;
        Loc.Instance.CultureChanged += RefreshUploadsHeldBanner;
        DetachedFromVisualTree += OnUploadsHeldBannerDetached;
        LocalPathPresenceCache.Shared.AnswerChanged += OnSentFilePresenceChanged;
        DetachedFromVisualTree += OnSentFilePresenceDetached;
        _presenceClock.Tick += OnPresenceObservationClockElapsed;
        _relayHealthTimer.Start();
        _networkAddressChangedHandler = OnNetworkConnectivityAvailable;
        NetworkChange.NetworkAddressChanged += _networkAddressChangedHandler;
        FileEventsList.ItemTemplate = new FuncDataTemplate<FolderFileEventViewModel>((_, _) => BuildFolderFileEventRow());
    }

    private void FolderDetailFileEventsClicked(object? sender, RoutedEventArgs e)
    {
        var folderId = _folderDetailOpenFolderId;
        if (string.IsNullOrWhiteSpace(folderId)) return;
        // The detail overlay stacks above the file-events overlay, so it closes first.
        CloseFolderDetailClicked(sender, e);
        _ = OpenFileEventsOverlayAsync(folderId);
    }
}
