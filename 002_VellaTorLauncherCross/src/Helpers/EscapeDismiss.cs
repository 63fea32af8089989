using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace VellaTor.Launcher.Cross.Helpers;

/// <summary>Escape in a dialog presses its cancel/close button.</summary>
internal static class EscapeDismiss
{
    public static void Bind(Window window, Button dismiss) =>
        window.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape || e.Handled) return;
            e.Handled = true;
            // A disabled button leaves the dialog open: it is busy.
            if (dismiss.IsEffectivelyEnabled)
                dismiss.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        };
}
