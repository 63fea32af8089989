namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// One file row of the send composer: where it comes from, what the recipient will see, and
/// whether it can be sent (no <see cref="ErrorCode"/>). Source identity and stamp pin the exact
/// file version that was checked, so a later change is noticed before upload.
/// </summary>
public sealed record SendFileDraftItem
{
    public required string SourcePath { get; init; }
    public required string FileName { get; init; }
    public long SizeBytes { get; init; }

    /// <summary>Content fingerprint; two rows with the same one are duplicates.</summary>
    public string Fingerprint { get; init; } = string.Empty;

    public SendImportStatus Status { get; init; }

    /// <summary>The Send_Reject_ key of why the row cannot be sent, or null.</summary>
    public string? ErrorCode { get; init; }

    /// <summary>The reason key or text behind an unreadable row.</summary>
    public string? ErrorDetail { get; init; }

    /// <summary>Stable id of the file (inode or file id) when the platform gives one.</summary>
    public string? SourceIdentity { get; init; }

    /// <summary>Last write time (ticks, UTC) when the file was checked.</summary>
    public long SourceStamp { get; init; }

    public bool IsValid => ErrorCode is null;
}
