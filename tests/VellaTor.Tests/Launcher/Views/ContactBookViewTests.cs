/*
 * Exercises ContactBookView on its own, without a full launcher. Its overflow handler is called
 * with hand-built MenuItems whose DataContext selects the action. Its Load methods fill it before
 * the visual tree is searched for the expected text.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.ViewModels;
using Xunit;

namespace VellaTor.Tests.Launcher.Views;

public class ContactBookViewTests
{
    [AvaloniaFact]
    public void An_overflow_remove_row_removes_its_seat_and_any_other_row_approves_it()
    {
        var removed = new List<string>();
        var approved = new List<string>();
        // The first callback is ignored; the second and third record the UserId of the seat that
        // is removed or approved.
        var vm = new ContactBookViewModel(_ => { }, s => removed.Add(s.UserId), s => approved.Add(s.UserId));
        var view = new ContactBookView { DataContext = vm };
        var pending = new ParticipantSeatHolderViewModel
        {
            FolderId = "f1", UserId = "u1", DisplayName = "Ann", FolderDisplayName = "Docs", State = MembershipState.Pending,
        };

        // The same pending seat goes through both rows, so IsRemove alone decides which callback
        // runs: each list ends with one "u1".
        view.OverflowItemClicked(new MenuItem { DataContext = new ContactOverflowRow("Remove", pending, IsRemove: true) }, new RoutedEventArgs());
        view.OverflowItemClicked(new MenuItem { DataContext = new ContactOverflowRow("Approve", pending, IsRemove: false) }, new RoutedEventArgs());

        Assert.Equal(["u1"], removed);
        Assert.Equal(["u1"], approved);
    }

    [AvaloniaFact]
    public void A_sent_invitation_row_shows_its_folder_name()
    {
        var view = new ContactBookView { DataContext = new ContactBookViewModel(_ => { }, _ => { }, _ => { }) };
        var window = new Window { Content = view };
        // The window is shown so the view has a visual tree to search.
        window.Show();

        view.LoadSentInvitations([new OutgoingFolderInvitationViewModel("f1", "Docs", 1, true, false)], ContactSnapshotHealth.Fresh);
        // Layout must run after loading, or the new row's TextBlocks are not yet in the tree.
        window.UpdateLayout();

        Assert.Contains("Docs", view.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text));
    }
    [AvaloniaFact]
    public void A_contact_card_shows_its_name_opens_its_details_on_a_click_and_its_remove_action_names_the_contact()
    {
        var view = new ContactBookView();
        var window = new Window { Content = view };
        window.Show();
        var removed = new List<string>();
        // No view model is set here, so a removal is observed through RemoveContactRequested,
        // which carries the card.
        view.RemoveContactRequested += (_, card) => removed.Add(card.ContactUserId);

        view.Load([new ContactListItem("u-carol", "carol", "", ContactStatus.Active, ContactPresence.Online, 1, [])], ContactSnapshotHealth.Fresh);
        window.UpdateLayout();
        // The card view model is taken from the row's DataContext, the same object whose overflow
        // rows are used below.
        var row = view.GetVisualDescendants().OfType<Border>().First(border => border.Name == "ContactRowBorder");
        var card = Assert.IsType<ContactCardViewModel>(row.DataContext);
        view.ContactChipClicked(row, new RoutedEventArgs());
        window.UpdateLayout();

        // Only effectively visible text counts, so the name must actually be showing.
        Assert.Contains("carol", view.GetVisualDescendants().OfType<TextBlock>().Where(text => text.IsEffectivelyVisible).Select(text => text.Text));
        var kebab = view.GetVisualDescendants().OfType<Button>().First(button => button.Name == "KebabButton");
        Assert.True(kebab.IsEffectivelyVisible);
        // Single also checks that the card offers exactly one Remove action.
        var remove = card.OverflowRows.Single(action => action.Kind == ContactCardActionKind.Remove);
        view.OverflowItemClicked(new MenuItem { DataContext = remove }, new RoutedEventArgs());
        Assert.Equal(["u-carol"], removed);
    }
}
