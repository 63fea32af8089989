/*
 * Confirmation window whose Confirmed flag is set only by the confirm button; Cancel closes it and
 * leaves the flag false.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Localization;

namespace VellaTor.Launcher.Cross;

public partial class ResetContactKeysDialog : Window
{
    internal bool Confirmed { get; private set; }

    public ResetContactKeysDialog()
    {
        InitializeComponent();
        CancelButton.Click += (_, _) => Close();
        EscapeDismiss.Bind(this, CancelButton);
        ConfirmButton.Click += (_, _) =>
        {
            // Set before Close so a caller checking Confirmed after the window closes sees true.
            Confirmed = true;
            Close();
        };
    }
}
