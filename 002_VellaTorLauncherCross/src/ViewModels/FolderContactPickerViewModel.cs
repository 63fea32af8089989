/*
 * Builds a share picker for one folder, with one row per active contact, seeded with that person's
 * current state and role in the folder. BuildDiff turns changed rows into operations that all
 * grant SelectedRole. RolesNotApplied reports rows where the chosen role would not take effect,
 * judging each person by any role staged in another open drawer and skipping people staged for
 * removal there.
 */
using System.Collections.ObjectModel;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.ViewModels;

public sealed class FolderContactPickerViewModel : IMembershipPickerViewModel
{
    public string FolderId { get; }
    public string FolderDisplayName { get; }

    public ObservableCollection<MembershipPickerRowViewModel> Rows { get; } = new();

    private VellaTor.Launcher.Cross.Models.FolderRole _selectedRole =
        VellaTor.Launcher.Cross.Models.FolderRole.Editor;

    /// <summary>
    /// Roles staged on another open drawer view of this folder (for example
    /// the folder's Share drawer). Keyed by person id. A staged role takes
    /// precedence over the row's committed role when deciding role notices.
    /// </summary>
    public IReadOnlyDictionary<string, FolderRole> DrawerStagedRoles { get; init; }
        = new Dictionary<string, FolderRole>(StringComparer.Ordinal);

    /// <summary>
    /// Person ids staged for removal in another drawer. RolesNotApplied issues no notice for them.
    /// </summary>
    public IReadOnlySet<string> DrawerStagedRemovals { get; init; }
        = new HashSet<string>(StringComparer.Ordinal);

    public FolderContactPickerViewModel(FolderAccessItem folder, IReadOnlyList<ContactListItem> contacts)
    {
        FolderId          = folder.FolderId;
        FolderDisplayName = folder.DisplayName;

        // A person listed twice in folder.People keeps the first entry. Ids compare ordinally.
        var lookup = folder.People
            .GroupBy(p => p.ContactUserId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // Contacts whose status is not ContactStatus.Active get no row, and row order follows
        // contacts.
        foreach (var contact in contacts.Where(c => c.Status == ContactStatus.Active))
        {
            lookup.TryGetValue(contact.ContactUserId, out var access);
            // The detail line is a resource key chosen by whether the contact holds any folder
            // grant. For example, a GrantedFolderCount of 2 gives Contacts_Card_ContactOnly and 0
            // gives Contacts_Card_NoFolders.
            Rows.Add(MembershipPickerRowViewModel.CreateLocalized(
                targetId:    contact.ContactUserId,
                displayName: contact.DisplayLabel,
                detailResourceKey: contact.GrantedFolderCount > 0
                                 ? "Contacts_Card_ContactOnly"
                                 : "Contacts_Card_NoFolders",
                state:       access?.State ?? MembershipState.None,
                role:        access?.Role ?? FolderRole.Unknown,
                email:       contact.Email));
        }
    }

    public string Title => VellaTor.Core.Localization.Loc.T("Share_Picker_Title");
    public string? SubtitleResourceKey => "Share_Picker_Subtitle";
    public string? SubtitleOverride => FolderDisplayName;
    public string SectionLabelResourceKey => "Share_Picker_SectionContacts";
    public string EmptyResourceKey => "Share_Picker_NoContacts";
    public string ConfirmResourceKey  => "Share_Picker_Send";
    public string NoteResourceKey     => "Share_Picker_Note";

    public bool ShowEmailInvite => true;

    public string? EmailInviteFolderId => FolderId;

    /// <summary>
    /// ShowEmailInvite is always true here, so the role choice always shows, even when there are no
    /// rows.
    /// </summary>
    public bool ShowRoleChoice => ShowEmailInvite || Rows.Any(r => r.CurrentState == MembershipState.None);

    public FolderRole SelectedRole
    {
        get => _selectedRole;
        set => _selectedRole = value.ClampToShareableRole();
    }

    /// <summary>
    /// The folder is fixed and each changed row's id is the contact, the reverse of the
    /// contact-side picker. IntentRevision is copied from the row.
    /// </summary>
    public IReadOnlyList<MembershipChangeOperation> BuildDiff()
    {
        return Rows
            .Where(r => r.HasChange)
            .Select(r => MembershipChangeOperation.For(
                folderId:  FolderId,
                contactUserId: r.TargetId,
                operation: r.Operation,
                grantRole: SelectedRole)
                with { IntentRevision = r.IntentRevision })
            .ToList();
    }

    /// <summary>
    /// A staged role wins over the committed one. A row committed as one role but staged as another
    /// in the Share drawer is judged by the staged role.
    /// </summary>
    private FolderRole EffectiveRole(MembershipPickerRowViewModel row) =>
        DrawerStagedRoles.TryGetValue(row.TargetId, out var staged) ? staged : row.CurrentRole;

    /// <summary>
    /// Notices here cannot open the role editor. CurrentRole reports the effective role, not the
    /// committed one.
    /// </summary>
    public IReadOnlyList<RoleNotAppliedNotice> RolesNotApplied()
    {
        var grantRole = SelectedRole;
        return Rows
            .Where(r => !DrawerStagedRemovals.Contains(r.TargetId)
                        && RoleNotAppliedNotice.Applies(r, grantRole, EffectiveRole(r)))
            .Select(r => new RoleNotAppliedNotice(
                FolderId:         FolderId,
                ContactUserId:    r.TargetId,
                PersonName: r.TargetDisplayName,
                FolderName: FolderDisplayName,
                CurrentRole:      EffectiveRole(r),
                ChosenRole:      grantRole,
                CanOpenRoleEditor: false))
            .ToList();
    }
}
