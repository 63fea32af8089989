using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace VellaTor.Launcher.Cross.Helpers;

/// <summary>Return in a form's text box presses the form's submit button.</summary>
internal static class EnterSubmit
{
    public static void Bind(TextBox box, Button submit) =>
        box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None) return;
            e.Handled = true;
            // A disabled or hidden button is not pressed: the form is busy or not ready.
            if (submit.IsEffectivelyEnabled && submit.IsEffectivelyVisible)
                submit.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        };

    public static void BindAll(Button submit, params TextBox[] boxes)
    {
        foreach (var box in boxes) Bind(box, submit);
    }
}
