using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    // The incoming poll is the Received manual-transfer source in the key-store unavailable set.
    private static readonly string IncomingPollKeyStoreSource = ManualTransferPollSource.Received.ToString();
}
