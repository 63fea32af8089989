/*
 * Turns folder-member and pending-invite DTOs into display-ready rows for the folder members list.
 * MemberViewModel.FromDto does all the work up front: it decides the shown name, initials, pending
 * state, presence text and chip colours from one DTO plus the current time, and stores them in
 * init-only properties. The permission flags are then derived from Role, IsPending,
 * CanManageMember and IsOtherAccount. PendingInviteViewModel does the same for invites, keeping
 * both a formatted local expiry text and the parsed expiry value.
 */
using System;
using System.Linq;
using Avalonia.Media;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Devices;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

public sealed class MemberViewModel
{
    public string EmailLine => ContactEmailLine.For(Email, DisplayName);
    public bool HasEmailLine => ContactEmailLine.Has(Email, DisplayName);
    public string UserId    { get; init; } = string.Empty;
    public string ParticipantId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Email     { get; init; } = string.Empty;
    public string Role      { get; init; } = string.Empty;
    public string RoleDisplay { get; init; } = string.Empty;
    public string Initials  { get; init; } = string.Empty;
    public string LastSeenText { get; init; } = string.Empty;
    public string JoinedText   { get; init; } = string.Empty;
    public bool IsPending   { get; init; }
    public bool CanManageMember { get; init; }
    public string Source { get; init; } = string.Empty;
    public bool IsOtherAccount { get; init; }
    public string AccountSourceText { get; init; } = string.Empty;
    public bool HasAccountSource => !string.IsNullOrWhiteSpace(AccountSourceText);
    public bool HasJoined => !string.IsNullOrWhiteSpace(JoinedText);
    /// <summary>
    /// Owners are never removable, and pending rows are not removable even for a manager; role
    /// changes follow the same gate.
    /// </summary>
    public bool CanRemove => CanManageMember && !IsPending && !string.Equals(Role, "owner", StringComparison.OrdinalIgnoreCase);
    public bool CanChangeRole => CanRemove;
    /// <summary>
    /// The two role targets are mutually exclusive: a "viewer" or "reader" member can only be
    /// raised to editor, and any other role, including an empty or unknown one, can only be lowered
    /// to reader.
    /// </summary>
    public bool CanChangeToEditor => CanChangeRole && (string.Equals(Role, "viewer", StringComparison.OrdinalIgnoreCase) || string.Equals(Role, "reader", StringComparison.OrdinalIgnoreCase));
    public bool CanChangeToReader => CanChangeRole && !string.Equals(Role, "viewer", StringComparison.OrdinalIgnoreCase) && !string.Equals(Role, "reader", StringComparison.OrdinalIgnoreCase);
    public bool CanNickname => !IsPending && IsOtherAccount;

    // Colors for avatar and role chip
    public IBrush AvatarColor  { get; init; } = Brushes.Gray;
    public IBrush RoleChipBg   { get; init; } = Brushes.Transparent;
    public IBrush RoleChipBorder { get; init; } = Brushes.Gray;
    public IBrush RoleChipFg   { get; init; } = Brushes.Gray;

