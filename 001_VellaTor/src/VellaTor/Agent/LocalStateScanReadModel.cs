/*
 * Indexes the local state rows of one scan by relative path with backslashes turned into '/', and
 * answers lookups from that index only while the store still reports the captured file-state
 * revision. Once the store has moved on, each lookup goes to the store and counts a point read.
 * Case-variant holds follow the same pattern against their own hold revision. ScanLocalStateLookup
 * uses the snapshot when one exists and reads the store directly otherwise.
 */
using System.Collections.ObjectModel;

namespace VellaTor.Agent;

// Per-scan immutable overlay of the local state rows, used while the stored
// state revision is still current.
internal readonly record struct LocalStateReadCounts(long BulkReads, long PointReads);

internal sealed class LocalStateScanSnapshot
{
    private readonly IReadOnlyDictionary<string, LocalStateEntry> _entries;
    private readonly long _revision;

    // Normalized case-variant hold paths as of _caseVariantHoldRevision, or null
    // when none were supplied.
    private readonly HashSet<string>? _caseVariantHolds;
    private readonly long _caseVariantHoldRevision;

    /// <summary>
    /// With no holds supplied, every HasCaseVariantHold call goes to the store.
    /// </summary>
    public LocalStateScanSnapshot(IEnumerable<LocalStateEntry> entries, long revision)
        : this(entries, revision, null, 0)
    {
    }

    // Shared bulk-read accounting. The snapshot constructor itself is one bulk
    // read.
    internal LocalStateReadDiagnostics ReadDiagnostics { get; } = new();

    public LocalStateScanSnapshot(
        IEnumerable<LocalStateEntry> entries,
        long revision,
        IEnumerable<string>? caseVariantHolds,
        long caseVariantHoldRevision)
    {
        // Collapse every row to the ordinal '/' path form.
        var map = new Dictionary<string, LocalStateEntry>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            var key = NormalizeRelativePath(entry.RelativePath);
            // Keys are compared ordinally after normalizing, so "a\b" and "a/b" collide and throw,
            // while "A/b" and "a/b" stay distinct.
            if (!map.TryAdd(key, entry))
            {
                throw new InvalidOperationException($"Duplicate normalized local state path: {key}");
            }
        }

        _entries = new ReadOnlyDictionary<string, LocalStateEntry>(map);
        _revision = revision;
        if (caseVariantHolds is not null)
        {
            _caseVariantHolds = new HashSet<string>(caseVariantHolds.Select(NormalizeRelativePath), StringComparer.Ordinal);
            _caseVariantHoldRevision = caseVariantHoldRevision;
        }
        ReadDiagnostics.IncrementBulkRead();
    }

    public LocalStateEntry? Get(string relativePath, LocalStateStore stateStore)
    {
        var normalized = NormalizeRelativePath(relativePath);
        // Example: built at revision 7, the snapshot answers from memory; after the store moves to
        // revision 8, the normalized path is read from the store and PointReads grows by one.
        if (stateStore.IsFileStateRevisionCurrent(_revision))
        {
            return _entries.GetValueOrDefault(normalized);
        }

        ReadDiagnostics.IncrementPointRead();
        return stateStore.Get(normalized);
    }

    public bool HasCaseVariantHold(string relativePath, LocalStateStore stateStore)
    {
        var normalized = NormalizeRelativePath(relativePath);
        // The cached holds are used only when holds were supplied and the store's hold revision
        // still matches the captured one.
        if (_caseVariantHolds is not null && stateStore.IsCaseVariantHoldRevisionCurrent(_caseVariantHoldRevision))
        {
            return _caseVariantHolds.Count > 0 && _caseVariantHolds.Contains(normalized);
        }
        return stateStore.HasCaseVariantHold(normalized);
    }

    /// <summary>
    /// Each access builds a new array from the map's values.
    /// </summary>
    public IReadOnlyCollection<LocalStateEntry> Entries => _entries.Values.ToArray();

    public bool IsCurrent(LocalStateStore stateStore)
    {
        return stateStore.IsFileStateRevisionCurrent(_revision);
    }

    public bool IsCurrentAllowingOwnWrites(LocalStateStore stateStore)
    {
        return stateStore.IsFileStateRevisionCurrentIgnoringOwnWrites(_revision);
    }

    internal static string NormalizeRelativePath(string relativePath)
    {
        // Only separators change; case and leading or trailing slashes are kept as they are.
        return relativePath.Replace('\\', '/');
    }
}

internal static class ScanLocalStateLookup
{
    public static LocalStateEntry? Resolve(
        string relativePath,
        LocalStateStore stateStore,
        LocalStateScanSnapshot? scanStateSnapshot)
    {
        // Without a snapshot the path goes to the store without being normalized here.
        return scanStateSnapshot is not null
            ? scanStateSnapshot.Get(relativePath, stateStore)
            : stateStore.Get(relativePath);
    }
}
