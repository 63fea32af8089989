namespace VellaTor.Launcher.Cross;

/// <summary>
/// An invite link read before it is spent (GET /api/invites/{id}?secret=): "ok", or why it cannot
/// be used ("already_used" with the relay's reason code).
/// </summary>
public sealed record ResolveInviteResponse(
    string Status,
    string? InviteId = null,
    string? FolderId = null,
    string? FolderName = null,
    string? Scope = null,
    string? CreatedByDeviceName = null,
    string? Role = null,
    string? InvitedBy = null,
    bool E2eEnabled = false,
    string? ReasonCode = null);
