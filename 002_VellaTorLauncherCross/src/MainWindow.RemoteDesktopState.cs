using VellaTor.Core.RemoteAccess;
using VellaTor.Launcher.Cross.Services.RemoteDesktop;

namespace VellaTor.Launcher.Cross;

/// <summary>State of the managed remote desktop panel for the selected target device.</summary>
public partial class MainWindow
{
    // What the selected target reports it can do; null until read or after the target changes.
    private RemoteDesktopCapability? _managedRemoteDesktopTargetCapability;

    // This device's own remote desktop target (forward tunnel), while enabled.
    private RemoteDesktopTargetService? _managedRemoteDesktopTarget;
}
