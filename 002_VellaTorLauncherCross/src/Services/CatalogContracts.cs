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

/// <summary>Transfers queued to other devices: the running ones and the recent finished ones.</summary>
public interface ITransferQueue
{
    ReadOnlyObservableCollection<TransferViewModel> Active { get; }

    ReadOnlyObservableCollection<TransferViewModel> Recent { get; }

    int ActiveCount { get; }

    int RecentCount { get; }

    event EventHandler? CountsChanged;

    Task EnqueueAsync(string deviceId, string filePath);

    /// <summary>Drops the running and recent transfers of the account that was signed out.</summary>
    void ResetForAccountChange();
}
