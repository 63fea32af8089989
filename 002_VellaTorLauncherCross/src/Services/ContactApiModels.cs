/*
 * Data-transfer objects that System.Text.Json fills from the contacts snapshot response. A
 * top-level snapshot holds a revision, lists of contact summaries, folder overviews and
 * contact-folder access rows, and each contact may carry a presence object. JsonPropertyName pins
 * each property to its camelCase wire key, so renaming a C# property leaves the JSON contract
 * unchanged.
 */
using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Root of the snapshot; every list is nullable, so an omitted list reads as null, while a list
/// sent as [] reads as an empty list.
/// </summary>
public sealed class MeContactsSnapshotWire
{
    /// <summary>
    /// A long rather than long?, so a response without this key deserializes to 0 instead of null.
    /// </summary>
    [JsonPropertyName("snapshotRevision")]
    public long SnapshotRevision { get; set; }

    [JsonPropertyName("capability")]
    public string? Capability { get; set; }

    [JsonPropertyName("contacts")]
    public List<ContactSummaryWire>? Contacts { get; set; }

    [JsonPropertyName("folderOverviews")]
    public List<FolderOverviewWire>? FolderOverviews { get; set; }

    [JsonPropertyName("contactFolderAccesses")]
    public List<ContactFolderAccessWire>? ContactFolderAccesses { get; set; }

    /// <summary>Whether the caller shares presence with contacts; null when the server omits the field.</summary>
    [JsonPropertyName("sharePresence")]
    public bool? SharePresence { get; set; }
}

/// <summary>
/// One contact row; only Revision is a value type, so it alone reads as 0 rather than null when the
/// key is absent.
/// </summary>
public sealed class ContactSummaryWire
{
    /// <summary>Whether the caller may send files to this contact; null when the server omits the field.</summary>
    [JsonPropertyName("canSendFiles")]
    public bool? CanSendFiles { get; set; }

    [JsonPropertyName("participantId")]
    public string? ParticipantId { get; set; }

    [JsonPropertyName("contactUserId")]
    public string? ContactUserId { get; set; }

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("nickname")]
    public string? Nickname { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("revision")]
    public long Revision { get; set; }

    [JsonPropertyName("presence")]
    public ContactPresenceWire? Presence { get; set; }
}

/// <summary>
/// Both presence fields stay raw strings; no enum mapping happens here.
/// </summary>
public sealed class ContactPresenceWire
{
    [JsonPropertyName("state")]
    public string? State { get; set; }

    [JsonPropertyName("lastSeenBucket")]
    public string? LastSeenBucket { get; set; }
}

/// <summary>
/// The bool and int fields fall back to false and 0 when absent, which cannot be told apart from a
/// server that sent false or 0.
/// </summary>
public sealed class FolderOverviewWire
{
    [JsonPropertyName("folderId")]
    public string? FolderId { get; set; }

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("ownerUserId")]
    public string? OwnerUserId { get; set; }

    [JsonPropertyName("ownerDisplayName")]
    public string? OwnerDisplayName { get; set; }

    [JsonPropertyName("myRole")]
    public string? MyRole { get; set; }

    [JsonPropertyName("membershipStatus")]
    public string? MembershipStatus { get; set; }

    [JsonPropertyName("isOwner")]
    public bool IsOwner { get; set; }

    [JsonPropertyName("enabledOwnDeviceCount")]
    public int EnabledOwnDeviceCount { get; set; }

    [JsonPropertyName("roleUpgradeRequested")]
    public bool RoleUpgradeRequested { get; set; }

    /// <summary>
    /// Kept as an unparsed string, so any timestamp format the server sends passes through
    /// unchanged.
    /// </summary>
    [JsonPropertyName("seatRefusedAtUtc")]
    public string? SeatRefusedAtUtc { get; set; }
}

/// <summary>
/// Pairs a contact (ContactUserId, DisplayName, ContactStatus) with a folder (FolderId,
/// FolderDisplayName) and that contact's role and membership state on the folder.
/// </summary>
public sealed class ContactFolderAccessWire
{
    [JsonPropertyName("contactStatus")]
    public string? ContactStatus { get; set; }

    [JsonPropertyName("sourceInvitationId")]
    public string? SourceInvitationId { get; set; }

    [JsonPropertyName("contactUserId")]
    public string? ContactUserId { get; set; }

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("folderId")]
    public string? FolderId { get; set; }

    [JsonPropertyName("folderDisplayName")]
    public string? FolderDisplayName { get; set; }

    [JsonPropertyName("role")]
    public string? Role { get; set; }

    [JsonPropertyName("membershipStatus")]
    public string? MembershipStatus { get; set; }

    [JsonPropertyName("isFolderOwner")]
    public bool IsFolderOwner { get; set; }

    [JsonPropertyName("roleUpgradeRequested")]
    public bool RoleUpgradeRequested { get; set; }

    [JsonPropertyName("seatRefusedAtUtc")]
    public string? SeatRefusedAtUtc { get; set; }
}
