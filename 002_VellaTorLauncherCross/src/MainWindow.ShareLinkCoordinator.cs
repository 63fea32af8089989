using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// The window's share-link coordinator, created on first use.
public partial class MainWindow
{
    private ShareLinkCoordinator? _shareLinkCoordinatorCore;

    private ShareLinkCoordinator _shareLinkCoordinator =>
        _shareLinkCoordinatorCore ??= new ShareLinkCoordinator(ResolveShareLinkAccountSessionAsync, () => _deviceId);
}
