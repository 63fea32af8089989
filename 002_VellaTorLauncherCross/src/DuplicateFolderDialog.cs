using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// One same-named server folder: when it was created, its live file count (negative when unread),
/// whether this device is connected to it, and whether it may be offered for cleanup.
/// </summary>
internal sealed record SameNamedFolder(
    string FolderId,
    DateTimeOffset CreatedAtUtc,
    int LiveFileCount,
    bool ConnectedHere,
    bool CleanupOffered);

/// <summary>When adding a folder meets same-named server folders.</summary>
internal static class DuplicateFolderResolution
{
    /// <summary>Any same-named folder makes the user choose.</summary>
    internal static bool ShouldPromptForExistingName(int sameNamedCount) => sameNamedCount > 0;
}

/// <summary>
/// Asks whether to connect to one of the account's same-named folders or create a new one, and
/// which empty duplicates (cleanup offered) to delete on the way.
/// </summary>
internal sealed class DuplicateFolderDialog : Window
{
    internal enum ResultAction
    {
        Cancel,
        Connect,
        Create,
    }

    private readonly List<(SameNamedFolder Folder, RadioButton Choice, CheckBox? Delete)> _rows = new();

    internal DuplicateFolderDialog(
        string displayName,
        IReadOnlyList<SameNamedFolder> candidates,
        IReadOnlyDictionary<string, string> labelsById)
    {
        Title = Loc.T("DuplicateFolder_Title");
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(22), Spacing = 14 };
        panel.Children.Add(new TextBlock
        {
            Text = Loc.TF("DuplicateFolder_Body", displayName, candidates.Count),
            TextWrapping = TextWrapping.Wrap,
        });

        var connect = new Button { Content = Loc.T("DuplicateFolder_Connect"), IsEnabled = false, Classes = { "primary" } };
        foreach (var folder in candidates)
        {
            var label = labelsById.TryGetValue(folder.FolderId, out var known) ? known : displayName;
            var detail = Loc.TF("DuplicateFolder_Created", LauncherHelpers.FormatLocalDateTime(folder.CreatedAtUtc))
                + " · " + (folder.LiveFileCount >= 0
                    ? Loc.TF("DuplicateFolder_FileCount", folder.LiveFileCount)
                    : Loc.T("DuplicateFolder_FileCountUnknown"))
                + (folder.ConnectedHere ? " · " + Loc.T("DuplicateFolder_ConnectedHere") : string.Empty);
            var choice = new RadioButton { GroupName = "duplicate-folder", Content = label + "\n" + detail };
            AutomationProperties.SetAutomationId(choice, "DuplicateFolderChoice_" + folder.FolderId);
            choice.IsCheckedChanged += (_, _) => OnChoiceChanged(connect);
            panel.Children.Add(choice);
            CheckBox? delete = null;
            // Only an empty duplicate this device is not connected to can be deleted.
            if (folder.CleanupOffered && !folder.ConnectedHere)
            {
                delete = new CheckBox { Content = Loc.T("DuplicateFolder_DeleteEmpty"), Margin = new Thickness(28, 0, 0, 0) };
                panel.Children.Add(delete);
            }
            _rows.Add((folder, choice, delete));
        }

        var create = new Button { Content = Loc.T("DuplicateFolder_CreateNew") };
        var cancel = new Button { Content = Loc.T("Common_Cancel") };
        connect.Click += (_, _) => Finish(ResultAction.Connect);
        create.Click += (_, _) => Finish(ResultAction.Create);
        cancel.Click += (_, _) => Finish(ResultAction.Cancel);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 10,
        };
        actions.Children.Add(cancel);
        actions.Children.Add(create);
        actions.Children.Add(connect);
        panel.Children.Add(actions);
        Content = panel;
    }

    /// <summary>Cancel until a button says otherwise; closing the window cancels.</summary>
    internal ResultAction Action { get; private set; } = ResultAction.Cancel;

    internal string? SelectedFolderId { get; private set; }

    /// <summary>The ticked empty duplicates, never the selected folder.</summary>
    internal IReadOnlyList<string> FolderIdsToDelete { get; private set; } = [];

    private void OnChoiceChanged(Button connect)
    {
        var selected = _rows.FirstOrDefault(row => row.Choice.IsChecked == true);
        SelectedFolderId = selected.Folder?.FolderId;
        connect.IsEnabled = SelectedFolderId is not null;
        foreach (var row in _rows.Where(row => row.Delete is not null))
        {
            // The folder being connected to cannot also be deleted.
            var isSelected = ReferenceEquals(row.Folder, selected.Folder);
            row.Delete!.IsEnabled = !isSelected;
            if (isSelected) row.Delete.IsChecked = false;
        }
    }

    private void Finish(ResultAction action)
    {
        if (action == ResultAction.Connect && SelectedFolderId is null) return;
        Action = action;
        if (action != ResultAction.Connect) SelectedFolderId = null;
        FolderIdsToDelete = action == ResultAction.Cancel
            ? []
            : _rows.Where(row => row.Delete?.IsChecked == true && row.Folder.FolderId != SelectedFolderId)
                .Select(row => row.Folder.FolderId).ToList();
        Close();
    }
}
