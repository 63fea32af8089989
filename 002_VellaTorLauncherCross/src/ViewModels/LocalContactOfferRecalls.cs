/*
 * Tracks up to 256 recalled transfer ids in insertion order, each with an optional withdrawal text
 * noted by a poll. The linked list orders eviction while the dictionary answers lookups, and the
 * two change together under one lock.
 */
namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// Transfers recalled locally, each with the withdrawal text a poll observed for
/// it, if any. Bounded to the most recent entries.
/// </summary>
internal sealed class LocalContactOfferRecalls
{
    private const int Capacity = 256;
    private readonly object _gate = new();
    private readonly LinkedList<string> _order = new();
    private readonly Dictionary<string, string?> _ids = new(StringComparer.Ordinal);

    public void Begin(string transferId)
    {
        if (string.IsNullOrWhiteSpace(transferId)) return;
        lock (_gate)
        {
            // A repeated Begin keeps the id's original place and text.
            if (!_ids.TryAdd(transferId, null)) return;
            _order.AddLast(transferId);
            // Past 256 entries, the oldest are dropped first, together with their text.
            while (_order.Count > Capacity)
            {
                _ids.Remove(_order.First!.Value);
                _order.RemoveFirst();
            }
        }
    }

    public void NotePollObservedWithdrawal(string transferId, string withdrawnText)
    {
        // Text is stored only for ids that Begin added; unknown ids are ignored.
        lock (_gate)
            if (_ids.ContainsKey(transferId)) _ids[transferId] = withdrawnText;
    }

    public string? PollObservedWithdrawal(string transferId)
    {
        // Null means either an unknown id or a known one with no text yet.
        lock (_gate)
            return _ids.TryGetValue(transferId, out var text) ? text : null;
    }

    public string? Abandon(string transferId)
    {
        lock (_gate)
        {
            if (!_ids.Remove(transferId, out var text)) return null;
            _order.Remove(transferId);
            return text;
        }
    }

    public bool Claims(string transferId)
    {
        lock (_gate)
            return _ids.ContainsKey(transferId);
    }
}
