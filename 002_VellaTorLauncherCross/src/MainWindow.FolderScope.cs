using System.Collections.ObjectModel;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

// The folder scope drawer: its device switches, contact rows and the draft they are saved from.
public partial class MainWindow
{
    private readonly ObservableCollection<FolderDeviceSubViewModel> _scopeDevices = new();
    private readonly ObservableCollection<FolderScopeContactViewModel> _scopeContacts = new();
    private readonly FolderScopeDraft _scopeDraft = new();

    // The drawer widens to fit the share-with-contacts panel beside the device list.
    private const double FolderScopeCardWidth = 460;
    private const double FolderScopeCardWidthWithShare = 760;
}
