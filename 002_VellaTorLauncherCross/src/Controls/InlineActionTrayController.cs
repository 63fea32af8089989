/*
 * Tracks at most one open inline tray, a toggle button and the panel it reveals. Open closes any
 * earlier pair without moving focus, then watches the new toggle's detach event so a toggle
 * leaving the visual tree drops the pair. Close unchecks the toggle and can refocus it.
 * CloseOnPointerPressed closes on presses outside both toggle and panel.
 */
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace VellaTor.Launcher.Cross.Controls;

internal sealed partial class InlineActionTrayController
{
    private Control? _panel;

    /// <summary>
    /// Open only while the toggle is checked and both toggle and panel are still in the visual
    /// tree.
    /// </summary>
    internal bool IsOpen
    {
        get
        {
            var toggle = _toggle;
            if (toggle is { IsChecked: true } && toggle.IsAttachedToVisualTree())
            {
                return _panel?.IsAttachedToVisualTree() == true;
            }

            return false;
        }
    }

    internal void Open(ToggleButton toggle, Control panel)
    {
        // The same toggle only swaps its panel, so the detach handler is not subscribed twice.
        if (ReferenceEquals(_toggle, toggle))
        {
            _panel = panel;
            return;
        }

        Close(false);
        _toggle = toggle;
        _panel = panel;
        toggle.DetachedFromVisualTree += ActiveToggleDetached;
    }

    internal void Closed(ToggleButton toggle)
    {
        if (ReferenceEquals(_toggle, toggle))
        {
            Clear(toggle);
        }
    }

    internal bool Close(bool restoreFocus)
    {
        var toggle = _toggle;
        if (toggle is null)
        {
            return false;
        }

        // Read before Clear, which nulls the fields IsOpen checks.
        var wasOpen = IsOpen;
        Clear(toggle);

        // State is already cleared, so a Closed call caused by this uncheck finds no match.
        if (toggle.IsChecked == true)
        {
            toggle.IsChecked = false;
        }

        if (restoreFocus && toggle.IsAttachedToVisualTree() && toggle.IsEffectivelyVisible)
        {
            toggle.Focus();
        }

        return wasOpen;
    }

    internal bool CloseOnPointerPressed(object? source)
    {
        if (!IsOpen || IsInside(source, _toggle) || IsInside(source, _panel))
        {
            return false;
        }

        return Close(false);
    }

    private void ActiveToggleDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is ToggleButton toggle && ReferenceEquals(_toggle, toggle))
        {
            Clear(toggle);
        }
    }

    private void Clear(ToggleButton toggle)
    {
        toggle.DetachedFromVisualTree -= ActiveToggleDetached;
        if (!ReferenceEquals(_toggle, toggle))
        {
            return;
        }

        _toggle = null;
        _panel = null;
    }

    private static bool IsInside(object? source, Control? target)
    {
        if (target is null)
        {
            return false;
        }

        if (ReferenceEquals(source, target))
        {
            return true;
        }

        // Inside means the source is the target or any visual descendant of it.
        return source is Visual visual && visual.GetVisualAncestors().Any(ancestor => ReferenceEquals(ancestor, target));
    }
}
