using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

public enum DeviceRehomeChoice
{
    Stay,
    Rehome,
}

/// <summary>
/// Asks before this device leaves its current account for another one. Closing the dialog any
/// other way than "Move" keeps the device where it is.
/// </summary>
public sealed class RehomeDeviceDialog : Window
{
    public DeviceRehomeChoice Choice { get; private set; } = DeviceRehomeChoice.Stay;

    /// <summary>Join with an account link from another account.</summary>
    public RehomeDeviceDialog(string? currentEmail, int folderCount)
        : this(Loc.T("Rehome_Body_Join", AccountLabel(currentEmail), folderCount))
    {
    }

    private RehomeDeviceDialog(string body)
    {
        Title = Loc.T("Rehome_Title");
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var move = new Button { Name = "RehomeMoveButton", Content = Loc.T("Rehome_Move") };
        var stay = new Button { Name = "RehomeStayButton", Content = Loc.T("Rehome_Stay"), IsCancel = true, IsDefault = true };
        move.Click += (_, _) =>
        {
            Choice = DeviceRehomeChoice.Rehome;
            Close();
        };
        stay.Click += (_, _) => Close();
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { stay, move },
                },
            },
        };
    }

    /// <summary>Sign-in with a link or code that belongs to another account.</summary>
    public static RehomeDeviceDialog ForSignIn(string? currentEmail, string? targetEmail, int folderCount) =>
        new(Loc.T("Rehome_Body_SignIn", AccountLabel(currentEmail), AccountLabel(targetEmail), folderCount));

    private static string AccountLabel(string? email) =>
        string.IsNullOrWhiteSpace(email) ? Loc.T("Rehome_GuestAccount") : email.Trim();
}
