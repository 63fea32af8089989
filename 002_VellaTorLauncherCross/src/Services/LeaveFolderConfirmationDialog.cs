/*
 * Builds a small fixed-width modal that shows the folder name, its owner and this device's local
 * path, with Cancel and Leave buttons. A blank owner or path is shown as a translated placeholder
 * instead. Only the Leave button sets Confirmed before closing, so the caller reads Confirmed
 * after the window closes.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Asks before leaving a folder someone else owns; <see cref="Confirmed"/> tells the answer once closed.</summary>
public sealed class LeaveFolderConfirmationDialog : Window
{
    /// <summary>
    /// Starts false. Closing through Cancel, Escape or the window frame leaves it false, so each of
    /// these reads as declined.
    /// </summary>
    public bool Confirmed { get; private set; }

    /// <param name="localPath">Blank when this device keeps no local copy to name.</param>
    public LeaveFolderConfirmationDialog(string folderName, string ownerName, string? localPath)
    {
        Title = Loc.T("Main_RemoveFolderLeave");
        Width = 440;
        // The width stays fixed at 440 and only the height follows the content, so long wrapped
        // names or paths make the window taller, not wider.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // IsDefault makes Enter press Leave, and IsCancel on the next button makes Escape press
        // Cancel.
        var leave = new Button { Content = Loc.T("Main_RemoveFolderLeave"), IsDefault = true };
        var cancel = new Button { Content = Loc.T("Common_Cancel"), IsCancel = true };
        leave.Click += (_, _) => { Confirmed = true; Close(); };
        cancel.Click += (_, _) => Close();
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = folderName, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(ownerName) ? Loc.T("Main_LeaveFolderOwnerUnknown") : ownerName,
                    TextWrapping = TextWrapping.Wrap,
                },
                new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(localPath) ? Loc.T("Main_LeaveFolderLocalPathUnavailable") : localPath,
                    TextWrapping = TextWrapping.Wrap,
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { cancel, leave },
                },
            },
        };
    }
}
