using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// Outstanding manual-send receipts for the event-bound poller.
/// A fixed cap bounds the set and an absence grace distinguishes
/// "no longer listed" from one transiently incomplete snapshot.
/// Access is serialized by a private lock.
internal sealed class OutstandingDeliveryReceipts
{
    public const int Capacity = 50;
    public const int AbsentPollsBeforeDrop = 3;

    /// One entry: the delivery scope plus the server transfer id.
    private sealed class Entry
    {
        public Entry(string scope, string id)
        {
            Scope = scope;
            Id = id;
        }

        public string Scope { get; }
        public string Id { get; }
        public int AbsentPolls { get; set; }
    }

    private readonly object _gate = new();
    private readonly List<Entry> _entries = new();

    /// Scope key for a device's manual-send queue: the relay account
    /// id plus the addressee device id, both trimmed, with a missing id
    /// treated as empty. Account-qualified because device ids are reused
    /// after reset.
    public static string Scope(string accountId, string deviceId)
    {
        // Scope(" a1 ", null) gives "a1|".
        return (accountId ?? string.Empty).Trim() + "|" + (deviceId ?? string.Empty).Trim();
    }

    public void Track(string scope, string transferId)
    {
        if (string.IsNullOrWhiteSpace(transferId))
            return;

        lock (_gate)
        {
            // A repeated scope and id pair is ignored; the same id under another scope is tracked
            // separately.
            if (_entries.Any(entry => entry.Scope == scope && entry.Id == transferId))
                return;
            _entries.Add(new Entry(scope, transferId));
            // Past 50 entries the oldest added is dropped, whichever scope it belongs to.
            if (_entries.Count > Capacity)
                _entries.RemoveAt(0);
        }
    }

    /// Track every pending transfer in a fresh sent history except the one the
    /// caller watches with its own timeline: the list poll exists precisely
    /// for sends beyond that single one.
    public void TrackPendingSent(
        string scope, IEnumerable<(string Id, string Status)> sentRows, string? exceptId)
    {
        foreach (var row in sentRows)
        {
            var id = row.Id;
            // Status matches "pending" in any letter case. A null exceptId excludes nothing,
            // because Track ignores null ids.
            if (string.Equals(row.Status, "pending", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(id, exceptId, StringComparison.Ordinal))
            {
                Track(scope, id);
            }
        }
    }

    /// The ids tracked for a scope, excluding one to skip (the transfer a
    /// refresh is about to look up carries its own confirmation). Returned
    /// as a snapshot array so the caller may await without holding the list.
    public IReadOnlyList<string> Snapshot(string scope, string? exceptId = null)
    {
        lock (_gate)
        {
            return _entries
                .Where(entry => entry.Scope == scope && entry.Id != exceptId)
                .Select(entry => entry.Id)
                .ToArray();
        }
    }

    public void Untrack(string transferId)
    {
        if (string.IsNullOrWhiteSpace(transferId))
            return;
        lock (_gate)
        {
            // Removes the id from every scope, not only one.
            _entries.RemoveAll(entry => entry.Id == transferId);
        }
    }

    /// Reconcile against a freshly loaded sent-history snapshot for one scope
    /// and return the ids that reached a terminal state, so the caller can
    /// surface the outcome through its normal history refresh. A snapshot that
    /// simply no longer lists a transfer counts as an absence, not as a final
    /// outcome: a transfer is dropped only after AbsentPollsBeforeDrop
    /// consecutive absences — still never a success.
    public IReadOnlyList<string> Conclude(string scope, string? sentHistoryJson)
    {
        var listed = ListedIds(sentHistoryJson);
        // Blank, unparsable or non-array JSON concludes nothing and leaves absence counts
        // untouched, so a bad snapshot never counts as an absence.
        if (listed is null)
            return Array.Empty<string>();

        lock (_gate)
        {
            var concluded = new List<string>();
            // Entries are copied to a list because matching ones are removed inside the loop.
            foreach (var entry in _entries.Where(entry => entry.Scope == scope).ToList())
            {
                if (!listed.Contains(entry.Id))
                {
                    // Three unlisted snapshots in a row drop the entry silently; it is never
                    // returned as concluded.
                    if (++entry.AbsentPolls >= AbsentPollsBeforeDrop)
                        _entries.Remove(entry);
                    continue;
                }
                // Any listing resets the count, so only consecutive absences lead to a drop.
                entry.AbsentPolls = 0;

                var status = ManualTransferDeliveryReceipt.FromSentHistory(
                    sentHistoryJson, entry.Id);
                // Any other status, including pending, stays tracked with its absence count reset.
                if (status is ManualTransferDeliveryStatus.Received
                    or ManualTransferDeliveryStatus.FailedToSave
                    or ManualTransferDeliveryStatus.Cancelled
                    or ManualTransferDeliveryStatus.Declined)
                {
                    concluded.Add(entry.Id);
                    _entries.Remove(entry);
                }
            }
            return concluded;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
        }
    }

    /// Drop every tracked receipt outside one scope.
    public void RetainScope(string scope)
    {
        lock (_gate)
        {
            _entries.RemoveAll(entry => entry.Scope != scope);
        }
    }

    private static HashSet<string>? ListedIds(string? sentHistoryJson)
    {
        if (string.IsNullOrWhiteSpace(sentHistoryJson))
            return null;
        try
        {
            using var document = JsonDocument.Parse(sentHistoryJson);
            if (document.RootElement.ValueKind != JsonValueKind.Array)
                return null;
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in document.RootElement.EnumerateArray())
            {
                // Items that are not objects, or lack a string "id", are skipped and never count
                // as a listing.
                if (item.ValueKind == JsonValueKind.Object
                    && item.TryGetProperty("id", out var id)
                    && id.ValueKind == JsonValueKind.String)
                {
                    ids.Add(id.GetString()!);
                }
            }
            return ids;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
