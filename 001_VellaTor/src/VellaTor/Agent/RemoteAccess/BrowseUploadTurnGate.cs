namespace VellaTor.Agent.RemoteAccess;

/// <summary>
/// One segmented browse upload runs at a time: each holds the single upload slot, and a later segmented fetch
/// waits its turn, but never past its request's expiry. Small, single-request fetches take no slot.
/// </summary>
internal sealed class BrowseUploadTurnGate
{
    private readonly SemaphoreSlim _slot = new(1, 1);

    /// <summary>
    /// A turn for a fetch: a segmented one waits for the slot until <paramref name="expiresAtUtc"/> and comes back
    /// holding it, or expired; any other comes back at once without the slot.
    /// </summary>
    public async Task<BrowseUploadTurn> TakeUploadTurnAsync(bool segmented, DateTimeOffset? expiresAtUtc, CancellationToken cancellationToken)
    {
        if (!segmented)
        {
            return new BrowseUploadTurn(null, expired: false);
        }

        if (expiresAtUtc is not { } expiry)
        {
            await _slot.WaitAsync(cancellationToken);
            return new BrowseUploadTurn(_slot, expired: false);
        }

        var left = expiry - DateTimeOffset.UtcNow;
        return left > TimeSpan.Zero && await _slot.WaitAsync(left, cancellationToken)
            ? new BrowseUploadTurn(_slot, expired: false)
            : new BrowseUploadTurn(null, expired: true);
    }

    /// <summary>Takes the slot for an upload that turned out to need segments; disposing releases it.</summary>
    public async Task<IDisposable> EnterSlot(CancellationToken cancellationToken)
    {
        await _slot.WaitAsync(cancellationToken);
        return new BrowseUploadTurn(_slot, expired: false);
    }
}

/// <summary>A fetch's turn; disposing releases the slot once when it holds it.</summary>
internal sealed class BrowseUploadTurn(SemaphoreSlim? slot, bool expired) : IDisposable
{
    private SemaphoreSlim? _slot = slot;

    public bool Expired { get; } = expired;

    public bool HoldsSlot => _slot is not null;

    public void Dispose() => Interlocked.Exchange(ref _slot, null)?.Release();
}
