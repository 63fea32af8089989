using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

/// <summary>Incoming transfers waiting on the user: single files, batch items, and ones the relay refused.</summary>
public partial class MainWindow
{
    private readonly IncomingAttentionSet _manualIncomingAttention = new();
    private readonly IncomingAttentionSet _batchIncomingAttention = new();
    private readonly IncomingAttentionSet _stuckIncomingAttention = new();

    // Receipts of files received under the current and earlier identities.
    private readonly ReceivedTransferStore _receivedStore = new();
}
