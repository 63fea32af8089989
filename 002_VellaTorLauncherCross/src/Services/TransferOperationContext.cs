namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Who a transfer operation belongs to: relay, account, device and account generation, captured
/// when the work starts so late results can be dropped once the user switched account or relay.
/// </summary>
public sealed record TransferOperationContext(string Server, string? Owner, string Device, long Generation)
{
    public string RelayBaseUrl => Server;

    public string OwnerRelay => Server;

    public string? OwnerAccountId => Owner;

    public string? AccountId => Owner;

    public string DeviceId => Device;

    public long AccountGeneration => Generation;

    /// <summary>The identity a transfer-source refresh runs for: this context itself.</summary>
    public TransferOperationContext SourceOwner => this;

    /// <summary>Same relay, account, device and generation as <paramref name="other"/>.</summary>
    public bool Matches(TransferOperationContext? other)
        => other is not null && Owns(other.Owner, other.Server, other.Device, other.Generation);

    /// <summary>True when a record written under these owner parts belongs to this context.</summary>
    public bool Owns(string? account, string? relay, string? device, long generation)
        => Owner is not null
           && string.Equals(Owner, account, StringComparison.OrdinalIgnoreCase)
           && string.Equals(NormalizeRelay(Server), NormalizeRelay(relay), StringComparison.OrdinalIgnoreCase)
           && string.Equals(Device, device, StringComparison.Ordinal)
           && Generation == generation;

    private static string NormalizeRelay(string? relay) => (relay ?? string.Empty).Trim().TrimEnd('/');
}
