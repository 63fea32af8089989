/*
 * Click handlers for the per-folder actions each close the inline actions first, then find the
 * folder's id from the clicked control and raise the matching event only when that id is not
 * blank. FocusFolderById clears the filter and defers scrolling until layout has run.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Controls;

public partial class FolderMembersView : UserControl
{
    private void EnableHereClicked(object? sender, RoutedEventArgs e)
    {
        // Inline actions close even when no id can be resolved, so a click never leaves them open.
        CloseInlineActions();
        var id = ResolveFolderId(sender);
        if (!string.IsNullOrWhiteSpace(id))
            EnableHereRequested?.Invoke(this, id);
    }

    private void ReselectFolderClicked(object? sender, RoutedEventArgs e)
    {
        CloseInlineActions();
        var id = ResolveFolderId(sender);
        if (!string.IsNullOrWhiteSpace(id))
            ReselectFolderRequested?.Invoke(this, id);
    }

    private void ReviewLocalChangesClicked(object? sender, RoutedEventArgs e)
    {
        CloseInlineActions();
        var id = ResolveFolderId(sender);
        if (!string.IsNullOrWhiteSpace(id))
            ReviewLocalChangesRequested?.Invoke(this, id);
    }

    private void RemoveFolderClicked(object? sender, RoutedEventArgs e)
    {
        CloseInlineActions();
        var id = ResolveFolderId(sender);
        if (!string.IsNullOrWhiteSpace(id))
            RemoveFolderRequested?.Invoke(this, id);
    }

    private void FolderDetailsClicked(object? sender, RoutedEventArgs e)
    {
        CloseInlineActions();
        var id = ResolveFolderId(sender);
        if (!string.IsNullOrWhiteSpace(id))
            FolderDetailsRequested?.Invoke(this, id);
    }

    private static string? GetFolderPath(object? sender)
    {
        // Any sender that is not a Control bound to a FolderViewModel gives null.
        if (sender is Control { DataContext: FolderViewModel folder })
            return folder.LocalPath;
        return null;
    }

    private static string ResolveFolderId(object? sender)
    {
        // Prefer the control's Tag, then the DataContext.
        if (sender is Control { Tag: { } tag } && !string.IsNullOrWhiteSpace(tag.ToString()))
            return tag.ToString()!;
        if (sender is Control { DataContext: FolderViewModel folder })
            return folder.FolderId;
        // The empty result makes every click handler above skip raising its event.
        return "";
    }

    private static bool IsInsideButton(object? source)
    {
        if (source is Button) return true;
        // A click on content nested in a button, such as its text, still counts as inside the
        // button; a source that is not a Visual counts as outside.
        return source is Visual visual &&
               visual.GetVisualAncestors().OfType<Button>().Any();
    }

    /// <summary>
    /// Clears any filter and, once layout has run, brings the given folder into view.
    /// </summary>
    internal void FocusFolderById(string folderId)
    {
        // Each call takes a new number from the counter and hands it to the deferred step with the
        // id.
        var request = ++_folderFocusRequest;
        SetFilter(FolderScopeFilter.All);
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () =>
            {
                // Forcing layout here gives the items their positions after the filter change,
                // before the folder is brought into view.
                PageContent.UpdateLayout();
                TryBringFolderIntoView(folderId, request);
            },
            Avalonia.Threading.DispatcherPriority.Loaded);
    }
}
