/*
 * Builds a membership picker for one contact, with one row per folder the user can grant access
 * to, seeded with that contact's current state and role there. The rows record the user's toggles.
 * BuildDiff turns changed rows into operations that all carry the single SelectedRole, and
 * RolesNotApplied reports rows for which RoleNotAppliedNotice.Applies holds against that role.
 */
using System.Collections.ObjectModel;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.ViewModels;

public sealed class ContactFolderPickerViewModel : IMembershipPickerViewModel
{
    public string ContactUserId { get; }
    public string ContactDisplayName { get; }
    public string ContactEmail { get; }

    public ObservableCollection<MembershipPickerRowViewModel> Rows { get; } = new();

    private VellaTor.Launcher.Cross.Models.FolderRole _selectedRole =
        VellaTor.Launcher.Cross.Models.FolderRole.Editor;

    public ContactFolderPickerViewModel(
        VellaTor.Launcher.Cross.Models.ContactListItem contact,
        IReadOnlyList<FolderAccessItem> allFolders)
    {
        ContactUserId = contact.ContactUserId;
        ContactDisplayName = contact.DisplayLabel;
        ContactEmail = contact.Email ?? string.Empty;

        // Grouping before ToDictionary means a folder listed twice in FolderAccesses keeps its
        // first entry instead of throwing. Ids compare ordinally.
        var lookup = contact.FolderAccesses
            .GroupBy(a => a.FolderId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // Folders without CanGrantAccess get no row, and row order follows allFolders.
        foreach (var folder in allFolders.Where(f => f.CanGrantAccess))
        {
            // With no access entry, access stays null, so the row starts at MembershipState.None
            // with FolderRole.Unknown.
            lookup.TryGetValue(folder.FolderId, out var access);
            Rows.Add(MembershipPickerRowViewModel.Create(
                targetId:    folder.FolderId,
                displayName: folder.DisplayName,
                detail:      FolderPathDisplay.Shorten(folder.LocalPath),
                state:       access?.State ?? MembershipState.None,
                role:        access?.Role ?? FolderRole.Unknown));
        }
    }

    public string Title
        => VellaTor.Core.Localization.Loc.TF("Contacts_Picker_Title", ContactDisplayName);
    public string? SubtitleResourceKey => "Contacts_Picker_Subtitle";
    public string? SubtitleOverride => ContactEmailLine.For(ContactEmail);
    public string SectionLabelResourceKey => "Contacts_Picker_SectionMyFolders";
    public string ConfirmResourceKey => "Contacts_Picker_Save";
    public string NoteResourceKey => "Contacts_Picker_Note";
    public string EmptyResourceKey => "Contacts_Picker_NoOwnedFolders";

    /// <summary>
    /// True once any row has no membership yet. With no rows it is false.
    /// </summary>
    public bool ShowRoleChoice => Rows.Any(r => r.CurrentState == MembershipState.None);

    public bool ShowEmailInvite => false;
    public string? EmailInviteFolderId => null;

    public FolderRole SelectedRole
    {
        get => _selectedRole;
        // The stored role is the result of ClampToShareableRole, not the raw assigned value.
        set => _selectedRole = value.ClampToShareableRole();
    }

    /// <summary>
    /// Yields one operation per changed row. The row's id is the folder, the contact is fixed, and
    /// the row's IntentRevision is copied onto the operation through a with-expression.
    /// </summary>
    public IReadOnlyList<MembershipChangeOperation> BuildDiff()
    {
        return Rows
            .Where(r => r.HasChange)
            .Select(r => MembershipChangeOperation.For(
                folderId:  r.TargetId,
                contactUserId: ContactUserId,
                operation: r.Operation,
                grantRole: SelectedRole)
                with { IntentRevision = r.IntentRevision })
            .ToList();
    }

    public IReadOnlyList<RoleNotAppliedNotice> RolesNotApplied()
    {
        // Read once so that every Applies test and every notice uses the same role. Notices from
        // this picker allow opening the role editor.
        var grantRole = SelectedRole;
        return Rows
            .Where(r => RoleNotAppliedNotice.Applies(r, grantRole))
            .Select(r => new RoleNotAppliedNotice(
                FolderId:         r.TargetId,
                ContactUserId:    ContactUserId,
                PersonName: ContactDisplayName,
                FolderName: r.TargetDisplayName,
                CurrentRole:      r.CurrentRole,
                ChosenRole:      grantRole,
                CanOpenRoleEditor: true))
            .ToList();
    }
}
