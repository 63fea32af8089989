using Avalonia.Controls;
using Avalonia.Interactivity;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

// Handlers of the invitation rows (BuildInvitationRow and the XAML row) and the page header.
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

    private void AddContactClicked(object? sender, RoutedEventArgs e) =>
        AddContactRequested?.Invoke(this, System.EventArgs.Empty);
}
