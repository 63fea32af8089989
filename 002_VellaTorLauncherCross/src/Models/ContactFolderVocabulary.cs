/*
 * Turns wire strings for folder roles, membership states, contact statuses and presence into
 * enums, ignoring case and surrounding whitespace and falling back to Unknown, and turns roles and
 * states back into wire strings and resource keys.
 */
namespace VellaTor.Launcher.Cross.Models;

/// <summary>
/// Parses and formats the wire vocabulary of shared folders and contacts. The wire role `member` means
/// <see cref="FolderRole.Editor"/>, not `MembershipState.Active`; `viewer` names the read-only role.
/// </summary>
public static class ContactFolderVocabulary
{
    /// <summary>
    /// Null is treated as empty and so parses to Unknown; for example " Writer " trims and
    /// lowercases to "writer", giving Editor.
    /// </summary>
    public static FolderRole ParseRole(string wire) => (wire ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "owner" => FolderRole.Owner,
        "member" or "editor" or "writer" or "contributor" => FolderRole.Editor,
        "viewer" or "reader" => FolderRole.Reader,
        _ => FolderRole.Unknown,
    };

    /// <summary>
    /// Unlike the other parsers, an empty or null string here yields None rather than Unknown.
    /// </summary>
    public static MembershipState ParseMembershipState(string wire) => (wire ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "active" => MembershipState.Active,
        "pending" => MembershipState.Pending,
        "none" or "" => MembershipState.None,
        _ => MembershipState.Unknown,
    };

    public static ContactStatus ParseContactStatus(string wire) => (wire ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "active" => ContactStatus.Active,
        "removed" => ContactStatus.Removed,
        "blocked" => ContactStatus.Blocked,
        _ => ContactStatus.Unknown,
    };

    public static ContactPresence ParsePresence(string wire) => (wire ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "online" => ContactPresence.Online,
        "offline" => ContactPresence.Offline,
        "unavailable" => ContactPresence.Unavailable,
        _ => ContactPresence.Unknown,
    };

    /// <summary>
    /// A string without an offset is read as UTC, and any offset is converted so the result is in
    /// UTC; blank or unparseable input gives null.
    /// </summary>
    public static DateTimeOffset? ParseUtcTimestamp(string wire) =>
        string.IsNullOrWhiteSpace(wire) || !DateTimeOffset.TryParse(wire.Trim(), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed)
            ? null
            : parsed;

    /// <summary>
    /// Owner and Unknown have no shareable wire form and return null; running the role through
    /// ClampToShareableRole first always yields a string.
    /// </summary>
    public static string ToShareableWireRole(FolderRole role) => role switch
    {
        FolderRole.Editor => "member",
        FolderRole.Reader => "viewer",
        _ => null,
    };

    /// <summary>
    /// Owner and Unknown fall to Reader, so such a role is shared as read-only.
    /// </summary>
    public static FolderRole ClampToShareableRole(this FolderRole role) =>
        role is FolderRole.Editor or FolderRole.Reader ? role : FolderRole.Reader;

    /// <summary>
    /// Any value outside the three named roles, including Unknown, maps to "Role_Unknown".
    /// </summary>
    public static string RoleResourceKey(FolderRole role) => role switch
    {
        FolderRole.Owner => "Role_Owner",
        FolderRole.Editor => "Role_Editor",
        FolderRole.Reader => "Role_Reader",
        _ => "Role_Unknown",
    };

    public static string MembershipStateResourceKey(MembershipState state) => state switch
    {
        MembershipState.Active => "Access_State_Active",
        MembershipState.Pending => "Access_State_Pending",
        MembershipState.None => "Access_State_None",
        _ => "Access_State_Unknown",
    };
}
