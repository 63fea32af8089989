using Avalonia.Controls;
using Avalonia.Interactivity;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

// Answers to a folder invitation row (BuildInvitationRow and the XAML row).
public partial class ContactBookView
{
    private void AcceptInvitationClicked(object? sender, RoutedEventArgs e)
    {
        // A row busy with another operation is not answered twice.
        if (sender is Control { DataContext: IncomingFolderInvitationViewModel { CanRespond: true } invitation })
            AcceptFolderInvitationRequested?.Invoke(this, invitation.FolderId);
    }

    private void DeclineInvitationClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: IncomingFolderInvitationViewModel { CanRespond: true } invitation })
            DeclineFolderInvitationRequested?.Invoke(this, invitation.FolderId);
    }
}
