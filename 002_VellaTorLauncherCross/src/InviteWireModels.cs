using System;

namespace VellaTor.Launcher.Cross
{
    // ---------------------------------------------------------------
    // Wire models for the folder-invite API. Mirror the server-side
    // contract in sender_server/Api/FolderInviteApi.cs.
    //
    // v3 invite envelope (CreateInviteV3 ← FolderEnvelopeV3).
    // The response carries EmailSent so the UI can show the
    // "email didn't send, copy link" honest path.
    // ReasonCode (precise diagnostic) stands apart from
    // UserMessage (polite display).
    // ---------------------------------------------------------------

    /// <summary>
    /// Body for POST /api/invites/create-v3. Authorisation travels as the
    /// signed JWT (sent as Authorization: Bearer header by the HTTP client).
    /// </summary>
    internal sealed record CreateInviteRequest(
        string FolderId,
        string CreatedByDeviceId,
        string CreatedByDeviceName,
        int ExpiresInMinutes,
        string? Email = null,
        string? E2eFolderKeyCiphertext = null,
        string? E2eFolderKeyNonce = null,
        // Null — server defaults to Folder for backward compatibility.
        string? Scope = null,
        // `downloader | sender`. Null defaults to "downloader" server-side.
        string? Role = null,
        // Requests Server-Agent:Enroll in addition to Folder:Join.
        // Requires the caller to hold a Server-Agent:Enroll grant. Omitted when null/false.
        bool? ServerAgentEnroll = null);

    /// <summary>
    /// Success response. Only the fields actually serialised are set —
    /// D-008 (server never invents a download_url; deep link is purely
    /// client-derived).
    /// </summary>
    public sealed record CreateInviteResponse(
        string InviteId,
        DateTimeOffset ExpiresAtUtc,
        string JoinUrl,
        bool EmailSent = false,
        string? ShortCode = null,
        bool EmailPending = false);

    /// <summary>
    /// Body for POST /api/invites/{id}/envelope — late-binding of the folder
    /// key (sender / server-agent client posts the wrapped key after invite
    /// creation).
    /// </summary>
    internal sealed record SetInviteEnvelopeRequest(
        string Ciphertext,
        string Nonce);
}
