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

    /// <summary>The account participant the work runs as, when the capturer knows it; empty otherwise.</summary>
    public Guid ParticipantId { get; init; }

    /// <summary>The relay's place in the saved relay list; -1 when it is not a saved one.</summary>
    public int ServerIndex { get; init; } = -1;

    /// <summary>The relay address as entered.</summary>
    public string BaseUrl => Server;

    /// <summary>The saved relay's label, when it has one.</summary>
    public string? Label { get; init; }

    /// <summary>Cancels work begun under this context; none unless the capturer supplies one.</summary>
    public CancellationToken CancellationToken { get; init; }

    /// <summary>The identity a transfer-source refresh runs for: this context itself.</summary>
    public TransferOperationContext SourceOwner => this;

    /// <summary>
    /// The context of work running under a poll lifetime: its relay, the identity's account (the
    /// lifetime's when blank), the device and the generation the lifetime began in.
    /// </summary>
    internal static TransferOperationContext Capture(ITransferOwnerLifetime lifetime, string device, VellaTor.Core.Auth.AccountStorageBinding identity) =>
        new(lifetime.ServerUrl, string.IsNullOrWhiteSpace(identity.AccountUserId) ? lifetime.AccountUserId : identity.AccountUserId, device,
            lifetime.AccountGeneration) { CancellationToken = lifetime.Token };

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

/// <summary>A lifetime stamped with the relay, account and account generation it was started for.</summary>
internal interface ITransferOwnerLifetime
{
    string ServerUrl { get; }
    string AccountUserId { get; }
    long AccountGeneration { get; }
    CancellationToken Token { get; }
}

internal static class TransferOperationContextPresence
{
    extension(TransferOperationContext? context)
    {
        /// <summary>A context was captured (caches read it as "has a value yet").</summary>
        public bool HasValue => context is not null;
    }
}
