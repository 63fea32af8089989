using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Paths;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The per-account key that local state files and journals are filed under.</summary>
internal static class AccountStateScope
{
    /// <summary>A file-name-safe hash of the relay and the owner account.</summary>
    public static string From(TransferOperationContext context)
    {
        var relay = (context.RelayBaseUrl ?? "").Trim().TrimEnd('/').ToLowerInvariant();
        var owner = (context.OwnerAccountId ?? "").Trim();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(relay + "\n" + owner));
        return Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
    }
}

/// <summary>One folder of one account scope.</summary>
public sealed record FolderOperationKey(string Scope, string FolderId)
{
    public bool Equals(FolderOperationKey? other) =>
        other is not null
        && string.Equals(Scope, other.Scope, StringComparison.Ordinal)
        && string.Equals(FolderId, other.FolderId, StringComparison.OrdinalIgnoreCase);

    public override int GetHashCode() =>
        HashCode.Combine(Scope, StringComparer.OrdinalIgnoreCase.GetHashCode(FolderId));
}

/// <summary>A delete-for-everyone the journal keeps until the server's answer is settled.</summary>
public sealed record FolderDeletionIntent(
    string Scope,
    string FolderId,
    DateTimeOffset PreparedUtc,
    bool ServerDeleted = false,
    bool Refused = false);

/// <summary>
/// Admits one operation per folder at a time (a lease) and journals deletions on disk, so a
/// deletion interrupted by a crash or a lost answer is verified again after a restart.
/// </summary>
internal sealed class FolderOperationCoordinator
{
    private readonly object _gate = new();
    private readonly string _journalPath;
    private readonly Dictionary<FolderOperationKey, string> _active = new();
    private readonly Dictionary<FolderOperationKey, FolderDeletionIntent> _intents = new();

    public FolderOperationCoordinator()
        : this(LauncherRuntimeOptions.GetVellaTorPath("folder-operations-v1.json"))
    {
    }

    public FolderOperationCoordinator(string journalPath)
    {
        _journalPath = journalPath;
        JournalReadable = Load();
    }

    /// <summary>False when the journal exists but cannot be read: no new operation starts then.</summary>
    public bool JournalReadable { get; private set; }

    public Lease? TryBegin(string scope, IEnumerable<string> folderIds, string statusKey)
    {
        var keys = folderIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => new FolderOperationKey(scope, id))
            .Distinct()
            .ToArray();
        lock (_gate)
        {
            if (!JournalReadable || keys.Length == 0 || keys.Any(_active.ContainsKey))
                return null;
            foreach (var key in keys) _active[key] = statusKey;
            return new Lease(this, keys);
        }
    }

    /// <summary>The status shown on a folder's row, or null when nothing runs for it.</summary>
    public string? StatusKey(string scope, string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId)) return null;
        var key = new FolderOperationKey(scope, folderId);
        lock (_gate)
        {
            if (_active.TryGetValue(key, out var status)) return status;
            if (!JournalReadable) return "FolderOperation_RecoveryBlocked";
            return _intents.TryGetValue(key, out var intent) && !intent.Refused
                ? "FolderOperation_VerifyingDeletion"
                : null;
        }
    }

    public IReadOnlyList<FolderDeletionIntent> Pending(string scope)
    {
        lock (_gate)
            return _intents.Values.Where(i => i.Scope == scope).ToArray();
    }

    /// <summary>True while any operation holds a folder.</summary>
    public bool HasActive
    {
        get { lock (_gate) return _active.Count > 0; }
    }

    public bool IsActive(FolderOperationKey key)
    {
        lock (_gate) return _active.ContainsKey(key);
    }

    public bool IsKnownRefusal(FolderOperationKey key)
    {
        lock (_gate) return _intents.TryGetValue(key, out var intent) && intent.Refused;
    }

    public bool IsVerificationOverdue(FolderOperationKey key, TimeSpan window)
    {
        lock (_gate)
            return _intents.TryGetValue(key, out var intent)
                && DateTimeOffset.UtcNow - intent.PreparedUtc >= window;
    }

    /// <summary>Journals the lease's folders as deletions under way; false when the journal could not be written.</summary>
    public bool PrepareDeletion(Lease lease)
    {
        lock (_gate)
        {
            if (!JournalReadable) return false;
            var now = DateTimeOffset.UtcNow;
            foreach (var key in lease.Keys)
                _intents[key] = new FolderDeletionIntent(key.Scope, key.FolderId, now);
            if (Save()) return true;
            foreach (var key in lease.Keys) _intents.Remove(key);
            return false;
        }
    }

    public void ConfirmDeleted(FolderOperationKey key) =>
        Update(key, intent => intent with { ServerDeleted = true });

    public void RecordRefusal(FolderOperationKey key) =>
        Update(key, intent => intent with { Refused = true });

    /// <summary>Drops the intent; true only when this call removed it and the journal was saved.</summary>
    public bool Forget(FolderOperationKey key)
    {
        lock (_gate)
        {
            if (!_intents.Remove(key, out var removed)) return false;
            if (Save()) return true;
            _intents[key] = removed;
            return false;
        }
    }

    public void SetStatus(Lease lease, string statusKey)
    {
        lock (_gate)
        {
            if (lease.Released) return;
            foreach (var key in lease.Keys) _active[key] = statusKey;
        }
    }

    private void Update(FolderOperationKey key, Func<FolderDeletionIntent, FolderDeletionIntent> change)
    {
        lock (_gate)
        {
            if (!_intents.TryGetValue(key, out var intent)) return;
            _intents[key] = change(intent);
            Save();
        }
    }

    private void Release(Lease lease)
    {
        lock (_gate)
        {
            if (lease.Released) return;
            lease.Released = true;
            foreach (var key in lease.Keys) _active.Remove(key);
        }
    }

    private bool Load()
    {
        try
        {
            if (!File.Exists(_journalPath)) return true;
            var intents = JsonSerializer.Deserialize<List<FolderDeletionIntent>>(File.ReadAllText(_journalPath));
            foreach (var intent in intents ?? [])
            {
                if (string.IsNullOrWhiteSpace(intent.Scope) || string.IsNullOrWhiteSpace(intent.FolderId)) continue;
                _intents[new FolderOperationKey(intent.Scope, intent.FolderId)] = intent;
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    private bool Save() =>
        FolderSessionPathSafety.TryWriteAtomicFile(_journalPath, JsonSerializer.Serialize(_intents.Values.ToList()));

    /// <summary>Holds the folders busy until disposed.</summary>
    public sealed class Lease : IDisposable
    {
        private readonly FolderOperationCoordinator _owner;

        internal Lease(FolderOperationCoordinator owner, IReadOnlyList<FolderOperationKey> keys)
        {
            _owner = owner;
            Keys = keys;
        }

        public IReadOnlyList<FolderOperationKey> Keys { get; }

        internal bool Released { get; set; }

        public void Dispose() => _owner.Release(this);
    }
}
