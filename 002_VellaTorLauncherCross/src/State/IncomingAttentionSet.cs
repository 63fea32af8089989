using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// Incoming transfers that need the user's attention (pending, batch or refused), owned by the
/// identity whose poll produced them. Another identity sees an empty set.
/// </summary>
public sealed class IncomingAttentionSet
{
    private readonly object _gate = new();
    private TransferOperationContext? _owner;
    private IReadOnlyList<ManualTransferDto> _items = [];

    public IReadOnlyList<ManualTransferDto> ItemsFor(TransferOperationContext context)
    {
        lock (_gate) return _owner?.Matches(context) == true ? _items : [];
    }

    /// <summary>Replaces the set with a poll's items; refused (false) when the poll's identity is no longer current.</summary>
    public bool TryReplace(TransferOperationContext owner, TransferOperationContext current, IEnumerable<ManualTransferDto> items)
    {
        if (!owner.Matches(current)) return false;
        var copy = items.ToArray();
        lock (_gate)
        {
            _owner = owner;
            _items = copy;
        }
        return true;
    }

    /// <summary>Drops the given transfer ids, only while <paramref name="context"/> owns the set.</summary>
    public void Remove(TransferOperationContext context, IEnumerable<string> ids)
    {
        var drop = ids.ToHashSet(StringComparer.Ordinal);
        lock (_gate)
        {
            if (_owner?.Matches(context) != true || drop.Count == 0) return;
            _items = _items.Where(item => !drop.Contains(item.Id)).ToArray();
        }
    }
}
