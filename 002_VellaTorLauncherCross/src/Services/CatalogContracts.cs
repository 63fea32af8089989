using System.Collections.ObjectModel;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The synced folders the Files and Home pages list.</summary>
public interface IFolderCatalog
{
    ReadOnlyObservableCollection<FolderViewModel> Folders { get; }

    Task AddAsync(string localPath, string? displayName = null);

    Task RemoveAsync(string folderId);

    Task RefreshAsync();
}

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

/// <summary>Transfers queued to other devices: the running ones and the recent finished ones.</summary>
public interface ITransferQueue
{
    ReadOnlyObservableCollection<TransferViewModel> Active { get; }

    ReadOnlyObservableCollection<TransferViewModel> Recent { get; }

    int ActiveCount { get; }

    int RecentCount { get; }

    event EventHandler? CountsChanged;

    Task EnqueueAsync(string deviceId, string filePath);
}
