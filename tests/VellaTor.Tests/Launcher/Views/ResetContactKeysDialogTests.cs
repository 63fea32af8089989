/*
 * Pressing Escape must close the reset-contact-keys dialog with Confirmed still false, and only a
 * click on its Confirm button may set Confirmed.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using VellaTor.Launcher.Cross;
using Xunit;

namespace VellaTor.Tests.Launcher.Views;

public class ResetContactKeysDialogTests
{
    [AvaloniaFact]
    public void Escape_closes_the_dialog_without_confirming_and_only_Confirm_confirms()
    {
        var dismissed = new ResetContactKeysDialog();
        var closed = false;
        dismissed.Closed += (_, _) => closed = true;
        dismissed.Show();

        // The key press is delivered through the headless input layer as a physical Escape with no
        // modifiers.
        dismissed.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);

        Assert.True(closed);
        Assert.False(dismissed.Confirmed);

        var confirmed = new ResetContactKeysDialog();
        confirmed.Show();
        confirmed.FindControl<Button>("ConfirmButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.True(confirmed.Confirmed);
    }
}
