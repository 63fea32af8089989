using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>Keeps one overflow menu open at a time and lets Escape or a route change close them all.</summary>
internal static class OverflowMenuGuard
{
    private static readonly List<PopupFlyoutBase> OpenMenus = [];

    public static bool AnyOpen
    {
        get
        {
            OpenMenus.RemoveAll(m => !m.IsOpen);
            return OpenMenus.Count > 0;
        }
    }

    /// <summary>A menu shown from code: tracked like an opened one, and hidden when its anchor leaves the tree.</summary>
    public static void Track(PopupFlyoutBase menu, Control anchor)
    {
        TrackOpened(menu);
        void Detached(object? s, Avalonia.VisualTreeAttachmentEventArgs e)
        {
            anchor.DetachedFromVisualTree -= Detached;
            menu.Hide();
        }
        anchor.DetachedFromVisualTree += Detached;
        menu.Closed += (_, _) => anchor.DetachedFromVisualTree -= Detached;
    }

    public static void TrackOpened(PopupFlyoutBase menu)
    {
        CloseAllExcept(menu);
        if (OpenMenus.Contains(menu)) return;
        OpenMenus.Add(menu);
        void Closed(object? s, System.EventArgs e)
        {
            menu.Closed -= Closed;
            OpenMenus.Remove(menu);
        }
        menu.Closed += Closed;
    }

    /// <summary>A press on a menu's anchor button: other open menus close; the button toggles its own flyout.</summary>
    public static void HandleAnchorClick(Button anchor, RoutedEventArgs e) =>
        CloseAllExcept(anchor.Flyout as PopupFlyoutBase);

    public static void CloseAll() => CloseAllExcept(null);

    private static void CloseAllExcept(PopupFlyoutBase? keep)
    {
        foreach (var menu in OpenMenus.ToArray())
        {
            if (ReferenceEquals(menu, keep)) continue;
            OpenMenus.Remove(menu);
            menu.Hide();
        }
    }
}
