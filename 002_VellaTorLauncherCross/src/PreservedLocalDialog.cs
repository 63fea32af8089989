using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Read-only list of the local copies kept for the given folders, grouped by folder, each with a
/// button that shows the file in its folder.
/// </summary>
public sealed class PreservedLocalDialog : Window
{
    public PreservedLocalDialog(IReadOnlyList<(string DisplayName, string LocalPath)> folders)
        : this(PreservedLocalPresentation.Build(folders, PreservedLocalListing.TryRead, Directory.Exists))
    {
    }

    private PreservedLocalDialog(PreservedLocalPresentation presentation)
    {
        Title = Loc.T("PreservedLocal_Title");
        Width = 520;
        MaxHeight = 640;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var list = new StackPanel { Spacing = 6 };
        foreach (var folder in presentation.Entries.GroupBy(entry => entry.FolderRoot, StringComparer.Ordinal))
        {
            list.Children.Add(new TextBlock { Text = folder.First().FolderDisplayName, FontWeight = FontWeight.SemiBold });
            foreach (var entry in folder)
                list.Children.Add(Row(entry));
        }
        foreach (var name in presentation.UnreadableFolders)
            list.Children.Add(new TextBlock { Text = Loc.T("PreservedLocal_UnreadableFmt", name), TextWrapping = TextWrapping.Wrap, Opacity = 0.8 });
        var close = new Button { Content = Loc.T("Main_Close"), IsCancel = true, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = Loc.T("PreservedLocal_Subtitle"), TextWrapping = TextWrapping.Wrap },
                new ScrollViewer { Content = list, MaxHeight = 480 },
                close,
            },
        };
    }

    private static Control Row(PreservedLocalPresentedEntry entry)
    {
        var show = new Button { Content = Loc.T("PreservedLocal_Show") };
        // The relative path was checked not to leave the root when the presentation was built.
        show.Click += (_, _) => FolderOpener.TryRevealInFolder(Path.Combine(entry.FolderRoot, entry.RelativePath));
        var row = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(show, Dock.Right);
        row.Children.Add(show);
        row.Children.Add(new TextBlock { Text = entry.RelativePath, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }
}
