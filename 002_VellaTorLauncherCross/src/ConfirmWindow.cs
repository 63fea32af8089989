/*
 * A fixed-size modal question in which only the confirm button sets the answer to true, while
 * Cancel, Escape or closing the window leave it false.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace VellaTor.Launcher.Cross;

/// <summary>A yes/no question; only the confirm button answers true.</summary>
public sealed class ConfirmWindow : Window
{
    private bool _confirmed;

    public ConfirmWindow(string title, string body, string confirmText, string cancelText, bool destructive)
    {
        Title = title;
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // For a destructive action, Enter is bound to Cancel instead and the confirm button gets
        // the "danger" style, so a stray Enter does not confirm.
        var confirm = new Button { Content = confirmText, IsDefault = !destructive };
        if (destructive) confirm.Classes.Add("danger");
        var cancel = new Button { Content = cancelText, IsCancel = true, IsDefault = destructive };
        confirm.Click += (_, _) =>
        {
            _confirmed = true;
            Close();
        };
        cancel.Click += (_, _) => Close();
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap },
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

    /// <summary>Shows the question modally over owner; true only when confirmed.</summary>
    public async Task<bool> ShowAsync2(Window owner)
    {
        // The answer is read once the modal closes, and it stays false whenever the window closed
        // any way other than Confirm.
        await ShowDialog(owner);
        return _confirmed;
    }
}
