using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Timestamps are kept as raw strings, and the trailing members default to null when absent.
/// </summary>
public sealed record FolderMemberDto(
    string Id,
    string FolderId,
    string UserId,
    string Role,
    string InvitedByUserId,
    string JoinedAtUtc,
    string UserDisplayName,
    string? Source = null,
    string? Status = null,
    string? LastSeenAtUtc = null,
    string? Email = null,
    string? ParticipantId = null,
    // The member's access grant still waits on the owner (the relay's pending stamp).
    bool OwnerPending = false,
    // The device the row stands for, where the relay lists members per device.
    string? DeviceId = null);
