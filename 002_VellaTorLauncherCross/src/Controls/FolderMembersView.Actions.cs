using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace VellaTor.Launcher.Cross.Controls;

// What the folder cards ask of the window: each carries the folder id (from Tag or the row's FolderViewModel).
public partial class FolderMembersView
{
    private readonly InlineActionTrayController _inlineActions = new();
    private long _folderFocusRequest;

    public event EventHandler<string>? EnableHereRequested;
    public event EventHandler<string>? ReselectFolderRequested;
    public event EventHandler<string>? ReviewLocalChangesRequested;
    public event EventHandler<string>? RemoveFolderRequested;
    public event EventHandler<string>? FolderDetailsRequested;
    public event EventHandler<string>? OpenFolderRequested;
    public event EventHandler<string>? PauseFolderRequested;
    public event EventHandler<string>? ResumeFolderRequested;
    public event EventHandler<string>? ManageMembersRequested;
    public event EventHandler<string>? ScopeRequested;
    public event EventHandler<string>? ShareFolderRequested;
    public event EventHandler<string>? RenameFolderRequested;
    public event EventHandler? MarkAllFoldersReadRequested;
    public event EventHandler? JoinFolderRequested;
    public event EventHandler? AddFolderRequested;
    public event EventHandler? AddServerFolderRequested;

    /// <summary>A folder in the error state (the "Needs attention" filter and the attention list): the window clears
    /// attention on any other state, and an up-to-date row's reason is only its "checked … ago" line.</summary>
    internal static bool NeedsAttention(FolderViewModel folder) => folder.SyncState == FolderSyncState.Error;

    /// <summary>Closes an open inline tray and gives focus back to its toggle; true when one was open.</summary>
    internal bool CloseInlineActions() => _inlineActions.Close(restoreFocus: true);

    /// <summary>A press outside the open tray and its toggle closes it.</summary>
    internal bool CloseInlineActionsOnPointerPressed(object? source) => _inlineActions.CloseOnPointerPressed(source);

    private void InlineActionsOpened(object? sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton toggle)
            return;
        var row = toggle.GetVisualAncestors().OfType<Border>().FirstOrDefault(IsFolderRow);
        var panel = row?.GetVisualDescendants().OfType<Border>().FirstOrDefault(IsInlineActionsPanel);
        if (panel is not null)
            _inlineActions.Open(toggle, panel);
    }

    private void InlineActionsClosed(object? sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton toggle)
            _inlineActions.Closed(toggle);
    }

    /// <summary>A press on the card itself (not on one of its buttons) opens the folder's details.</summary>
    private void FolderCardPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (IsInsideButton(e.Source) || !e.GetCurrentPoint(sender as Avalonia.Visual).Properties.IsLeftButtonPressed)
            return;
        Raise(FolderDetailsRequested, sender);
    }

    private void OpenFolderClicked(object? sender, RoutedEventArgs e) => Raise(OpenFolderRequested, sender);
    private void MenuOpenClicked(object? sender, RoutedEventArgs e) => Raise(OpenFolderRequested, sender);
    private void PauseFolderClicked(object? sender, RoutedEventArgs e) => Raise(PauseFolderRequested, sender);
    private void ResumeFolderClicked(object? sender, RoutedEventArgs e) => Raise(ResumeFolderRequested, sender);
    private void ManageMembersClicked(object? sender, RoutedEventArgs e) => Raise(ManageMembersRequested, sender);
    private void ScopeClicked(object? sender, RoutedEventArgs e) => Raise(ScopeRequested, sender);
    private void ShareFolderClicked(object? sender, RoutedEventArgs e) => Raise(ShareFolderRequested, sender);
    private void RenameFolderClicked(object? sender, RoutedEventArgs e) => Raise(RenameFolderRequested, sender);

    private void MarkAllFoldersReadClicked(object? sender, RoutedEventArgs e) => MarkAllFoldersReadRequested?.Invoke(this, EventArgs.Empty);
    private void JoinFolderClicked(object? sender, RoutedEventArgs e) => JoinFolderRequested?.Invoke(this, EventArgs.Empty);
    private void AddFolderClicked(object? sender, RoutedEventArgs e) => AddFolderRequested?.Invoke(this, EventArgs.Empty);
    private void AddServerFolderClicked(object? sender, RoutedEventArgs e) => AddServerFolderRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>The tray closes first; a card whose folder id does not resolve raises nothing.</summary>
    private void Raise(EventHandler<string>? handler, object? sender)
    {
        CloseInlineActions();
        var id = ResolveFolderId(sender);
        if (!string.IsNullOrWhiteSpace(id))
            handler?.Invoke(this, id);
    }

    /// <summary>The "more actions" toggle of the folder's card, or null when the card is not shown.</summary>
    internal ToggleButton? FindFolderOverflowButton(string folderId)
        => this.GetVisualDescendants().OfType<ToggleButton>().FirstOrDefault(button => IsFolderOverflowButton(button, folderId));

    /// <summary>Only the latest focus request acts: it brings the folder's card into view and focuses its toggle.</summary>
    private void TryBringFolderIntoView(string folderId, long request) => FocusFolderOverflowButton(request, folderId);
}
