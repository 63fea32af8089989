/*
 * Exposes the device catalog's live Devices collection and forwards refresh to it. The
 * parameterless constructor resolves the catalog through ServiceLocator.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.ViewModels;

public partial class DevicesViewModel : ObservableObject
{
    private readonly IDeviceCatalog _catalog;
    public ReadOnlyObservableCollection<DeviceViewModel> Devices => _catalog.Devices;

    public DevicesViewModel() : this(ServiceLocator.Get<IDeviceCatalog>()) { }
    public DevicesViewModel(IDeviceCatalog catalog) => _catalog = catalog;

    /// <summary>
    /// Returns the catalog's task, so the generated async command tracks when the refresh finishes.
    /// </summary>
    [RelayCommand]
    public Task Refresh() => _catalog.RefreshAsync();
}
