using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// One presented folder update. Equality covers all fields; the ledger
/// matches entries by path only.
/// </summary>
public sealed record FolderUpdateEntry(
    string RelativePath,
    int Version,
    DateTimeOffset ArrivedUtc,
    bool IsNewFile,
    string? By = null);

/// <summary>
/// Local-only bounded ledger of folder updates, keyed by folder identifier.
/// No UI, filesystem, or banner state is owned here.
/// </summary>
public sealed class FolderUpdateLedger
{
    /// <summary>
    /// Trimming always drops from the front, so the oldest arrivals go first and the newest 200
    /// remain.
    /// </summary>
    public const int MaxEntriesPerFolder = 200;

    /// <summary>
    /// Folder identifiers match regardless of case, but paths inside a folder match ordinally.
    /// </summary>
    private readonly Dictionary<string, FolderState> _folders =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True when this folder identifier has a baseline.
    /// </summary>
    public bool IsBaselined(string folderId) =>
        _folders.ContainsKey(folderId);

    /// <summary>
    /// Creates an empty baseline for an unbaselined folder. Existing baselines
    /// and empty folder identifiers are rejected without modification.
    /// </summary>
    public bool MarkBaseline(string folderId)
    {
        // An existing baseline is left alone, so calling this again never wipes recorded entries.
        if (string.IsNullOrWhiteSpace(folderId) || _folders.ContainsKey(folderId))
            return false;

        _folders[folderId] = new FolderState();
        return true;
    }

    /// <summary>
    /// Records an update for a baselined folder. Backslashes in the path become
    /// forward slashes. An existing entry for the same path is replaced and
    /// moved to the tail only when the incoming version is greater; stale or
    /// equal versions return false. Otherwise a new entry is appended, marked
    /// as a new file when its version is at most 1. The oldest entries are
    /// trimmed beyond <see cref="MaxEntriesPerFolder"/>. Empty paths and
    /// unknown folders return false.
    /// </summary>
    public bool Record(string folderId, string relativePath, int version,
        DateTimeOffset arrivedUtc, string? by = null)
    {
        if (string.IsNullOrWhiteSpace(relativePath) ||
            !_folders.TryGetValue(folderId, out var state))
            return false;

        // Normalizing before the lookup makes "a\b" and "a/b" one entry.
        var path = relativePath.Replace('\\', '/');
        var index = state.Entries.FindIndex(
            e => string.Equals(e.RelativePath, path, StringComparison.Ordinal));
        var changed = false;
        if (index >= 0)
        {
            var existing = state.Entries[index];
            // An equal version counts as a repeat delivery, so it neither changes nor reorders the
            // entry.
            if (version <= existing.Version)
                return false;

            // Removing and then appending keeps the list in arrival order with the newest at the
            // tail, which EntriesFor and LatestFor depend on.
            state.Entries.RemoveAt(index);
            // The with-copy keeps IsNewFile from the first sighting, so a file first seen at
            // version 1 stays new at version 3.
            state.Entries.Add(existing with
            {
                Version = version,
                ArrivedUtc = arrivedUtc,
                By = by,
            });
            changed = true;
        }
        else
        {
            state.Entries.Add(new FolderUpdateEntry(
                path,
                version,
                arrivedUtc,
                IsNewFile: version <= 1,
                by));
            changed = true;
        }

        // Each call adds at most one entry, so with 201 entries only index 0 is removed.
        if (state.Entries.Count > MaxEntriesPerFolder)
            state.Entries.RemoveRange(0, state.Entries.Count - MaxEntriesPerFolder);

        return changed;
    }

    public int CountFor(string folderId)
    {
        return _folders.TryGetValue(folderId, out var state) ? state.Entries.Count : 0;
    }

    /// <summary>
    /// Newest-first immediately materialized snapshot of this folder's local
    /// entries.
    /// </summary>
    public IReadOnlyList<FolderUpdateEntry> EntriesFor(string folderId)
    {
        if (!_folders.TryGetValue(folderId, out var state))
            return Array.Empty<FolderUpdateEntry>();

        return state.Entries.AsEnumerable().Reverse().ToList();
    }

    /// <summary>
    /// Most recent local arrival time, or null when there are no entries.
    /// </summary>
    public DateTimeOffset? LatestFor(string folderId)
    {
        // This is the last arrival recorded, which is not necessarily the largest ArrivedUtc if
        // arrivals came out of time order.
        return _folders.TryGetValue(folderId, out var state) && state.Entries.Count > 0
            ? state.Entries[^1].ArrivedUtc
            : null;
    }

    /// <summary>
    /// Empties this folder's entries. Returns false when there is no entry to
    /// remove.
    /// </summary>
    public bool MarkRead(string folderId)
    {
        if (!_folders.TryGetValue(folderId, out var state) || state.Entries.Count == 0)
            return false;

        state.Entries.Clear();
        return true;
    }

    /// <summary>
    /// Removes only entries whose exact relative path matches. Returns false
    /// when no entry matched.
    /// </summary>
    public bool MarkRead(string folderId, string relativePath)
    {
        if (!_folders.TryGetValue(folderId, out var state))
            return false;

        // Backslashes become forward slashes, matching how Record stores paths.
        var path = relativePath?.Replace('\\', '/');
        return state.Entries.RemoveAll(e =>
            string.Equals(e.RelativePath, path, StringComparison.Ordinal)) > 0;
    }

    /// <summary>
    /// Forgets a folder by identifier, whether or not it has entries. Returns
    /// false when the folder was absent.
    /// </summary>
    public bool Forget(string folderId) => _folders.Remove(folderId);

    /// <summary>
    /// Arrival-order snapshot keyed by folder identifier; each value is the
    /// folder's list of entries.
    /// </summary>
    public string ToJson()
    {
        return JsonSerializer.Serialize(
            _folders.ToDictionary(kv => kv.Key,
                kv => kv.Value.Entries,
                StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reconstructs a ledger from <see cref="ToJson"/> output. Entries without
    /// a path are skipped, and absent or invalid data yields an empty ledger.
    /// </summary>
    public static FolderUpdateLedger FromJson(string? json)
    {
        var ledger = new FolderUpdateLedger();
        if (string.IsNullOrWhiteSpace(json))
            return ledger;

        try
        {
            // These keys compare case-sensitively, so two folder identifiers that differ only in
            // case both load and the later one overwrites the earlier.
            var all = JsonSerializer.Deserialize<Dictionary<string, List<FolderUpdateEntry>>>(json);
            if (all == null)
                return ledger;

            foreach (var (folderId, entries) in all)
            {
                if (string.IsNullOrWhiteSpace(folderId))
                    continue;

                var state = new FolderState();
                foreach (var entry in entries ?? new List<FolderUpdateEntry>())
                {
                    // Null entries are skipped as well as blank paths.
                    if (string.IsNullOrWhiteSpace(entry?.RelativePath))
                        continue;
                    // Stored display names are cleaned before use.
                    state.Entries.Add(entry with
                    {
                        By = VellaTor.Core.Sync.InboundFileNotice.CleanDisplayName(entry.By),
                    });
                }

                // A stored list longer than the cap keeps only its last 200 entries.
                if (state.Entries.Count > MaxEntriesPerFolder)
                    state.Entries.RemoveRange(0, state.Entries.Count - MaxEntriesPerFolder);

                ledger._folders[folderId] = state;
            }
        }
        catch (JsonException)
        {
            // Only deserialization throws here, and it runs before any folder is added, so the
            // result is empty.
            return ledger;
        }

        return ledger;
    }

    private sealed class FolderState
    {
        public List<FolderUpdateEntry> Entries { get; } = new();
    }
}
