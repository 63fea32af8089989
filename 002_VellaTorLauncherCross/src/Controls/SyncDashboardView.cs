using Avalonia.Controls;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>The Home route's view.</summary>
public partial class SyncDashboardView : UserControl
{
    private readonly InlineActionTrayController _inlineActions = new();

    /// <summary>Closes an open inline tray and gives focus back to its toggle; true when one was open.</summary>
    internal bool CloseInlineActions() => _inlineActions.Close(restoreFocus: true);

    /// <summary>A press outside the open tray and its toggle closes it.</summary>
    internal bool CloseInlineActionsOnPointerPressed(object? source) => _inlineActions.CloseOnPointerPressed(source);
}
