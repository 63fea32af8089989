using System;
using Avalonia.Media;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross;

// ---------------------------------------------------------------------------
// IncomingTransferViewModel
// ---------------------------------------------------------------------------

/// <summary>
/// Represents one received file shown in the downloads list.
/// </summary>
internal sealed class IncomingTransferViewModel
{
    public string Id                  { get; set; } = "";
    /// <summary>The relay's transfer id (the same as Id).</summary>
    public string TransferId          => Id;
    public string FileName            { get; set; } = "";
    public string SenderDeviceName    { get; set; } = "";
    public string ContentHash         { get; set; } = "";
    public string SizeText            { get; set; } = "";
    public long   SizeBytes           { get; set; }
    public string TimeAgo             { get; set; } = "";
    public string? NoteText           { get; set; }
    /// <summary>The name the sender gave the file (the same as FileName).</summary>
    public string OriginalFileName    => FileName;
}

// ---------------------------------------------------------------------------
// ShareLinkItemViewModel / ShareLinkSummaryViewModel
// ---------------------------------------------------------------------------

/// <summary>
/// A file row shown inside a share link summary card.
/// </summary>
internal sealed class ShareLinkItemViewModel
{
    public string Id       { get; set; } = "";
    public string FileName { get; set; } = "";
    public string MetaText { get; set; } = "";
    public long   SizeBytes { get; set; }
}

/// <summary>
/// Summary card for one share link.
/// </summary>
public sealed class ShareLinkSummaryViewModel
{
    public string Id           { get; set; } = "";
    public string FileName     { get; set; } = "";
    public string RecipientLabel { get; set; } = "";
    public string StatsText    { get; set; } = "";
    public string MetaText     { get; set; } = "";
    public long SizeBytes { get; set; }
    private bool? _isActive;
    /// <summary>As its creator set it; a link read from the relay's list is active while neither revoked nor expired.</summary>
    public bool IsActive { get => _isActive ?? (!IsRevoked && !IsExpired); set => _isActive = value; }
    public bool IsRevoked { get; set; }
    public bool IsExpired { get; set; }
    /// <summary>
    /// Only IsActive is consulted here. The revoked and expired flags do not affect this.
    /// </summary>
    public bool CanRevoke => IsActive;
    /// <summary>
    /// The Id suffix gives each row its own automation id, so a specific link's revoke button can
    /// be targeted.
    /// </summary>
    public string RevokeAutomationId => "ShareLinkRevoke_" + Id;
    public string? Url { get; set; }
    public string? SourcePath { get; set; }
    /// <summary>
    /// Copy and reveal actions are offered only when there is non-blank text to act on.
    /// </summary>
    public bool CanCopyLink => !string.IsNullOrWhiteSpace(Url);
    public bool CanRevealFile => !string.IsNullOrWhiteSpace(SourcePath);
    /// <summary>The relay's name for <see cref="FileName"/>.</summary>
    public string OriginalFileName { get => FileName; set => FileName = value; }
    /// <summary>The link needs its privacy secret (the part after '#') to open.</summary>
    public bool HasPrivacySecret { get; set; }
    /// <summary>Round-trip ("O") UTC timestamps as the relay reported them.</summary>
    public string CreatedAt { get; set; } = "";
    public string ExpiresAt { get; set; } = "";
    public long Downloads { get; set; }
    /// <summary>Null when the link has no download limit.</summary>
    public long? DownloadLimit { get; set; }
    public string? RecipientEmail { get; set; }
    public string? NoteText { get; set; }
    /// <summary>This install keeps what it needs to open the link in its own app.</summary>
    public bool OwnAppOpenContext { get; set; }
}
public sealed record FolderStackAvatarViewModel(
    string Id,
    string Initials,
    string FullName,
    bool IsActive = true)
{
    public static FolderStackAvatarViewModel For(string? id, string? fullName, bool isActive = true)
    {
        var normalizedName = (fullName ?? string.Empty).Trim();
        // Takes only the first character, without changing its case. An empty or whitespace-only
        // name gives "?".
        var initial = normalizedName.Length == 0 ? "?" : normalizedName[..1];
        return new FolderStackAvatarViewModel(id!, initial, normalizedName, isActive);
    }
}
