namespace VellaTor.Agent;

// Tracks the stored blocked items of one retry cycle. Items are removed, with
// their durable record and throttle entry, when a newer version supersedes
// them or when the cycle completes them.
internal sealed class BlockedRetrySet<TRecord>
{
    private readonly BlockedDownloadRetryThrottle _throttle;
    private readonly Func<TRecord, long> _versionOf;
    private readonly Action<string> _removeDurable;

    internal BlockedRetrySet(
        BlockedDownloadRetryThrottle throttle,
        Func<TRecord, long> versionOf,
        Action<string> removeDurable)
    {
        _throttle = throttle;
        _versionOf = versionOf;
        _removeDurable = removeDurable;
        // Both sets use the throttle's comparer so paths match the same way as its entries.
        Items = new(throttle.PathComparer);
        Active = new(throttle.PathComparer);
    }

    // Stored blocked candidates, keyed by relative path.
    internal Dictionary<string, TRecord> Items { get; }

    // Paths of stored items marked active in the current cycle.
    internal HashSet<string> Active { get; }

    /// <summary>
    /// Clears the marks only; stored items carry over into the next cycle.
    /// </summary>
    internal void BeginCycle() => Active.Clear();

    /// <summary>
    /// Only stored paths can be marked, and unknown paths are ignored.
    /// </summary>
    internal void MarkActive(string relativePath)
    {
        if (Items.ContainsKey(relativePath))
        {
            Active.Add(relativePath);
        }
    }

    // Returns true when the stored item is superseded by a newer listed
    // version; drains its blocked state and throttle entry.
    internal bool SupersedeIfNewer(string relativePath, long listedVersion)
    {
        // An equal or older listed version keeps the stored item.
        if (!Items.TryGetValue(relativePath, out var stored) || listedVersion <= _versionOf(stored))
        {
            return false;
        }

        Items.Remove(relativePath);
        Active.Remove(relativePath);
        _removeDurable(relativePath);
        _throttle.Clear(relativePath);
        return true;
    }

    // Completes an item marked active this cycle: drains its blocked state
    // and throttle entry.
    internal void Complete(string relativePath)
    {
        // Only items marked active this cycle complete, and a repeated call is a no-op.
        if (!Active.Remove(relativePath))
        {
            return;
        }

        Items.Remove(relativePath);
        _removeDurable(relativePath);
        _throttle.Clear(relativePath);
    }
}
