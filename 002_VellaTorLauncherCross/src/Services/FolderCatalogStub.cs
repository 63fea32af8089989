using System.Collections.Generic;
using System.Threading.Tasks;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Placeholder folder catalog. The Files page consumes the <see cref="IFolderCatalog"/>
/// contract, so swapping the registration is the only change needed to use a real catalog.
/// </summary>
public sealed class FolderCatalogStub : IFolderCatalog
{
    /// <summary>
    /// Folders wraps this collection, so consumers see every Sync but cannot change the list
    /// themselves.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<FolderViewModel> _folders = new();

    public FolderCatalogStub()
    {
        Folders = new System.Collections.ObjectModel.ReadOnlyObservableCollection<FolderViewModel>(_folders);
    }

    public System.Collections.ObjectModel.ReadOnlyObservableCollection<FolderViewModel> Folders { get; }

    public void Sync(IEnumerable<FolderViewModel> snapshot)
    {
        // Sync replaces the whole list: one reset, then one add per snapshot item, in snapshot
        // order.
        _folders.Clear();
        foreach (var item in snapshot)
            _folders.Add(item);
    }

    /// <summary>
    /// Add, remove and refresh do nothing and complete at once.
    /// </summary>
    public Task AddAsync(string localPath, string? displayName = null) => Task.CompletedTask;

    public Task RemoveAsync(string folderId) => Task.CompletedTask;

    public Task RefreshAsync() => Task.CompletedTask;
}
