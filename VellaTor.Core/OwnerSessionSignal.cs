using System.Globalization;

namespace VellaTor.Core;

/// <summary>
/// One signal from the owner's session-signal inbox: its delivery sequence, kind (grant, cancel,
/// disable...), an optional short value, the body the kind carries, and the requester addresses
/// the relay and the owner vouched for.
/// </summary>
public class OwnerSessionSignal
{
    public long Sequence { get; init; }
    public string Kind { get; init; } = "";
    public string? Value { get; init; }
    public string? FolderId { get; init; }
    public string Body { get; init; } = "";
    public string? RelayTrustedRemoteAddress { get; init; }
    public string? TrustedRemoteAddress { get; init; }
}

public static partial class CoreProductConstants
{
    /// <summary>The signal's value for logs and shutdown reasons: its value, else its sequence.</summary>
    public static string SignalValue(OwnerSessionSignal signal)
        => string.IsNullOrWhiteSpace(signal.Value) ? signal.Sequence.ToString(CultureInfo.InvariantCulture) : signal.Value;
}
