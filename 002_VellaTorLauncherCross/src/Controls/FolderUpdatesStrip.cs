using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// A slim summary/toggle row for a folder, and — when the row is expanded + the
/// folder has recent updates — a listing of those files. The strip auto-hides when there is
/// nothing to show (<see cref="FolderUpdatesViewModel.HasUpdates"/>).
/// The strip body comes from FolderUpdatesStrip.axaml.
/// </summary>
public partial class FolderUpdatesStrip : UserControl
{
    public FolderUpdatesStrip()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null for any other DataContext; the handlers then do nothing.
    /// </summary>
    private FolderUpdatesViewModel? Model => DataContext as FolderUpdatesViewModel;

    private void ToggleClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } m)
            m.IsExpanded = !m.IsExpanded;
        // Marked handled even when nothing ran, so the click doesn't bubble to enclosing controls.
        e.Handled = true;
    }

    private void MarkReadClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is { } m)
            m.Actions?.MarkFolderUpdatesRead(m.FolderId);
        e.Handled = true;
    }

    private void FileClicked(object? sender, RoutedEventArgs e)
    {
        // The button's DataContext is the row item from the ItemTemplate, not the strip's folder
        // model, so the path comes from the sender.
        if (Model is { } m && sender is Control c && c.DataContext is FolderUpdateFileItem row)
            m.Actions?.RevealFolderUpdate(m.FolderId, row.RelativePath);
        e.Handled = true;
    }
}
