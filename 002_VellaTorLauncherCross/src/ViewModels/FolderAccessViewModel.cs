/*
 * Builds the access drawer model for one shared folder: the static FromFolder factory turns a
 * FolderAccessItem, the viewer's own device rows, contact lookups and an action policy into a
 * filled instance. The folder label, owner name and local path are settled once, at construction.
 * Member and pending-membership rows are sorted and added to both People and Memberships.
 * Invitation rows, shown only to the owner, go to both People and Invitations. The text and flag
 * properties read these collections each time they are evaluated, so section counts and
 * HasStagedChanges follow the rows present at that moment.
 */
using System.Collections.ObjectModel;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.ViewModels;

public sealed class FolderAccessViewModel
{
    public required string FolderId { get; init; }
    public required string FolderDisplayName { get; set; }
    /// <summary>Full local path of the folder on this device. May be empty/whitespace.</summary>
    public string FolderLocalPath { get;
        init; } = string.Empty;

    /// <summary>Display-ready, shortened form of <see cref="FolderLocalPath"/> so a long deep path
    /// cannot visually overflow the header region.</summary>
    public string FolderLocalPathDisplay
        => FolderPathDisplay.Shorten(FolderLocalPath);
    /// <summary>
    /// A whitespace-only path counts as absent, the same test Shorten uses before it returns an
    /// empty string.
    /// </summary>
    public bool HasFolderLocalPath
        => !string.IsNullOrWhiteSpace(FolderLocalPath);
    
    public required bool IsOwnedByMe { get; init; }
    public required string OwnerDisplayName { get; init; }
    public required string OwnerInitials { get; init; }
    public ObservableCollection<FolderAccessDeviceViewModel> Devices { get; }
        = new();

    public ObservableCollection<FolderAccessPersonViewModel> People { get; }
        = new();

    public string Title
        => Loc.TF("Access_Title", FolderDisplayName);

    public string OwnerDetailText
        => IsOwnedByMe
            ? Loc.T("Access_Owner_You")
            : Loc.T("Access_Owner_GrantedToYou");

    public string OwnerRoleText
        => Loc.T("Role_Owner");

    public string DevicesSectionTitle
        => Loc.TF("Access_Section_MyDevices", Devices.Count);

    /// <summary>
    /// Memberships holds active and pending member rows only, so this count leaves out invitation
    /// rows.
    /// </summary>
    public string MembershipsSectionTitle
        => Loc.TF("Access_Section_Members", Memberships.Count);

    public string InvitationsSectionTitle
        => Loc.TF("Access_Section_Invitations", Invitations.Count);

    public ObservableCollection<FolderAccessPersonViewModel> Memberships { get; } = new();

    public ObservableCollection<FolderAccessPersonViewModel> Invitations { get; } = new();

    public bool HasInvitations
        => Invitations.Count > 0;

    /// <summary>
    /// People holds both member and invitation rows, so this is true when either kind exists.
    /// </summary>
    public bool HasPeople
        => People.Count > 0;

    public string EmptyPeopleText
        => Loc.T(IsOwnedByMe
            ? "Access_NoPeople"
            : "Access_NoOtherPeople");

    /// <summary>
    /// Invitation rows are in People too, so a staged removal of an invite also counts here.
    /// </summary>
    public bool HasStagedChanges
        => Devices.Any(d => d.HasStagedChange)
           || People.Any(p => p.HasStagedRoleChange || p.IsPendingRemoval);

    /// <summary>
    /// Only the factory can set this, copying actionPolicy.CanManagePeople; the same holds for
    /// CanLeaveFolder from CanLeave.
    /// </summary>
    public bool CanAddPeople { get; private init; }

    public bool CanLeaveFolder { get; private init; }

    /// <summary>The drawer for a folder shown under this device's own name for it, without outstanding invitations.</summary>
    public static FolderAccessViewModel FromFolder(
        FolderAccessItem folder,
        IReadOnlyList<FolderAccessDeviceViewModel> ownDevices,
        IReadOnlyDictionary<string, string> contactNames,
        FolderActionPolicyResult actionPolicy,
        string? highlightContactUserId,
        string? localDisplayName,
        IReadOnlyDictionary<string, string>? contactEmails)
        => FromFolder(folder, ownDevices, contactNames, actionPolicy, highlightContactUserId,
            outstandingInvitations: null, contactEmails, folderDisplayLabel: localDisplayName);

