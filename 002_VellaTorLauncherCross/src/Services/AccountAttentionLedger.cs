using System.Text.Json;
using VellaTor.Core.Paths;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>An item id as the attention model counts it.</summary>
public readonly record struct AttentionKey<T>(T Value);

/// <summary>What an attention entry stands for.</summary>
public enum AttentionJournalEntryKind
{
    Transfer,
    ClipboardWrite,
}

/// <summary>The on-disk form of one account's attention ledger.</summary>
public sealed class AttentionJournalState
{
    public Dictionary<string, AttentionJournalEntry> Entries { get; set; } = new(StringComparer.Ordinal);
    public List<string> Invitations { get; set; } = [];
    public List<string> Announcements { get; set; } = [];
    public List<string> BatchItems { get; set; } = [];
}

public sealed class AttentionJournalEntry
{
    public AttentionJournalEntryKind Kind { get; set; }
    public DateTimeOffset NotedUtc { get; set; }
    public bool Seen { get; set; }
    public bool Retired { get; set; }
}

/// <summary>The JSON file one account's attention ledger is kept in.</summary>
internal sealed class AttentionJournal(string path)
{
    public string Path { get; } = path;

    public bool Exists => File.Exists(Path);

    /// <summary>The stored state; an empty one when the file is missing or unreadable.</summary>
    public AttentionJournalState Load()
    {
        try
        {
            if (!File.Exists(Path)) return new AttentionJournalState();
            var state = JsonSerializer.Deserialize<AttentionJournalState>(File.ReadAllText(Path)) ?? new AttentionJournalState();
            state.Entries = new Dictionary<string, AttentionJournalEntry>(state.Entries, StringComparer.Ordinal);
            return state;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AttentionJournalState();
        }
    }

    public bool Save(AttentionJournalState state) =>
        FolderSessionPathSafety.TryWriteAtomicFile(Path, JsonSerializer.Serialize(state));
}

/// <summary>
/// One account's durable attention: which transfers are unseen, which folder invitations are
/// open and which announcements were already made (so a restart does not repeat them).
/// </summary>
internal sealed class AccountAttentionLedger
{
    private static readonly TimeSpan SettledRetention = TimeSpan.FromDays(30);
    private readonly AttentionJournal _journal;
    private readonly AttentionJournalState _state;

    private AccountAttentionLedger(string scope, AttentionJournal journal)
    {
        Scope = scope;
        _journal = journal;
        _state = journal.Load();
    }

    public string Scope { get; }

    public bool LastSaveSucceeded { get; private set; } = true;

    /// <summary>Unseen, unretired items and when they were noted.</summary>
    public IReadOnlyDictionary<string, DateTimeOffset> Unseen =>
        _state.Entries.Where(pair => !pair.Value.Seen && !pair.Value.Retired)
            .ToDictionary(pair => pair.Key, pair => pair.Value.NotedUtc, StringComparer.Ordinal);

    public IReadOnlyCollection<string> Invitations => _state.Invitations;

    /// <summary>
    /// The signed-in account's ledger. On the first open its already-saved receipts are taken as
    /// seen, so earlier history does not light the counters.
    /// </summary>
    public static AccountAttentionLedger OpenCurrentScope(string scope, AttentionJournal journal, IEnumerable<string> materializedIds)
    {
        bool fresh = !journal.Exists;
        var ledger = new AccountAttentionLedger(scope, journal);
        if (fresh)
        {
            var now = DateTimeOffset.UtcNow;
            foreach (var id in materializedIds)
                ledger._state.Entries.TryAdd(id, new AttentionJournalEntry { NotedUtc = now, Seen = true });
            ledger.Save();
        }
        return ledger;
    }

    /// <summary>Another account's ledger, read as stored.</summary>
    public static AccountAttentionLedger OpenBackgroundScope(string scope, AttentionJournal journal) => new(scope, journal);

    /// <summary>Saved receipts the ledger does not know yet arrived while nobody watched: they are noted.</summary>
    public void ReconcileMaterialized(IEnumerable<string> materializedIds, DateTimeOffset now)
    {
        bool changed = false;
        foreach (var id in materializedIds)
            changed |= _state.Entries.TryAdd(id, new AttentionJournalEntry { NotedUtc = now });
        if (changed) Save();
    }

    public void Note(IEnumerable<string> ids, DateTimeOffset now)
    {
        bool changed = false;
        foreach (var id in ids.Where(id => !string.IsNullOrEmpty(id)))
            changed |= _state.Entries.TryAdd(id, new AttentionJournalEntry { NotedUtc = now });
        if (changed) Save();
    }

    public void MarkSeen(IEnumerable<string> ids)
    {
        bool changed = false;
        foreach (var id in ids)
        {
            if (_state.Entries.TryGetValue(id, out var entry) && !entry.Seen)
            {
                entry.Seen = true;
                changed = true;
            }
        }
        if (changed) Save();
    }

    public void Retire(AttentionKey<string> key)
    {
        if (_state.Entries.TryGetValue(key.Value, out var entry) && !entry.Retired)
        {
            entry.Retired = true;
            Save();
        }
    }

    /// <summary>A failed transfer counts again as new, whatever was seen before.</summary>
    public void Reopen(AttentionKey<string> key, DateTimeOffset now)
    {
        _state.Entries[key.Value] = new AttentionJournalEntry { NotedUtc = now };
        Save();
    }

