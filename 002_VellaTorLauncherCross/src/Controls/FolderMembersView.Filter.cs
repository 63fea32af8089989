using Avalonia.Controls;
using Avalonia.Interactivity;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Controls;

// The filter chips above the folder list ("All", "NewFiles", "Owned", "Shared", "NeedsAttention").
public partial class FolderMembersView
{
    private const string AllFilter = "All";
    private string _filterKey = AllFilter;

    /// <summary>Selects a scope filter (All, Owned, Shared) as if its chip was pressed.</summary>
    internal void SetFilter(FolderScopeFilter filter) => ApplyFilterKey(filter.ToString());

    private void FilterClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string key }) ApplyFilterKey(key);
    }

    private void FilterResetClicked(object? sender, RoutedEventArgs e) => ApplyFilterKey(AllFilter);

    /// <summary>Whether a folder passes the selected chip.</summary>
    internal bool MatchesFilter(FolderViewModel folder) => _filterKey switch
    {
        "Owned" => IsOwnedFolder(folder),
        "Shared" => IsSharedWithMeFolder(folder),
        "NewFiles" => folder.Updates.HasUpdates,
        "NeedsAttention" => NeedsAttention(folder),
        _ => true,
    };

    private void ApplyFilterKey(string key)
    {
        _filterKey = key;
        // Only the chosen chip carries "selected".
        foreach (var chip in this.Get<StackPanel>("FilterRow").Children)
            chip.Classes.Set("selected", chip is Button { Tag: string tag } && tag == key);
        ReapplyFilter();
    }
}
