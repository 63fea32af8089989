using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Controls;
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
        var vm = new ContactBookViewModel(_ => { }, s => removed.Add(s.UserId), s => approved.Add(s.UserId));
        var view = new ContactBookView { DataContext = vm };
        var pending = new ParticipantSeatHolderViewModel
        {
            FolderId = "f1", UserId = "u1", DisplayName = "Ann", FolderDisplayName = "Docs", State = MembershipState.Pending,
        };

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
        window.Show();

        view.LoadSentInvitations([new OutgoingFolderInvitationViewModel("f1", "Docs", 1, true, false)], ContactSnapshotHealth.Fresh);
        window.UpdateLayout();

        Assert.Contains("Docs", view.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text));
    }
}
