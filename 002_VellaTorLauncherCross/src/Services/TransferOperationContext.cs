using VellaTor.Core.Auth;
using VellaTor.Core.Crypto;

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

    /// <summary>The contact participant (relay origin, user, e-mail) the context was captured for; null when none.</summary>
    public AccountStorageBinding? ParticipantId { get; init; }

    /// <summary>Reads the account bearer for this context; the capturer supplies it (null answer while signed out or stale).</summary>
    public Func<TransferOperationContext, Task<string?>>? AuthHeaderSource { get; init; }

    /// <summary>Refreshes the account bearer for this context.</summary>
    public Func<TransferOperationContext, CancellationToken, Task<string?>>? AuthRefreshSource { get; init; }

    /// <summary>Reads the account key of this context's account at a key version.</summary>
    internal Func<TransferOperationContext, int, SecureStoreRead<AccountKey>>? AccountKeySource { get; init; }

    /// <summary>The bearer for work under this context; null when no source was given or it has none.</summary>
    public Task<string?> BuildAuthHeaderValueAsync()
        => AuthHeaderSource?.Invoke(this) ?? Task.FromResult<string?>(null);

    /// <summary>A refreshed bearer for this context; null when no source was given or the refresh failed.</summary>
    public Task<string?> RefreshAuthTokenAsync(CancellationToken cancellationToken)
        => AuthRefreshSource?.Invoke(this, cancellationToken) ?? Task.FromResult<string?>(null);

    /// <summary>The account key at <paramref name="keyVersion"/>, read only while this context is still the live one.</summary>
    internal SecureStoreRead<AccountKey> TryReadFreshAccountKeyState(int keyVersion)
        => AccountKeySource?.Invoke(this, keyVersion) ?? SecureStoreRead<AccountKey>.Unavailable();

    /// <summary>The owner of one contact clipboard poll: its relay, account and generation, this device and the participant.</summary>
    internal static TransferOperationContext Capture(IPollOwner lifetime, string device, AccountStorageBinding participant)
        => new(lifetime.ServerUrl, lifetime.AccountUserId, device, lifetime.AccountGeneration) { ParticipantId = participant };

    /// <summary>The relay, account and account generation a poll was started for.</summary>
    internal interface IPollOwner
    {
        string ServerUrl { get; }
        string AccountUserId { get; }
        long AccountGeneration { get; }
    }

    // The sources are how the context is reached, not who it is, so equality leaves them out.
    public bool Equals(TransferOperationContext? other)
        => other is not null
           && Server == other.Server && Owner == other.Owner && Device == other.Device && Generation == other.Generation
           && ServerIndex == other.ServerIndex && Label == other.Label && CancellationToken == other.CancellationToken
           && Equals(ParticipantId, other.ParticipantId);

    public override int GetHashCode() => HashCode.Combine(Server, Owner, Device, Generation, ServerIndex, Label, ParticipantId);

    // The text names who the context is, as equality does: SourceOwner (this context) and the sources stay out, so it never recurses.
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append($"Server = {Server}, Owner = {Owner}, Device = {Device}, Generation = {Generation}, ServerIndex = {ServerIndex}, Label = {Label}, ParticipantId = {ParticipantId}");
        return true;
    }
}

/// <summary>Lets an optional context be read like a nullable value (HasValue / Value).</summary>
public static class TransferOperationContextOptional
{
    extension(TransferOperationContext? context)
    {
        public bool HasValue => context is not null;

        public TransferOperationContext Value => context ?? throw new InvalidOperationException("No transfer context.");
    }
}
