namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// One manual-transfer row as the relay lists it (incoming, sent and contact offers); read
/// case-insensitively. Timestamps stay the relay's strings and are parsed where shown.
/// </summary>
public sealed class ManualTransferDto
{
    public string Id { get; init; } = "";
    public string OriginalFileName { get; init; } = "";
    public long SizeBytes { get; init; }
    public string? ContentHash { get; init; }
    public string? Status { get; init; }
    public string? NoteText { get; init; }
    public string CreatedAtUtc { get; init; } = "";
    public string ExpiresAtUtc { get; init; } = "";
    public string? CounterpartUserId { get; init; }
    public string? SenderDisplayName { get; init; }
    public string? SenderDeviceId { get; init; }
    public string? SenderDeviceName { get; init; }
    public string? RecipientDisplayName { get; init; }
    public string? ReceiverDeviceId { get; init; }
    public string? ReceiverDeviceName { get; init; }
    public bool? ReceiverKeyStoreBlocked { get; init; }
    public string? BatchId { get; init; }
    public int? BatchIndex { get; init; }
    /// <summary>How many items the row's batch holds, when the relay says.</summary>
    public int? BatchItemCount { get; init; }
    /// <summary>The relay's end-to-end refusal code for a row it could not hand over, if any.</summary>
    public string? E2eRefusal { get; init; }
}
