using System.Collections.Generic;
using System.Linq;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Models;

/// <summary>
/// One contact in the viewer's roster, together with that person's access to each of the
/// viewer's folders (FolderAccesses).
/// </summary>
public sealed record ContactListItem(string ContactUserId, string DisplayName, string Nickname,
    ContactStatus Status, ContactPresence Presence, long ContactRevision,
    IReadOnlyList<FolderPersonAccess> FolderAccesses,
    string? Email = null,
    string? ParticipantId = null,
    bool? CanSendFiles = null,
    System.DateTimeOffset? LastSeenAtUtc = null,
    string? LastSeenBucket = null)
{
    /// <summary>A roster row given by its status text and sort rank instead of a nickname and revision.</summary>
    public ContactListItem(string ContactUserId, string DisplayName, ContactStatus Status, ContactPresence Presence,
        string? StatusText, int SortRank, IReadOnlyList<FolderPersonAccess> People, string? Email = null)
        : this(ContactUserId, DisplayName, string.Empty, Status, Presence, 0, People, Email)
    {
        this.StatusText = StatusText;
        this.SortRank = SortRank;
    }

    /// <summary>A status line given with the row, if any.</summary>
    public string? StatusText { get; init; }

    /// <summary>Where the row sorts among the others (lower first).</summary>
    public int SortRank { get; init; }

    /// <summary>Files can go to this contact: not blocked or removed, and the relay has not said otherwise.</summary>
    public bool IsSendable => Status is ContactStatus.Active or ContactStatus.Member && CanSendFiles != false;

    // The display name: the viewer's own local nickname wins over the account-global display name.
    public string EffectiveName => string.IsNullOrWhiteSpace(Nickname) ? DisplayName : Nickname;

    /// <summary>The label used wherever a single contact is shown by name.</summary>
    public string DisplayLabel => ContactDisplayLabel.Primary(this);

    /// <summary>
    /// Builds a new list on every read. Granted covers both Active and OwnerMirror rows.
    /// </summary>
    public IReadOnlyList<FolderPersonAccess> GrantedFolders
        => FolderAccesses.Where(a => a.IsGranted).ToList();

    /// <summary>
    /// Same filter as GrantedFolders, without building a list.
    /// </summary>
    public int GrantedFolderCount => FolderAccesses.Count(a => a.IsGranted);

    /// <summary>
    /// Only Pending rows count, so a row whose accept was refused because the workspace was full
    /// still counts as a pending grant.
    /// </summary>
    public bool HasPendingGrant => FolderAccesses.Any(a => a.State == MembershipState.Pending);
}
