using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

/// <summary>Window-lifetime holders released when the window closes.</summary>
public partial class MainWindow
{
    private readonly BatchTransferPolling _batchTransferPolling = new();

    // The identity process slot held for this device; none is taken in this build, so it stays empty.
    private IDisposable? _deviceIdentityLease;
}
