namespace VellaTor.Launcher.Cross;

// Who a received row came from and the history proof it was committed with.
public sealed partial class TransferViewModel
{
    public string? CounterpartDisplayName { get; set; }

    public string? CounterpartServerDeviceId { get; set; }

    // The sender line's digest and sequence the receipt was verified against at commit.
    public string? HistoryDigest { get; set; }

    public string? HistorySion { get; set; }
}
