using VellaTor.Launcher.Cross.Controls;

namespace VellaTor.Launcher.Cross;

// The per-folder people view, built once and wired to the window's handlers.
public partial class MainWindow
{
    private ContactsView? _contactsViewInstance;

    private ContactsView _contactsView => _contactsViewInstance ??= CreateContactsView();

    private ContactsView CreateContactsView()
    {
        var view = new ContactsView { IsVisible = false };
        view.InviteRequested += InviteRequestedFromContactsView;
        view.AcceptMembershipRequested += AcceptMembershipRequestedFromContactsView;
        view.LeaveFolderRequested += LeaveFolderRequestedFromContactsView;
        view.RemoveMemberRequested += RemoveMemberRequestedFromContactsView;
        view.ChangeRoleRequested += ChangeRoleRequestedFromContactsView;
        view.CancelInviteRequested += CancelInviteRequestedFromContactsView;
        view.NicknameRequested += NicknameRequestedFromContactsView;
        return view;
    }
}
