/*
 * Connects the home screen to the clipboard sync, folder runner, device and folder catalogs and
 * stored UI state. The constructor copies each service's current state into observable fields and
 * then follows the services' StateChanged events, while the commands only forward to the runner.
 * Changes made from the view flow back to the services through the partial On…Changed hooks.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.ViewModels;

public partial class HomeViewModel : ObservableObject
{
    private readonly IClipboardSync _clipboard;
    private readonly IFolderRunner _runner;
    private readonly IDeviceCatalog _devices;
    private readonly IFolderCatalog _folders;
    private readonly IUiStateService _uiState;

    [ObservableProperty] private bool _clipboardEnabled;
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private bool _isTesting;

    public ReadOnlyObservableCollection<DeviceViewModel> Peers => _devices.Devices;
    public ReadOnlyObservableCollection<FolderViewModel> Folders => _folders.Folders;

    // Parameterless ctor for Avalonia XAML designer-time instantiation; resolves the services through ServiceLocator.
    public HomeViewModel()
        : this(
            ServiceLocator.Get<IClipboardSync>(),
            ServiceLocator.Get<IFolderRunner>(),
            ServiceLocator.Get<IDeviceCatalog>(),
            ServiceLocator.Get<IFolderCatalog>(),
            ServiceLocator.Get<IUiStateService>())
    {
    }

    /// <summary>
    /// This true default is replaced by the stored UI state in the full constructor.
    /// </summary>
    [ObservableProperty] private bool _logsExpanded = true;

    public HomeViewModel(
        IClipboardSync clipboard,
        IFolderRunner runner,
        IDeviceCatalog devices,
        IFolderCatalog folders,
        IUiStateService uiState)
    {
        _clipboard = clipboard;
        _runner = runner;
        _devices = devices;
        _folders = folders;
        _uiState = uiState;
        // Backing fields are set directly so the generated change hooks do not run here, meaning
        // construction never calls Enable, Disable or SaveAsync.
        _clipboardEnabled = _clipboard.IsEnabled;
        _isRunning = _runner.IsRunning;
        _isTesting = _runner.IsTesting;
        _logsExpanded = _uiState.LogsExpanded;

        _clipboard.StateChanged += (_, _) => ClipboardEnabled = _clipboard.IsEnabled;
        _runner.StateChanged += (_, _) =>
        {
            IsRunning = _runner.IsRunning;
            IsTesting = _runner.IsTesting;
        };
    }

    [RelayCommand]
    public Task Start() => _runner.StartAsync();

    [RelayCommand]
    public Task Stop() => _runner.StopAsync();

    [RelayCommand]
    public Task RunTest() => _runner.RunTestAsync();

    [RelayCommand]
    public Task CancelTest() => _runner.CancelTestAsync();

    partial void OnClipboardEnabledChanged(bool value)
    {
        // Comparing with the service's state first means the update coming back through
        // StateChanged finds nothing to do, so the two sides do not call each other in a loop.
        if (value && !_clipboard.IsEnabled)
        {
            _clipboard.Enable();
        }
        else if (!value && _clipboard.IsEnabled)
        {
            _clipboard.Disable();
        }
    }

    partial void OnLogsExpandedChanged(bool value)
    {
        // Returns early when the stored value already matches, so only real changes are written
        // and saved.
        if (_uiState.LogsExpanded == value)
        {
            return;
        }
        _uiState.LogsExpanded = value;
        _uiState.SaveAsync();
    }
}
