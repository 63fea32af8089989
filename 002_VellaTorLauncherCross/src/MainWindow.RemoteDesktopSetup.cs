using VellaTor.Launcher.Cross.Services.RemoteDesktop;

namespace VellaTor.Launcher.Cross;

// This installation's managed Remote Desktop setup and the protected store of its password.
public partial class MainWindow
{
    private RemoteDesktopCredentialStore? _managedRemoteDesktopCredentials;
    private RemoteDesktopBackendConfigurationService? _managedRemoteDesktopSetup;
}
