using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

// Clipboard sharing rows per peer device and the writes of their on/off flags.
public partial class MainWindow
{
    private readonly ObservableCollection<ClipboardDeviceViewModel> _clipboardDevices = new();
    private readonly ClipboardFlagWriteCoordinator _clipboardFlagWrites = new();

    // One write at a time per device, so a device's flag writes reach the server in order.
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _clipboardFlagWriteGates = new(StringComparer.OrdinalIgnoreCase);

    // Set once the "requester revoked" notice went out in this process.
    private int _revokedRequesterReported;
}