    /// <summary>Items noted before the snapshot began and absent from it are gone from every source.</summary>
    public void RetireVanished(IEnumerable<string> presentIds, DateTimeOffset snapshotStartedUtc)
    {
        var present = presentIds.ToHashSet(StringComparer.Ordinal);
        bool changed = false;
        foreach (var (id, entry) in _state.Entries)
        {
            if (entry.Retired || entry.Kind != AttentionJournalEntryKind.Transfer
                || entry.NotedUtc >= snapshotStartedUtc || present.Contains(id)) continue;
            entry.Retired = true;
            changed = true;
        }
        if (changed) Save();
    }

    /// <summary>
    /// A first batch snapshot: batch items the relay no longer lists and that were never saved
    /// here were withdrawn, so they no longer count.
    /// </summary>
    public void ObserveBatchSnapshot(IEnumerable<string> itemIds, IReadOnlySet<string> saved, DateTimeOffset snapshotStartedUtc)
    {
        var listed = itemIds.ToHashSet(StringComparer.Ordinal);
        bool changed = false;
        foreach (var id in _state.BatchItems.ToArray())
        {
            if (listed.Contains(id) || saved.Contains(id)) continue;
            if (_state.Entries.TryGetValue(id, out var entry) && !entry.Retired && entry.NotedUtc < snapshotStartedUtc)
                entry.Retired = true;
            _state.BatchItems.Remove(id);
            changed = true;
        }
        foreach (var id in listed.Where(id => !_state.BatchItems.Contains(id)))
        {
            _state.BatchItems.Add(id);
            changed = true;
        }
        if (changed) Save();
    }

    public void SetInvitations(IEnumerable<string> folderIds)
    {
        var next = folderIds.Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.Ordinal).ToList();
        if (next.SequenceEqual(_state.Invitations)) return;
        _state.Invitations = next;
        Save();
    }

    /// <summary>True only the first time a stage is announced for an id, and only once that is on disk.</summary>
    public bool ClaimAnnouncement(string stage, string id)
    {
        var key = stage + "\n" + id;
        if (_state.Announcements.Contains(key)) return false;
        _state.Announcements.Add(key);
        return Save();
    }

    /// <summary>Drops the stage's announcements whose id <paramref name="keep"/> no longer holds, so they may be made again.</summary>
    public void PruneAnnouncements(string stage, Func<string, bool> keep)
    {
        var prefix = stage + "\n";
        int removed = _state.Announcements.RemoveAll(key =>
            key.StartsWith(prefix, StringComparison.Ordinal) && !keep(key[prefix.Length..]));
        if (removed > 0) Save();
    }

    public bool HasAttention(AttentionJournalEntryKind kind) =>
        _state.Entries.Values.Any(entry => entry.Kind == kind && !entry.Seen && !entry.Retired);

    public void RetrySave() => Save();

    private bool Save()
    {
        var cutoff = DateTimeOffset.UtcNow - SettledRetention;
        foreach (var id in _state.Entries
                     .Where(pair => (pair.Value.Seen || pair.Value.Retired) && pair.Value.NotedUtc < cutoff)
                     .Select(pair => pair.Key).ToArray())
            _state.Entries.Remove(id);
        LastSaveSucceeded = _journal.Save(_state);
        return LastSaveSucceeded;
    }
}

/// <summary>
/// The counters the shell shows per route: items that need an action and informational items
/// not yet seen.
/// </summary>
internal sealed class AttentionCenter
{
    private readonly object _gate = new();
    private readonly Dictionary<string, HashSet<string>> _actionRequired = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Dictionary<string, DateTimeOffset>> _informational = new(StringComparer.Ordinal);

    /// <summary>Raised with the route and its new count.</summary>
    public event Action<string, int>? CountChanged;

    public int TotalCount
    {
        get
        {
            lock (_gate)
                return _actionRequired.Keys.Concat(_informational.Keys).Distinct().Sum(CountForLocked);
        }
    }

    public int CountFor(string route)
    {
        lock (_gate) return CountForLocked(route);
    }

    public void SetActionRequired(string route, IEnumerable<string> ids) =>
        Change(route, () => _actionRequired[route] = ids.Where(id => !string.IsNullOrEmpty(id)).ToHashSet(StringComparer.Ordinal));

    public IReadOnlyList<string> UnseenInformational(string route)
    {
        lock (_gate)
            return _informational.TryGetValue(route, out var items) ? items.Keys.ToArray() : [];
    }

    public void NoteInformational(string route, AttentionKey<string> key, DateTimeOffset notedUtc) =>
        Change(route, () =>
        {
            if (!_informational.TryGetValue(route, out var items))
                _informational[route] = items = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
            items.TryAdd(key.Value, notedUtc);
        });

    public void MarkSeen(string route, IEnumerable<string> ids) =>
        Change(route, () =>
        {
            if (!_informational.TryGetValue(route, out var items)) return;
            foreach (var id in ids.ToArray()) items.Remove(id);
        });

    public void Reset()
    {
        string[] routes;
        lock (_gate)
        {
            routes = _actionRequired.Keys.Concat(_informational.Keys).Distinct().ToArray();
            _actionRequired.Clear();
            _informational.Clear();
        }
        foreach (var route in routes) CountChanged?.Invoke(route, 0);
    }

    private int CountForLocked(string route) =>
        (_actionRequired.TryGetValue(route, out var required) ? required.Count : 0)
        + (_informational.TryGetValue(route, out var items) ? items.Keys.Count(id => required?.Contains(id) != true) : 0);

    private void Change(string route, Action change)
    {
        int before, after;
        lock (_gate)
        {
            before = CountForLocked(route);
            change();
            after = CountForLocked(route);
        }
        if (before != after) CountChanged?.Invoke(route, after);
    }
}
