using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    // Owed delivery acks, replayed before each incoming poll.
    private readonly ReceivedTransferAckReplay _receivedAckReplay = new();
}
