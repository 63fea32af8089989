namespace VellaTor.Agent;

using VellaTor.Core.Sync;

// Folder-root relative paths held back after the relay refused a plaintext
// disclosure for an E2E folder, with the local identity, content hash and key
// epoch the hold was recorded at. A held path is released when:
//   - its local identity and content hash both differ from the hold,
//   - the key epoch differs from the hold's,
//   - a reconcile shows a record with different content, or (for a full
//     listing) a record with a different epoch or no record at all.
// Process-local: a restart clears it.
internal sealed class E2ePlaintextRefusalHolds
{
    // One lock for every read and write of the held set.
    private readonly object _gate = new();
    /// <summary>
    /// Paths compare ordinally, so they are case-sensitive.
    /// </summary>
    private readonly Dictionary<string, (string Identity, string? ContentHash, long Epoch)> _held = new(StringComparer.Ordinal);

    // While any path is held, the cycle's cause also reflects pending uploads.
    internal (bool CycleStalled, bool ProcessedAllServerItems, SyncCause Cause) ApplyToCycle(
        bool cycleStalled, bool processedAllServerItems, SyncCause statusCause)
        => Count > 0
            ? (cycleStalled,
                processedAllServerItems,
                SyncCausePriority.SelectPrimary(statusCause, SyncCause.Uploads))
            : (cycleStalled, processedAllServerItems, statusCause);

    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _held.Count;
            }
        }
    }

    public void Hold(string relativePath, string identity, long epoch, string? contentHash = null)
    {
        lock (_gate)
        {
            // Holding a path again replaces its earlier hold. Hashes are trimmed and upper-cased
            // so comparisons ignore case and surrounding whitespace.
            _held[relativePath] = (identity, NormalizeHash(contentHash), epoch);
        }
    }

    public bool ShouldHold(string relativePath, string identity, long epoch, string? contentHash = null)
    {
        // A hold stands while its epoch and content still match; otherwise it
        // is released so the next pass re-attempts the upload.
        lock (_gate)
        {
            if (!_held.TryGetValue(relativePath, out var hold))
            {
                return false;
            }

            // The epoch must match, and either the identity or the normalized hash must match.
            if (hold.Epoch == epoch && SameContent(hold, identity, contentHash))
            {
                return true;
            }

            // Checking is destructive: a released path stays released until Hold is called again.
            _held.Remove(relativePath);
            return false;
        }
    }

    // Any held path bound to an epoch other than the current one is stale.
    public bool HasStale(long epoch)
    {
        lock (_gate)
        {
            return _held.Values.Any(hold => hold.Epoch != epoch);
        }
    }

    // Reconcile against the relay's records: a held path is released when its
    // record carries different content, when a full listing shows it under a
    // different epoch, or when a full listing does not contain it at all.
    // fullManifest == false is a partial listing: unlisted held paths are kept.
    public void Reconcile(IEnumerable<(string RelativePath, string ContentHash)> records, long epoch, bool fullManifest)
    {
        ArgumentNullException.ThrowIfNull(records);
        // The relay hash stands in as the identity with no separate hash. A hold then survives
        // only if its recorded identity equals that hash exactly, ordinal and unnormalized.
        Reconcile(records.Select(record => (record.RelativePath, record.ContentHash, (string?)null)), epoch, fullManifest);
    }

    public void Reconcile(IEnumerable<(string RelativePath, string Identity, string? ContentHash)> records, long epoch, bool fullManifest)
    {
        ArgumentNullException.ThrowIfNull(records);
        lock (_gate)
        {
            // With nothing held, the records are not enumerated at all.
            if (_held.Count == 0)
            {
                return;
            }

            var listed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (relativePath, identity, contentHash) in records)
            {
                if (!_held.TryGetValue(relativePath, out var hold))
                {
                    continue;
                }

                listed.Add(relativePath);
                // An epoch mismatch releases a hold only on a full listing; a partial listing
                // checks content alone.
                if (!SameContent(hold, identity, contentHash) || (fullManifest && hold.Epoch != epoch))
                {
                    _held.Remove(relativePath);
                }
            }

            if (fullManifest)
            {
                // ToList snapshots the keys, because removing while enumerating the dictionary
                // would throw.
                foreach (var path in _held.Keys.Where(path => !listed.Contains(path)).ToList())
                {
                    _held.Remove(path);
                }
            }
        }
    }

    // Either an equal identity or an equal normalized content hash counts as
    // the same content.
    private static bool SameContent((string Identity, string? ContentHash, long Epoch) hold,
        string identity,
        string? contentHash)
    {
        if (string.Equals(hold.Identity, identity, StringComparison.Ordinal))
        {
            return true;
        }

        var remote = NormalizeHash(contentHash);
        // A missing remote hash never matches, even when the hold also recorded none.
        return remote is not null && string.Equals(hold.ContentHash, remote, StringComparison.Ordinal);
    }

    private static string? NormalizeHash(string? contentHash)
        => string.IsNullOrWhiteSpace(contentHash) ? null : contentHash.Trim().ToUpperInvariant();
}
