using System.Threading;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Share-link, drop and upload state of the drag-and-drop paths.
public partial class MainWindow
{
    // True while the revoke confirmation is open, so a second one cannot stack.
    private bool _shareLinkRevokeConfirmationOpen;

    // True while a send confirmation runs.
    private bool _sendConfirmationInFlight;

    // True while the folder share settings are shown.
    private bool _folderShareSettingsOpen;

    // The inbox entry the send panel works on.
    private string? _selectedInboxAlias;

    // Cancelled when the folder-share lifecycle ends; revoke work checks it around every step.
    private CancellationTokenSource _folderShareLifecycleCancellation = new();

    // The newest transfer's cancellation; replacing it cancels the previous one.
    private CancellationTokenSource? _transferCancellation;
    private CancellationTokenSource? _fileTransferCancellation;

    // The collection store of the running single-link upload.
    private SingleTransferCollection? _singleTransferCollection;
}
