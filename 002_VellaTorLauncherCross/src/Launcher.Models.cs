/*
 * Immutable positional records describe recent clipboard events, their sealed notes, the devices
 * that applied them and the outcome of a server health check. The event record works out a display
 * kind from its MIME content type, and it returns itself through NoteSealed only when a note is
 * attached.
 */
using System;
using System.Collections.Generic;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// ClipboardKind matches prefixes without regard to case, so "IMAGE/png" gives "image" and
/// "text/html; charset=utf-8" gives "rich_text". Anything else, such as "text/plain", gives "text".
/// </summary>
internal sealed record ClipboardRecentEventDto(
    long Id,
    string OriginPlatform,
    string OriginDeviceId,
    string ContentType,
    DateTimeOffset CreatedAtUtc,
    int TextLength,
    int PayloadBase64Length,
    bool Encrypted,
    string ClientEventId,
    int KeyVersion,
    IReadOnlyList<string>? RecipientDeviceIds = null,
    bool SaveToHistory = true,
    ClipboardRecentNoteDto? Note = null,
    bool? DeliveryWindowOpen = null)
{
    /// <summary>The content kind the history shows: "image", "rich_text" or "text".</summary>
    public string ClipboardKind => ContentType switch
    {
        _ when ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) => "image",
        _ when ContentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) => "rich_text",
        _ => "text",
    };

    /// <summary>The event when it carries a sealed comment; null otherwise.</summary>
    // Internal, so the record's printed members leave out this self reference.
    internal ClipboardRecentEventDto? NoteSealed => Note is null ? null : this;
}

internal sealed record ClipboardRecentNoteDto(
    string Ciphertext,
    string ClientEventId,
    int KeyVersion);

internal sealed record ClipboardRecentApplyDto(
    long EventId,
    string ReceiverPlatform,
    string ReceiverDeviceId,
    string ContentType,
    DateTimeOffset AppliedAtUtc,
    string? AppliedFormat = null);

/// <summary>
/// Only IsHealthy, Path and Message are required; the network status defaults to Unknown, and the
/// other optional details default to null or false.
/// </summary>
internal sealed record ServerHealthCheckResult(
    bool IsHealthy,
    string Path,
    string Message,
    int? LatencyMs = null,
    bool IsTransient = false,
    NetworkPathStatus NetworkStatus = NetworkPathStatus.Unknown,
    string? PublicIp = null,
    string? PublicIpCountry = null,
    bool IsDegradedDirectStream = false);
