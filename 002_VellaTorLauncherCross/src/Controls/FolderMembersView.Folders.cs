using Avalonia.Controls;

namespace VellaTor.Launcher.Cross.Controls;

// The folder rows the page lists, the filter applied to them, and the header state.
public partial class FolderMembersView
{
    private static readonly string[] FilterKeys = ["All", "NewFiles", "Owned", "Shared", "NeedsAttention"];
    private IReadOnlyList<FolderViewModel> _allFolders = [];
    // Folders named by the last attention jump; kept while the attention chip stays selected.
    private HashSet<string>? _attentionFolderIds;

    /// <summary>Takes the window's folder rows and shows the ones the selected chip lets through.</summary>
    internal void LoadFolders(IEnumerable<FolderViewModel> folders)
    {
        _allFolders = folders.ToList();
        ReapplyFilter();
    }

    /// <summary>Shows the attention chip narrowed to these folders (any folder needing attention also stays).</summary>
    internal void ShowAttentionFolders(IReadOnlyCollection<string> folderIds)
    {
        _attentionFolderIds = folderIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        SetFilterKeyForAttention();
    }

    /// <summary>Re-runs the selected chip over the rows and refreshes counts and empty states.</summary>
    internal void ReapplyFilter()
    {
        if (_filterKey != "NeedsAttention") _attentionFolderIds = null;
        var shown = _allFolders.Where(PassesFilter).ToList();
        this.Get<ItemsControl>("FoldersList").ItemsSource = shown;
        var hasFolders = _allFolders.Count > 0;
        this.Get<Border>("FoldersListCard").IsVisible = shown.Count > 0;
        this.Get<Control>("FoldersEmptyState").IsVisible = !hasFolders;
        this.Get<Border>("FoldersFilterEmpty").IsVisible = hasFolders && shown.Count == 0;
        foreach (var key in FilterKeys.Skip(1))
            this.Get<TextBlock>("FoldersFilterEmpty" + key).IsVisible = hasFolders && shown.Count == 0 && _filterKey == key;
        this.Get<TextBlock>("FoldersUnreadCaption").IsVisible = _filterKey == "NewFiles" && shown.Count > 0;
        RefreshFoldersTitle();
    }

    /// <summary>Header state: per-chip counts, and "mark all read" only while some folder has new files.</summary>
    internal void RefreshFoldersTitle()
    {
        foreach (var key in FilterKeys)
        {
            var count = key == "All" ? _allFolders.Count : _allFolders.Count(folder => MatchesKey(key, folder));
            this.Get<TextBlock>("Filter" + key + "Count").Text = count > 0 ? count.ToString() : string.Empty;
        }
        this.Get<Button>("MarkAllFoldersReadButton").IsVisible = _allFolders.Any(folder => folder.Updates.HasUpdates);
    }

    /// <summary>The add button is off while an add is in progress.</summary>
    internal void SetAddFolderBusy(bool busy) => this.Get<AddFolderMenuButton>("AddFolderButton").IsEnabled = !busy;

    private bool PassesFilter(FolderViewModel folder) =>
        MatchesFilter(folder) || (_attentionFolderIds?.Contains(folder.FolderId) ?? false);

    private static bool MatchesKey(string key, FolderViewModel folder) => key switch
    {
        "Owned" => IsOwnedFolder(folder),
        "Shared" => IsSharedWithMeFolder(folder),
        "NewFiles" => folder.Updates.HasUpdates,
        "NeedsAttention" => NeedsAttention(folder),
        _ => true,
    };

    // Selecting the chip re-runs the filter, which keeps the ids because the key matches.
    private void SetFilterKeyForAttention() =>
        FilterClicked(this.Get<Button>("FilterNeedsAttentionButton"), new Avalonia.Interactivity.RoutedEventArgs());
}
