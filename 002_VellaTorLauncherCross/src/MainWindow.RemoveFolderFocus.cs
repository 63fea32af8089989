/*
 * Manages keyboard focus for the remove-folder overlay: it records the control that had focus
 * before the overlay opens, moves focus to Cancel once the overlay is the topmost visible layer,
 * pulls focus that has strayed outside the overlay back in on key presses, and returns focus to
 * the recorded control after the overlay closes. All of these steps share one generation counter,
 * so a callback posted by an earlier open or close does nothing once a newer step has bumped it.
 * The generation returned by PrepareRemoveFolderKeyboardFocus must be passed to
 * FocusRemoveFolderInitialControl.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    private long PrepareRemoveFolderKeyboardFocus()
    {
        // The return target is only captured while the overlay is hidden, so reopening it while
        // shown cannot replace the original target with a control inside the overlay.
        if (!RemoveFolderOverlay.IsVisible)
        {
            _removeFolderReturnFocus = FocusManager?.GetFocusedElement() as Control;
        }
        return ++_removeFolderFocusGeneration;
    }

    // This must target Cancel explicitly.
    private void FocusRemoveFolderInitialControl(long generation)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (generation == _removeFolderFocusGeneration && RemoveFolderOverlay.IsVisible)
            {
                if (TopmostVisibleLayer()?.Host == RemoveFolderOverlay)
                    RemoveFolderCancelButton.Focus();
            }
        }, DispatcherPriority.Input);
    }

    internal void ContainRemoveFolderKeyboardFocus(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape || !RemoveFolderOverlay.IsVisible ||
            TopmostVisibleLayer()?.Host != RemoveFolderOverlay)
            return;
        var focused = FocusManager?.GetFocusedElement() as Visual;
        // Focus inside a popup has its own visual root, so the parent walk below would never reach
        // the overlay; it is left where it is.
        if (focused?.GetVisualRoot() is PopupRoot)
            return;
        // If nothing is focused the loop does not run and Cancel takes focus.
        for (var current = focused; current is not null;
            current = current.GetVisualParent())
        {
            if (current == RemoveFolderOverlay)
                return;
        }
        RemoveFolderCancelButton.Focus();
        e.Handled = true;
    }

    private void AbandonRemoveFolderKeyboardFocus()
    {
        // Bumping the counter makes any pending initial-focus or restore callback do nothing.
        _removeFolderFocusGeneration++;
        _removeFolderReturnFocus = null;
    }

    private void RestoreRemoveFolderKeyboardFocus()
    {
        var returnFocus = _removeFolderReturnFocus;
        _removeFolderReturnFocus = null;
        long generation = ++_removeFolderFocusGeneration;
        Dispatcher.UIThread.Post(() =>
        {
            var topLayer = TopmostVisibleLayer();
            // Focus is returned only to a control that is still visible, enabled and attached,
            // and, while another layer is open, only if the control lies inside that layer's host.
            if (generation == _removeFolderFocusGeneration &&
                !RemoveFolderOverlay.IsVisible &&
                returnFocus is not null &&
                returnFocus.IsEffectivelyVisible &&
                returnFocus.IsEnabled &&
                returnFocus.IsAttachedToVisualTree() &&
                (topLayer is null ||
                 returnFocus.GetVisualAncestors().Contains(topLayer.Value.Host))) returnFocus.Focus();
        }, DispatcherPriority.Input);
    }
}
