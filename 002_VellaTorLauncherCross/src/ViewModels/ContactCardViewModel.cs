using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// One contact card in the contact book. Cards compare by value (chips in order included), so an
/// unchanged roster keeps its rendered controls; the expanded flag is view state and not compared.
/// </summary>
public sealed partial record ContactCardViewModel(
    string ContactUserId,
    string DisplayName,
    string Initials,
    ContactStatus Status,
    IReadOnlyList<ContactCardViewModel.FolderChip> Chips,
    bool CanSendFiles,
    bool CanShareClipboard,
    bool IsStale)
{
    /// <summary>A folder I own that this contact holds (or was invited to: IsPending).</summary>
    public sealed record FolderChip(string FolderId, string FolderDisplayName, FolderRole Role, bool IsPending);

    /// <summary>Grants this contact holds in my folders that are confirmed, not just invited.</summary>
    public int ActiveGrantCount => Chips.Count(chip => !chip.IsPending);

    public bool IsBlocked => Status == ContactStatus.Blocked;

    public static string InitialsFor(string name) => DisplayInitials.For(name);

    /// <summary>
    /// Chips come from the folders I own (the ones whose access I can change), in folder-name order.
    /// Sending needs the relay's send path, an unblocked contact and a folder we both take part in,
    /// unless the relay says outright whether the contact accepts files.
    /// </summary>
    public static ContactCardViewModel FromContact(
        ContactListItem contact,
        IReadOnlySet<string>? ownedFolderIds,
        IReadOnlySet<string>? myActiveFolderIds,
        bool contactSendAvailable,
        bool contactClipboardAvailable,
        ContactSnapshotHealth health)
    {
        var chips = contact.FolderAccesses
            .Where(access => ownedFolderIds?.Contains(access.FolderId) == true
                             && (access.IsGranted || access.State == MembershipState.Pending))
            .OrderBy(access => access.FolderDisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(access => new FolderChip(access.FolderId, access.FolderDisplayName, access.Role,
                access.State == MembershipState.Pending))
            .ToArray();
        var usable = contact.Status != ContactStatus.Blocked;
        var sharesFolder = contact.FolderAccesses.Any(access => access.IsGranted && myActiveFolderIds?.Contains(access.FolderId) == true);
        var label = contact.DisplayLabel;
        return new ContactCardViewModel(
            contact.ContactUserId,
            label,
            InitialsFor(label),
            contact.Status,
            chips,
            contactSendAvailable && usable && (contact.CanSendFiles ?? sharesFolder),
            contactClipboardAvailable && usable,
            health != ContactSnapshotHealth.Fresh)
        {
            IsOnline = contact.Presence == ContactPresence.Online,
        };
    }

    public bool Equals(ContactCardViewModel? other)
        => other is not null
           && ContactUserId == other.ContactUserId
           && DisplayName == other.DisplayName
           && Initials == other.Initials
           && Status == other.Status
           && Chips.SequenceEqual(other.Chips)
           && CanSendFiles == other.CanSendFiles
           && CanShareClipboard == other.CanShareClipboard
           && IsStale == other.IsStale
           && IsOnline == other.IsOnline;

    public override int GetHashCode() => HashCode.Combine(ContactUserId, DisplayName, Status, Chips.Count);
}
