using System.Collections.ObjectModel;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

// Folder contacts and transfer-source refresh passes.
public partial class MainWindow
{
    private const string ContactsLoadFailedTelemetryMessage = "Folder contacts could not be loaded";

    // One contacts roster refresh at a time.
    private readonly SemaphoreSlim _contactsRefreshGate = new(1, 1);
    private readonly ObservableCollection<PendingInviteViewModel> _pendingInviteViewModels = new();
    private readonly RelayUsageRefreshGenerationGate _transfersRefreshGeneration = new();
    private readonly object _allTransferSourcesRefreshGate = new();

    /// <summary>One pass over the manual, clipboard and share-link sources.</summary>
    private Task RefreshTransfersPassAsync() => RefreshTransfersAsync(explicitRefresh: false);
}
