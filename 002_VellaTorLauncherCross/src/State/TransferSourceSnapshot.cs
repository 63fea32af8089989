using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.State;

/// <summary>One fetch begun on a transfer source, for the identity it was begun under.</summary>
public sealed class TransferSourceRequest
{
    internal TransferSourceRequest(TransferOperationContext context, long sequence)
    {
        Context = context;
        Sequence = sequence;
    }

    public TransferOperationContext Context { get; }

    internal long Sequence { get; }
}

/// <summary>
/// The rows and refresh state one transfer source (manual transfers, clipboard, share links, ...)
/// last committed, owned by one identity. Only the latest request begun, committed while the
/// identity it was begun under is still current, may change it; rows survive a failed refresh.
/// </summary>
public sealed class TransferSourceSnapshot<T>
{
    private readonly object _gate = new();
    private TransferOperationContext? _owner;
    private TransferSourceRefreshState _state = TransferSourceRefreshState.Loading;
    private IReadOnlyList<T> _rows = [];
    private DateTimeOffset? _succeededAtUtc;
    private long _sequence;

    public TransferSourceRequest Begin(TransferOperationContext context)
    {
        lock (_gate)
        {
            if (_owner is null || !_owner.Matches(context))
            {
                Clear();
                _owner = context;
            }
            _state = TransferSourceRefreshState.Loading;
            return new TransferSourceRequest(context, ++_sequence);
        }
    }

    public bool IsCurrent(TransferSourceRequest request, TransferOperationContext current)
    {
        lock (_gate)
        {
            return request.Sequence == _sequence && request.Context.Matches(current) && _owner?.Matches(current) == true;
        }
    }

    /// <summary>Records a result of <paramref name="request"/>; refused (false) once it is stale. Null rows keep the previous rows.</summary>
    public bool TryCommit(TransferSourceRequest request, TransferOperationContext current, TransferSourceRefreshState state, IEnumerable<T>? rows = null)
    {
        lock (_gate)
        {
            if (request.Sequence != _sequence || !request.Context.Matches(current) || _owner?.Matches(current) != true)
            {
                return false;
            }
            _state = state;
            if (rows is not null) _rows = rows.ToArray();
            if (state == TransferSourceRefreshState.Succeeded) _succeededAtUtc = DateTimeOffset.UtcNow;
            return true;
        }
    }

    /// <summary>Commits a whole page for <paramref name="request"/>; true only when it was accepted and the state or rows changed.</summary>
    public bool Replace(TransferOperationContext current, TransferSourceRequest request, TransferSourceRefreshState state, IEnumerable<T> rows)
    {
        lock (_gate)
        {
            var before = (_state, _rows);
            var incoming = rows.ToArray();
            if (!TryCommit(request, current, state, incoming)) return false;
            return before._state != state || !before._rows.SequenceEqual(incoming);
        }
    }

    public bool Owns(TransferOperationContext context)
    {
        lock (_gate) return _owner?.Matches(context) == true;
    }

    /// <summary>The source is off for this identity: no rows, and outstanding requests become stale.</summary>
    public void Disable(TransferOperationContext context)
    {
        lock (_gate)
        {
            Clear();
            _owner = context;
            _state = TransferSourceRefreshState.Disabled;
            _sequence++;
        }
    }

    /// <summary>Loading until this identity's first commit.</summary>
    public TransferSourceRefreshState StateFor(TransferOperationContext context)
    {
        lock (_gate) return _owner?.Matches(context) == true ? _state : TransferSourceRefreshState.Loading;
    }

    public IReadOnlyList<T> RowsFor(TransferOperationContext context)
    {
        lock (_gate) return _owner?.Matches(context) == true ? _rows : [];
    }

    public DateTimeOffset? SucceededAtUtcFor(TransferOperationContext context)
    {
        lock (_gate) return _owner?.Matches(context) == true ? _succeededAtUtc : null;
    }

    /// <summary>Forgets the owner, rows and state; every outstanding request becomes stale.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            Clear();
            _owner = null;
            _sequence++;
        }
    }

    private void Clear()
    {
        _state = TransferSourceRefreshState.Loading;
        _rows = [];
        _succeededAtUtc = null;
    }
}

/// <summary>The refresh state of every transfer source, as the Transfers screen composes its health from.</summary>
public sealed record TransferRefreshSources(
    TransferSourceRefreshState Manual,
    TransferSourceRefreshState Clipboard,
    TransferSourceRefreshState ShareLinks,
    TransferSourceRefreshState ContactSent,
    TransferSourceRefreshState ContactIncoming,
    TransferSourceRefreshState ContactOffers,
    TransferSourceRefreshState BatchRecovery,
    TransferSourceRefreshState OwnBatches,
    TransferSourceRefreshState ContactBatches)
{
    /// <summary>No source has been asked yet under the current identity: every one is still loading.</summary>
    public static TransferRefreshSources NothingAskedYet { get; } = new(
        TransferSourceRefreshState.Loading, TransferSourceRefreshState.Loading, TransferSourceRefreshState.Loading,
        TransferSourceRefreshState.Loading, TransferSourceRefreshState.Loading, TransferSourceRefreshState.Loading,
        TransferSourceRefreshState.Loading, TransferSourceRefreshState.Loading, TransferSourceRefreshState.Loading);
}
