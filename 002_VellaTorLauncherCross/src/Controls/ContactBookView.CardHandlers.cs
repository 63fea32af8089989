using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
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

    /// <summary>The card's "more actions" menu lists its overflow rows, one menu open at a time.</summary>
    private static void OpenCardMenu(ContactCardViewModel card, ContextMenu menu, Button kebab)
    {
        OverflowMenuGuard.CloseAll();
        menu.DataContext = card;
        menu.Open(kebab);
    }

    private void RunCardAction(object? sender, ContactCardAction action)
    {
        (sender as MenuItem)?.FindLogicalAncestorOfType<ContextMenu>()?.Close();
        switch (action.Kind)
        {
            case ContactCardActionKind.ReviewSecurity: SecurityReviewRequested?.Invoke(this, action.Card.ContactUserId); break;
            case ContactCardActionKind.Block: BlockContactRequested?.Invoke(this, action.Card); break;
            case ContactCardActionKind.Unblock: UnblockContactRequested?.Invoke(this, action.Card); break;
            case ContactCardActionKind.Remove: RemoveContactRequested?.Invoke(this, action.Card); break;
        }
    }

    private void ShareWithCardContact(object? sender)
    {
        if (sender is Control { DataContext: ContactCardViewModel { IsBlocked: false } card })
            ShareWithContactRequested?.Invoke(this, card.ContactUserId);
    }
}
