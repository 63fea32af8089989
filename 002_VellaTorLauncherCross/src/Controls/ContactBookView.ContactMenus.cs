/*
 * Routes clicks on contact chips, kebab buttons and overflow menu items to the contact book view
 * model. Each handler first tries a seat path, where the seat comes from the DataContext of the
 * button's parent, and then falls back to a card path keyed on the sender's own DataContext. Every
 * handler marks the event handled even when neither path matches.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

public partial class ContactBookView : UserControl
{
    public void ContactChipClicked(object? sender, RoutedEventArgs e)
    {
        // The seat is read from the parent's DataContext, not the button's, so a button whose own
        // DataContext is a card skips this branch.
        if (DataContext is ContactBookViewModel viewModel
            && sender is Button { Parent: { } parent }
            && parent.DataContext is ParticipantSeatHolderViewModel seat)
        {
            viewModel.OpenContactPrimaryActionCommand.Execute(seat);
        }
        else if (sender is Control { DataContext: ContactCardViewModel card })
        {
            card.ToggleDetails();
        }
        e.Handled = true;
    }

    /// <summary>
    /// The floating kebab popup — Approve · Remove, only the
    /// rows that apply.
    /// </summary>
    public void ContactKebabClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ContactBookViewModel viewModel
            && sender is Button { Parent: { } parent, ContextMenu: { } menu }
            && parent.DataContext is ParticipantSeatHolderViewModel seat)
        {
            var rows = seat.OverflowActionRows(viewModel);
            // The items are replaced on each click with rows built for this seat, so the menu
            // never shows rows from a seat opened earlier.
            menu.ItemsSource = rows;
            viewModel.ContactKebabPopup.PrepareToOpen();
            menu.Open(sender as Button);
        }
        else if (sender is Button { DataContext: ContactCardViewModel card, ContextMenu: { } cardMenu } kebab)
        {
            OpenCardMenu(card, cardMenu, kebab);
        }
        e.Handled = true;
    }

    public void OverflowItemClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ContactBookViewModel viewModel
            && sender is MenuItem { DataContext: ContactOverflowRow row })
        {
            // A remove row with a null Seat falls through to the approve branch, which runs only
            // if a seat holder can be resolved from the row.
            if (row.IsRemove && row.Seat is { } seat)
            {
                viewModel.RemoveContactCommand.Execute(seat);
            }
            else if (seatHolderFromRow(row) is { } target)
            {
                viewModel.ApprovePendingContactCommand.Execute(target);
            }
        }
        else if (sender is MenuItem { DataContext: ContactCardAction action })
        {
            RunCardAction(sender, action);
        }
        e.Handled = true;
    }

    private static ParticipantSeatHolderViewModel? seatHolderFromRow(ContactOverflowRow row)
        => ContactBookViewModel.SeatHolderOfOverflowRow(row);
}
