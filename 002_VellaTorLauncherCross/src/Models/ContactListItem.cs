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

    public string UserId => ContactUserId;

    /// <summary>The first character of the shown name, upper-cased; "?" when blank.</summary>
    public string Initial => string.IsNullOrWhiteSpace(EffectiveName) ? "?" : EffectiveName.Trim()[..1].ToUpperInvariant();

    /// <summary>The avatar colour: one of a fixed palette, chosen by the user id so it stays the same everywhere.</summary>
    public string Tint => TintPalette[(int)((uint)StableHash(ContactUserId) % (uint)TintPalette.Length)];

    /// <summary>The contact's shareable handle, when the roster carries one.</summary>
    public string? ContactCode { get; init; }

    /// <summary>The contact's avatar image (a local path or URL), when the roster carries one.</summary>
    public string? Avatar { get; init; }

    /// <summary>The folder this row's per-folder facts (standing, role) are read for; see <see cref="ForFolder"/>.</summary>
    public string? ScopeFolderId { get; init; }

    /// <summary>This contact with its per-folder facts read for <paramref name="folderId"/>.</summary>
    public ContactListItem ForFolder(string folderId) => this with { ScopeFolderId = folderId };

    private FolderPersonAccess? ScopeAccess =>
        ScopeFolderId is null ? null : FolderAccesses.FirstOrDefault(access => access.FolderId == ScopeFolderId);

    /// <summary>
    /// Standing on the scope folder: a member (granted or pending), rejected (an accept the full
    /// workspace refused), not shared (a live contact without access), else none.
    /// </summary>
    public FolderAccessStanding AccessStanding => ScopeAccess switch
    {
        { TriedToAcceptWhenFull: true } => FolderAccessStanding.Rejected,
        { IsGranted: true } or { State: MembershipState.Pending or MembershipState.Member } => FolderAccessStanding.Member,
        _ when ScopeFolderId is not null && Status is ContactStatus.Active or ContactStatus.Member => FolderAccessStanding.NotShared,
        _ => FolderAccessStanding.None,
    };

    public bool IsAdmin => ScopeAccess?.Role is FolderRole.Admin or FolderRole.Owner;

    public bool IsWriter => ScopeAccess?.Role is FolderRole.Editor or FolderRole.Illuminator;

    private static readonly string[] TintPalette = ["#5B8DEF", "#E57373", "#4DB6AC", "#FFB74D", "#9575CD", "#F06292", "#81C784", "#A1887F"];

    // string.GetHashCode is randomized per process; this one is not.
    private static int StableHash(string value)
    {
        unchecked
        {
            var hash = 17;
            foreach (var c in value) hash = hash * 31 + c;
            return hash;
        }
    }
}
