using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Asks the user to confirm a described plan change; <see cref="Confirmed"/> tells the answer once closed.</summary>
public sealed class BillingPlanChangeDialog : Window
{
    public bool Confirmed { get; private set; }

    public BillingPlanChangeDialog(string confirmation)
    {
        Title = Loc.T("Plans_ChangePending");
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var confirm = new Button { Content = Loc.T("Common_OK"), IsDefault = true };
        var cancel = new Button { Content = Loc.T("Common_Cancel"), IsCancel = true };
        confirm.Click += (_, _) => { Confirmed = true; Close(); };
        cancel.Click += (_, _) => Close();
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 16,
            Children =
            {
                new TextBlock { Text = confirmation, TextWrapping = TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { cancel, confirm },
                },
            },
        };
    }
}