    /// <summary>
    /// Main factory; the short overload passes no outstanding invitations, so drawers built through
    /// it never show invitation rows.
    /// </summary>
    public static FolderAccessViewModel FromFolder(
        FolderAccessItem folder,
        IReadOnlyList<FolderAccessDeviceViewModel> ownDevices,
        IReadOnlyDictionary<string, string> contactNames,
        FolderActionPolicyResult actionPolicy,
        string? highlightContactUserId = null,
        IReadOnlyList<PendingInviteViewModel>? outstandingInvitations = null,
        IReadOnlyDictionary<string, string>? contactEmails = null,
        string? folderDisplayLabel = null,
        string? selfEmail = null)
    {
        // For a folder owned by someone else, a non-blank contact-book name wins over the name
        // stored on the folder; a blank contact entry falls back to folder.OwnerDisplayName.
        var ownerName = folder.IsOwner
            ? Loc.T("Access_Owner_Me")
            : contactNames.TryGetValue(folder.OwnerUserId, out var n) && !string.IsNullOrWhiteSpace(n)
                ? n
                : folder.OwnerDisplayName;
        
        // A non-blank folderDisplayLabel replaces the folder's own DisplayName, so the title can
        // use this device's name for the folder.
        var viewModel = new FolderAccessViewModel
        {
            FolderId = folder.FolderId,
            FolderDisplayName = string.IsNullOrWhiteSpace(folderDisplayLabel)
                ? folder.DisplayName
                : folderDisplayLabel,
            FolderLocalPath = folder.LocalPath,
            IsOwnedByMe = folder.IsOwner,
            OwnerDisplayName = ownerName,
            OwnerInitials = ContactCardViewModel.InitialsFor(ownerName),
            CanAddPeople = actionPolicy.CanManagePeople,
            CanLeaveFolder = actionPolicy.CanLeave
        };

        foreach (var device in ownDevices)
            viewModel.Devices.Add(device);

        // Active member rows, then pending membership rows.
        var pending = PendingFolderInvitations.For(folder, outstandingInvitations);

        // The folder owner is left out because the header shows the owner. The order is active
        // before pending, then Owner, Editor, Reader, then any other role, then the resolved name
        // compared case-insensitively. For example, an active Reader named "Zed" is listed before
        // a pending Editor named "Ann".
        foreach (var person in folder.People
                     .Where(p => p.State == MembershipState.Active)
                     .Concat(pending.Memberships)
                     .Where(p => !p.IsFolderOwner)
                     .OrderBy(p => p.State == MembershipState.Pending ? 1 : 0)
                     .ThenBy(p => p.Role switch
                     {
                         FolderRole.Owner => 0,
                         FolderRole.Editor => 1,
                         FolderRole.Reader => 2,
                         _ => 3
                     })
                     .ThenBy(p => ResolvePersonName(p, contactNames), StringComparer.CurrentCultureIgnoreCase))
        {
            var displayName = ResolvePersonName(person, contactNames);

            // Editing, revoke, upgrade-request and full-folder flags are only set when the viewer
            // owns the folder. Email stays empty when no email map is given or it has no entry for
            // this contact.
            var personViewModel = new FolderAccessPersonViewModel
            {
                ContactUserId = person.ContactUserId,
                DisplayName = displayName,
                Email = contactEmails is not null && contactEmails.TryGetValue(person.ContactUserId, out var em) ? em : string.Empty,
                IsKnownContact = contactNames.ContainsKey(person.ContactUserId),
                Initials = ContactCardViewModel.InitialsFor(displayName),
                Role = person.Role,
                State = person.State,
                ContactStatus = person.ContactStatus,
                IsHighlighted = string.Equals(person.ContactUserId, highlightContactUserId, StringComparison.Ordinal),
                CanEditRole = folder.IsOwner && person.CanEditRole,
                CanRevoke = folder.IsOwner && (person.IsGranted || person.RevokeIsInvitation),
                RoleUpgradeRequested = folder.IsOwner && person.RoleUpgradeRequested,
                TriedToAcceptWhenFull = folder.IsOwner && person.TriedToAcceptWhenFull,
                AvatarColor = ContactPalette.AvatarFor(person.ContactUserId)
            };

            viewModel.People.Add(personViewModel);
            viewModel.Memberships.Add(personViewModel);
        }

        // Owner-only rows for invitations that are still pending.
        if (folder.IsOwner && outstandingInvitations is not null)
        {
            foreach (var invitation in pending.Invitations.OrderBy(
                         i => i.DisplayName,
                         StringComparer.CurrentCultureIgnoreCase))
            {
                // Invite rows have no user id, so ContactUserId is empty and the avatar colour is
                // keyed by InviteId instead. The role is Unknown and the row can always be
                // revoked.
                var invitationViewModel = new FolderAccessPersonViewModel
                {
                    ContactUserId = string.Empty,
                    InviteId = invitation.InviteId,
                    DisplayName = invitation.DisplayName,
                    IsSelfInvite = PendingFolderInvitations.IsSelf(invitation.Email, selfEmail),
                    Email = invitation.Email,
                    Initials = invitation.Initials,
                    Role = FolderRole.Unknown,
                    State = MembershipState.Pending,
                    CanEditRole = false,
                    CanRevoke = true,
                    AvatarColor = ContactPalette.AvatarFor(invitation.InviteId)
                };

                viewModel.People.Add(invitationViewModel);
                viewModel.Invitations.Add(invitationViewModel);
            }
        }

        return viewModel;
    }
    
    /// <summary>
    /// A contact-book entry is used even when it is blank; otherwise the person's non-blank
    /// DisplayName is used, then the raw ContactUserId. The same result serves as sort key and
    /// shown name, so the list order matches the names on screen.
    /// </summary>
    private static string ResolvePersonName(FolderPersonAccess person, IReadOnlyDictionary<string, string> contactNames)
        => contactNames.TryGetValue(person.ContactUserId, out var contactName)
            ? contactName
            : string.IsNullOrWhiteSpace(person.DisplayName)
                ? person.ContactUserId
                : person.DisplayName;
}
