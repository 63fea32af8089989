namespace VellaTor.Launcher.Cross;

public sealed partial class TransferViewModel
{
    // Text a row builder localized for this row (batch rows set their own); null falls back to the defaults.
    private string? _directionText;

    /// <summary>Creation time in Unix milliseconds; 0 when the time is unknown.</summary>
    public long CreatedAtUnixMs => CreatedAtUtc == default ? 0 : CreatedAtUtc.ToUnixTimeMilliseconds();

    /// <summary>The localized status line a batch row builder sets, which the row's pill shows (BatchStatusText); the raw Status until one is set.</summary>
    public string StatusText
    {
        get => BatchStatusText ?? Status;
        set => BatchStatusText = value;
    }

    /// <summary>The sender's name as the row shows it (local nickname first), set by the row builder.</summary>
    public string ResolvedSenderName { get; set; } = "";

    /// <summary>The contact a sent row went to end-to-end, or null for received rows and rows without a contact.</summary>
    public string? SecureRecipientUserId =>
        IsSent && !string.IsNullOrWhiteSpace(CounterpartUserId) ? CounterpartUserId : null;
}
