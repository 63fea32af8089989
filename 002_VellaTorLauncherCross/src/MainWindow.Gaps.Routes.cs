using Avalonia.Controls;
using VellaTor.Launcher.Cross.Controls;

namespace VellaTor.Launcher.Cross;

// The shell's pages: each rail route gets its view, built with the window so the window's code can wire them.
public partial class MainWindow
{
    internal const string DevicesRoute = "devices";
    internal const string SettingsRoute = "settings";

    private void InitializeShellRoutes()
    {
        _dashboard = new SyncDashboardView();
        _manualSendView = new SendView();
        _transfersView = new TransfersView();
        _folderMembersView = new FolderMembersView();
        _devicesView = new DevicesView();
        _settingsView = new SettingsView();
        var people = BuildContactSurfaces();
        Shell.RegisterRoute(HomeRoute, new Lazy<Control>(_dashboard));
        Shell.RegisterRoute(SendRoute, new Lazy<Control>(_manualSendView));
        Shell.RegisterRoute(TransfersRoute, new Lazy<Control>(_transfersView));
        Shell.RegisterRoute(FolderUpdatesRoute, new Lazy<Control>(_folderMembersView));
        Shell.RegisterRoute(ContactsRoute, new Lazy<Control>(people));
        Shell.RegisterRoute(DevicesRoute, new Lazy<Control>(_devicesView));
        Shell.RegisterRoute(SettingsRoute, new Lazy<Control>(_settingsView));
    }
}