    /// <summary>
    /// With collection-reset evidence (the roster carries owner-pending stamps), a member whose own
    /// grant still waits on the owner shows as pending whatever its status says.
    /// </summary>
    public static MemberViewModel FromDto(FolderMemberDto dto, DateTimeOffset now, bool canManageMember = false, bool collectionResetEvidence = false)
    {
        // A blank display name falls back to the raw user id, which may then be masked by the
        // opaque-id check below.
        var display = string.IsNullOrWhiteSpace(dto.UserDisplayName) ? dto.UserId : dto.UserDisplayName;
        var hideOpaque = LooksLikeOpaqueUserId(display);
        var name = hideOpaque
            ? Loc.TF("Members_UnnamedPerson", ShortIdSuffix(display))
            : display;
        var initials = hideOpaque ? "?" : BuildInitials(name);
        var avatarColor = AvatarColorFor(dto.UserId);

        // Pending comes from any of three signals; the owner-pending stamp only counts when the
        // caller passes collectionResetEvidence.
        var isPending = string.Equals(dto.Status, "pending", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(dto.Role, "pending", StringComparison.OrdinalIgnoreCase)
                     || (collectionResetEvidence && dto.OwnerPending);

        var source = dto.Source ?? string.Empty;
        var isOtherAccount = string.Equals(source, "other_account", StringComparison.OrdinalIgnoreCase);

        var roleDisplay = MapRoleDisplay(dto.Role);

        var (bg, border, fg) = RoleChipColors(roleDisplay, isPending);

        // Email: use dedicated field if provided; fall back to userId if it looks like an address
        var email = !string.IsNullOrWhiteSpace(dto.Email)
            ? dto.Email
            : dto.UserId.Contains('@') ? dto.UserId : string.Empty;

        var lastSeen = ParseUtc(dto.LastSeenAtUtc);
        // Other-account rows show only account-level freshness. Device names and
        // per-device last_seen are intentionally omitted from the shared folder context.
        string lastSeenText;
        // This branch covers other-account rows and any non-blank timestamp that fails to parse.
        // The literal "online" fails to parse, so it lands here and is shown as online.
        if (isOtherAccount || (!string.IsNullOrWhiteSpace(dto.LastSeenAtUtc) && lastSeen == null))
        {
            // An account-level online heartbeat is more specific than the
            // aggregate recency it also updates.
            if (string.IsNullOrWhiteSpace(dto.LastSeenAtUtc))
                lastSeenText = string.Empty;
            else if (string.Equals(dto.LastSeenAtUtc.Trim(), "online", StringComparison.OrdinalIgnoreCase)
                    || (lastSeen is { } online
                        && DevicePresencePolicy.IsContactOnline(online, now)))
                lastSeenText = Loc.T("Devices_Status_Online");
            else
                lastSeenText = ContactPresenceText.Format(
                    VellaTor.Launcher.Cross.Models.ContactStatus.Active,
                    ContactPresence.Offline,
                    lastSeen,
                    ContactSnapshotHealth.Fresh,
                    now,
                    dto.LastSeenAtUtc).Text;
        }
        else
        {
            // Same-account rows with a parsed timestamp show online under the device policy,
            // otherwise a relative age; a null lastSeen is passed straight to FormatTimeAgo.
            lastSeenText = lastSeen is { } s && DevicePresencePolicy.IsOnline(s, now)
                ? Loc.T("Devices_Status_Online")
                : LauncherHelpers.FormatTimeAgo(lastSeen);
        }

        return new MemberViewModel
        {
            UserId       = dto.UserId,
            ParticipantId = string.IsNullOrWhiteSpace(dto.ParticipantId) ? dto.UserId : dto.ParticipantId,
            DisplayName  = name,
            Email        = email,
            Role         = dto.Role,
            RoleDisplay  = roleDisplay,
            Initials     = initials,
            LastSeenText = lastSeenText,
            JoinedText   = FormatJoined(ParseUtc(dto.JoinedAtUtc)),
            IsPending       = isPending,
            CanManageMember = canManageMember,
            Source = source,
            IsOtherAccount  = isOtherAccount,
            AccountSourceText = AccountSourceLabel(source),
            AvatarColor   = avatarColor,
            RoleChipBg    = bg,
            RoleChipBorder = border,
            RoleChipFg    = fg,
        };
    }

    public static string RoleDisplayLabel(string role) => MapRoleDisplay(role);

    /// <summary>
    /// The "" or _ arm means any unrecognised role, such as "admin" or null, is labelled Editor.
    /// </summary>
    private static string MapRoleDisplay(string role) => (role ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "owner"  => Loc.T("Role_Owner"),
        "viewer" or "reader" => Loc.T("Role_Reader"),
        "" or _  => Loc.T("Role_Editor"),
    };

    private static string AccountSourceLabel(string source) => source.ToLowerInvariant() switch
    {
        "other_account" => Loc.T("Member_OnAnotherAccount"),
        "same_account"  => Loc.T("Member_OnYourAccount"),
        _               => string.Empty,
    };

    /// <summary>
    /// DateTimeOffset.TryParse returns false for null or unparseable text, so those give null; a
    /// string with no offset is read in the local offset.
    /// </summary>
    private static DateTimeOffset? ParseUtc(string? raw) =>
        DateTimeOffset.TryParse(raw, out var dt) ? dt : null;

    private static string FormatJoined(DateTimeOffset? utc) =>
        utc is null ? string.Empty : LauncherHelpers.FormatShortDate(utc.Value.LocalDateTime);

    internal static bool LooksLikeOpaqueUserId(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        // Anything containing '@' counts as a readable address and is never masked.
        if (text.Length == 0 || text.Contains('@'))
            return false;
        if (text.StartsWith("user-", StringComparison.OrdinalIgnoreCase))
            return true;
        // Example: "0123456789abcdef" (16 hex digits) is opaque, while a 15-digit hex string or
        // "Alice" is not.
        return text.Length >= 16 && text.All(Uri.IsHexDigit);
    }

    internal static string ShortIdSuffix(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        // Example: "0123456789abcdef" gives "cdef"; strings of four characters or fewer are
        // returned whole after trimming.
        return text.Length <= 4 ? text : text[^4..];
    }

    private static string BuildInitials(string name) => DisplayInitials.For(name);

    private static IBrush AvatarColorFor(string userId)
    {
        var colors = new[] { "#2D4A6A", "#3A2A10", "#1A3A2A", "#3A1A3A", "#2A3A1A" };
        // Masking with int.MaxValue clears the sign bit so the modulo index is never negative.
        // String hash codes in .NET are randomised per process, so the colour stays fixed for an
        // id only within one run.
        var idx = (userId.GetHashCode() & int.MaxValue) % colors.Length;
        return Brush(colors[idx]);
    }

    private static (IBrush bg, IBrush border, IBrush fg) RoleChipColors(string roleDisplay, bool isPending)
    {
        // Pending takes precedence over the role, so a pending owner still gets the pending
        // colours.
        if (isPending)
            return (Brush("#3A2A10"), Brush("#6A5A30"), Brush("#D4A040"));
        // The role is matched by comparing against localized labels, so this lookup stays in step
        // with MapRoleDisplay only while both use the same Loc keys.
        if (string.Equals(roleDisplay, Loc.T("Role_Owner"), StringComparison.OrdinalIgnoreCase))
            return (Brush("#1A3A2A"), Brush("#2A5A3A"), Brush("#55E49A"));
        if (string.Equals(roleDisplay, Loc.T("Role_Reader"), StringComparison.OrdinalIgnoreCase))
            return (Brush("#2A2A2A"), Brush("#4A4A4A"), Brush("#9AA7B4"));
        return (Brush("#1A2A3A"), Brush("#2A3A5A"), Brush("#5A9AE4"));
    }

    private static IBrush Brush(string color) =>
        new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.Parse(color));
}

public sealed class PendingInviteViewModel
{
    public string InviteId { get; init; } = string.Empty;
    public string? Scope { get; init; }
    public string Email { get; init; } = string.Empty;
    /// <summary>
    /// An invite without an email is listed under a generic invite-sent label instead of a blank
    /// name.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(Email)
        ? Email
        : Loc.T("Contacts_InviteSent");
    public string ExpiresText { get; init; } = string.Empty;
    public string Initials => "IN";
    public DateTimeOffset? ExpiresAtUtc { get; init; }

    public static PendingInviteViewModel FromDto(PendingInviteDto dto)
    {
        var utcStr = dto.ExpiresAtUtc;
        // The expiry text is shown in local time and left empty when the timestamp is missing or
        // unparseable.
        var expiresText = DateTimeOffset.TryParse(utcStr, out var dt)
            ? LauncherHelpers.FormatShortDateTime(dt.LocalDateTime)
            : string.Empty;
        return new PendingInviteViewModel
        {
            InviteId    = dto.InviteId,
            Scope       = dto.Scope,
            Email       = dto.Email ?? string.Empty,
            ExpiresText = expiresText,
            ExpiresAtUtc = DateTimeOffset.TryParse(utcStr, out var ud) ? ud : null,
        };
    }
}
