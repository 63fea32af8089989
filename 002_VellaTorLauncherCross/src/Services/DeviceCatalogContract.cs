using System.Collections.ObjectModel;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>This account's devices, for the Devices, Send and Home pages.</summary>
public interface IDeviceCatalog
{
    ReadOnlyObservableCollection<DeviceViewModel> Devices { get; }

    Task RefreshAsync();
}

/// <summary>Start/stop of sync and the connection self-test, as the Home page drives them.</summary>
public interface IFolderRunner
{
    bool IsRunning { get; }

    bool IsTesting { get; }

    event EventHandler? StateChanged;

    Task StartAsync();

    Task StopAsync();

    Task RunTestAsync();

    Task CancelTestAsync();
}
