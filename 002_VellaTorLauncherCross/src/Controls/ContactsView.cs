using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// One folder's people: its members (with role, remove and nickname actions for those the viewer
/// may manage), the invitations still open, and the invite, accept and leave commands. The host
/// carries out every request.
/// </summary>
public sealed class ContactsView : UserControl
{
    private readonly TextBlock _title = new() { FontSize = 18, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel _members = new() { Spacing = 6 };
    private readonly TextBlock _invitesHeader = new() { FontWeight = FontWeight.SemiBold, IsVisible = false };
    private readonly StackPanel _invites = new() { Spacing = 6 };
    private readonly Button _invite = new() { Content = Loc.T("Contacts_Empty_Cta") };
    private readonly Button _accept = new() { Content = Loc.T("Contacts_Invitations_Accept"), IsVisible = false };
    private readonly Button _leave = new() { Content = Loc.T("Main_RemoveFolderLeave"), IsVisible = false };

    public event EventHandler? InviteRequested;
    public event EventHandler? AcceptMembershipRequested;
    public event EventHandler? LeaveFolderRequested;
    public event EventHandler<string>? RemoveMemberRequested;
    public event EventHandler<(string, string)>? ChangeRoleRequested;
    public event EventHandler<string>? CancelInviteRequested;
    public event EventHandler<string>? NicknameRequested;

    public ContactsView()
    {
        _invite.Click += (_, _) => InviteRequested?.Invoke(this, EventArgs.Empty);
        _accept.Click += (_, _) => AcceptMembershipRequested?.Invoke(this, EventArgs.Empty);
        _leave.Click += (_, _) => LeaveFolderRequested?.Invoke(this, EventArgs.Empty);
        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(24),
                Spacing = 12,
                Children =
                {
                    _title,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _invite, _accept, _leave } },
                    _members,
                    _invitesHeader,
                    _invites,
                },
            },
        };
    }

    /// <summary>The folder the list is about; null when none is chosen.</summary>
    public void SetFolderContext(string? folderLabel) =>
        _title.Text = string.IsNullOrWhiteSpace(folderLabel) ? string.Empty : Loc.TF("Folders_Who_SharedWith", folderLabel);

    public void SetCanInvite(bool canInvite) => _invite.IsVisible = canInvite;

    public void SetCanLeaveFolder(bool canLeave) => _leave.IsVisible = canLeave;

    /// <summary>This account's own membership waits for its accept.</summary>
    public void SetMembershipPending(bool pending) => _accept.IsVisible = pending;

    public void LoadMembers(IEnumerable<MemberViewModel>? members, IEnumerable<MemberViewModel>? pendingMembers, string? verifiedUserId)
    {
        _members.Children.Clear();
        foreach (var member in (members ?? []).Concat(pendingMembers ?? []))
            _members.Children.Add(MemberRow(member, string.Equals(member.UserId, verifiedUserId, StringComparison.Ordinal)));
    }

    public void LoadPendingInvites(IEnumerable<PendingInviteViewModel>? invites)
    {
        _invites.Children.Clear();
        var list = (invites ?? []).ToList();
        _invitesHeader.IsVisible = list.Count > 0;
        _invitesHeader.Text = Loc.TP("Folders_Who_PendingInvites", list.Count);
        foreach (var invite in list)
        {
            var cancel = new Button { Content = Loc.T("Common_Cancel") };
            var inviteId = invite.InviteId;
            cancel.Click += (_, _) => CancelInviteRequested?.Invoke(this, inviteId);
            _invites.Children.Add(Row(invite.DisplayName, invite.ExpiresText, cancel));
        }
    }

    private Control MemberRow(MemberViewModel member, bool isSelf)
    {
        var actions = new List<Control>();
        var userId = member.UserId;
        if (!isSelf && member.CanChangeToEditor) actions.Add(ActionButton(Loc.T("Role_Editor"), () => ChangeRoleRequested?.Invoke(this, (userId, "editor"))));
        if (!isSelf && member.CanChangeToReader) actions.Add(ActionButton(Loc.T("Role_Reader"), () => ChangeRoleRequested?.Invoke(this, (userId, "viewer"))));
        if (!isSelf && member.CanRemove) actions.Add(ActionButton(Loc.T("Devices_Revoke"), () => RemoveMemberRequested?.Invoke(this, userId)));
        if (member.CanNickname) actions.Add(ActionButton(Loc.T("Main_NicknameContactTitle"), () => NicknameRequested?.Invoke(this, userId)));
        var detail = string.Join(" · ", new[] { member.RoleDisplay, member.EmailLine, member.LastSeenText }.Where(s => !string.IsNullOrWhiteSpace(s)));
        return Row(member.DisplayName, detail, actions.ToArray());
    }

    private static Button ActionButton(string label, Action onClick)
    {
        var button = new Button { Content = label };
        button.Click += (_, _) => onClick();
        return button;
    }

    private static Control Row(string name, string detail, params Control[] actions)
    {
        var text = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = name, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                new TextBlock { Text = detail, Opacity = 0.7, TextTrimming = TextTrimming.CharacterEllipsis, IsVisible = detail.Length > 0 },
            },
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var action in actions) buttons.Children.Add(action);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(text);
        Grid.SetColumn(buttons, 1);
        grid.Children.Add(buttons);
        return grid;
    }
}
