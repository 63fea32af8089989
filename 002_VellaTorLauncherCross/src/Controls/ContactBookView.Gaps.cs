using Avalonia.Controls;
using Avalonia.Interactivity;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

// Handlers of the XAML contact card and sent-invitation row.
public partial class ContactBookView
{
    // Cancelling a sent invitation happens where the folder's pending people are managed: its access drawer.
    private void CancelInvitationClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: OutgoingFolderInvitationViewModel row })
            SentInvitationAccessRequested?.Invoke(this, row.FolderId);
    }

    // A card's access chips and its Add to folder action open the share-folders picker for that person.
    private void AccessChipClicked(object? sender, RoutedEventArgs e) => ShareWithCardContact(sender);

    private void ApprovePendingClicked(object? sender, RoutedEventArgs e) => ShareWithCardContact(sender);

    /// <summary>The card's main action: send a file where the contact takes files, else share a folder (what sending needs).</summary>
    private void PrimaryActionClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: ContactCardViewModel card }) return;
        if (card.CanSendFiles) SendFileToContactRequested?.Invoke(this, card.ContactUserId);
        else ShareWithContactRequested?.Invoke(this, card.ContactUserId);
    }

    private void ShareWithCardContact(object? sender)
    {
        if (sender is Control { DataContext: ContactCardViewModel { IsBlocked: false } card })
            ShareWithContactRequested?.Invoke(this, card.ContactUserId);
    }
}
