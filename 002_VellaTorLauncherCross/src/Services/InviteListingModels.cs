namespace VellaTor.Launcher.Cross.Services;

/// <summary>One pending invitation addressed to this account (GET pending invites).</summary>
public sealed record PendingInviteDto(
    string InviteId,
    string? FolderId,
    string? FolderDisplayName,
    string? Email,
    string? Scope,
    string? ExpiresAtUtc);

/// <summary>The pending invitations listing.</summary>
public sealed record PendingInvitesResponse(IReadOnlyList<PendingInviteDto> Invites);

/// <summary>What an invite link opens before it is accepted: folder or account, folder name, inviting device.</summary>
public sealed record InvitePreviewResponse(string? Scope, string? FolderDisplayName, string? CreatedByDeviceName);
