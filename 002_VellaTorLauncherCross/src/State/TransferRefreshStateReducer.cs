namespace VellaTor.Launcher.Cross.State;

/// <summary>Turns the per-source refresh states into the one state the Transfers screen shows.</summary>
public static class TransferRefreshStateReducer
{
    /// <summary>Each source with its name, in display order.</summary>
    public static IEnumerable<(string Name, TransferSourceRefreshState State)> Named(TransferRefreshSources sources)
    {
        yield return ("Manual", sources.Manual);
        yield return ("Clipboard", sources.Clipboard);
        yield return ("ShareLinks", sources.ShareLinks);
        yield return ("ContactSent", sources.ContactSent);
        yield return ("ContactIncoming", sources.ContactIncoming);
        yield return ("ContactOffers", sources.ContactOffers);
        yield return ("BatchRecovery", sources.BatchRecovery);
        yield return ("OwnBatches", sources.OwnBatches);
        yield return ("ContactBatches", sources.ContactBatches);
    }

    /// <summary>
    /// A refused credential wins, then any source still loading. Disabled and unsupported sources do
    /// not count. Every counted source failed: Error; some failed: Partial; otherwise Populated or
    /// Empty by the rows shown.
    /// </summary>
    public static TransfersState Reduce(TransferRefreshSources sources, int rowCount)
    {
        var counted = Named(sources)
            .Select(source => source.State)
            .Where(state => state is not (TransferSourceRefreshState.Disabled or TransferSourceRefreshState.NotSupported or TransferSourceRefreshState.Superseded))
            .ToArray();
        if (counted.Contains(TransferSourceRefreshState.Unauthenticated)) return TransfersState.Unauthenticated;
        if (counted.Contains(TransferSourceRefreshState.Loading)) return TransfersState.Loading;
        var failed = counted.Count(state => state == TransferSourceRefreshState.Failed);
        if (failed > 0 && failed == counted.Length) return TransfersState.Error;
        if (failed > 0) return TransfersState.Partial;
        return rowCount > 0 ? TransfersState.Populated : TransfersState.Empty;
    }

    /// <summary>Names of the sources that failed.</summary>
    public static IReadOnlyList<string> UnavailableSources(TransferRefreshSources sources)
        => Named(sources).Where(source => source.State == TransferSourceRefreshState.Failed).Select(source => source.Name).ToArray();

    /// <summary>The Loc key naming each unavailable source, for the partial-failure banner.</summary>
    public static IEnumerable<string> UnavailableSourceLocalizationKeys(IEnumerable<string> unavailableSources)
        => unavailableSources.Select(name => "Transfers_Source_" + name).Distinct(StringComparer.Ordinal);
}

/// <summary>
/// The last answer each source gave under one identity. A source that answered stays settled
/// while its next refresh is loading, so the screen is composed from answers, not from whatever
/// is in flight.
/// </summary>
public sealed class TransferSourceSettledMemory
{
    /// <summary>The identity settled answers belong to.</summary>
    public readonly record struct TransferOperationContextKey(string RelayBaseUrl, string? AccountId, string DeviceId, long AccountGeneration);

    private readonly object _gate = new();
    private TransferOperationContextKey? _owner;
    private TransferRefreshSources _settled = TransferRefreshSources.NothingAskedYet;

    /// <summary>Records the answered states for <paramref name="key"/> and returns the states to compose from.</summary>
    public TransferRefreshSources Settle(TransferOperationContextKey key, TransferRefreshSources states)
    {
        lock (_gate)
        {
            if (_owner != key)
            {
                _owner = key;
                _settled = TransferRefreshSources.NothingAskedYet;
            }
            static TransferSourceRefreshState Pick(TransferSourceRefreshState now, TransferSourceRefreshState before)
                => now == TransferSourceRefreshState.Loading ? before : now;
            _settled = new TransferRefreshSources(
                Pick(states.Manual, _settled.Manual),
                Pick(states.Clipboard, _settled.Clipboard),
                Pick(states.ShareLinks, _settled.ShareLinks),
                Pick(states.ContactSent, _settled.ContactSent),
                Pick(states.ContactIncoming, _settled.ContactIncoming),
                Pick(states.ContactOffers, _settled.ContactOffers),
                Pick(states.BatchRecovery, _settled.BatchRecovery),
                Pick(states.OwnBatches, _settled.OwnBatches),
                Pick(states.ContactBatches, _settled.ContactBatches));
            return _settled;
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            _owner = null;
            _settled = TransferRefreshSources.NothingAskedYet;
        }
    }
}

/// <summary>Composes the Transfers screen state from settled source answers.</summary>
public static class TransferScreenComposition
{
    public static (TransfersState State, IReadOnlyList<string> UnavailableSources) ComposeDetailed(
        TransferSourceSettledMemory settled,
        TransferSourceSettledMemory.TransferOperationContextKey key,
        TransferRefreshSources states,
        int rowCount)
    {
        var composed = settled.Settle(key, states);
        return (TransferRefreshStateReducer.Reduce(composed, rowCount), TransferRefreshStateReducer.UnavailableSources(composed));
    }
}
