using System.Text.Json;
using VellaTor.Core.Paths;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Folders whose local removal is decided but not yet saved in the settings, kept on disk so a
/// crash between the decision and the save cannot bring the folder back.
/// </summary>
internal sealed class FolderRemovalPersistence
{
    private static readonly AsyncLocal<FolderRemovalPersistence?> FlushingIn = new();
    private readonly object _gate = new();
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    private readonly string _path;
    private readonly HashSet<string> _pending;

    public FolderRemovalPersistence()
        : this(LauncherRuntimeOptions.GetVellaTorPath("pending-folder-removals.json"))
    {
    }

    public FolderRemovalPersistence(string path)
    {
        _path = path;
        _pending = Load(path);
    }

    public IReadOnlyCollection<string> PendingFolderIds
    {
        get { lock (_gate) return _pending.ToArray(); }
    }

    /// <summary>Records the removal; false when it could not be written (the caller must not remove the folder then).</summary>
    public bool MarkPending(string folderId)
    {
        if (string.IsNullOrWhiteSpace(folderId)) return false;
        lock (_gate)
        {
            if (!_pending.Add(folderId)) return true;
            if (Save()) return true;
            _pending.Remove(folderId);
            return false;
        }
    }

    /// <summary>Withdraws a removal (the folder is being added again); false when the withdrawal could not be written.</summary>
    public Task<bool> CancelPendingAsync(string folderId, Func<bool>? isCurrent = null) =>
        Task.Run(() =>
        {
            lock (_gate)
            {
                if (isCurrent?.Invoke() == false) return false;
                if (!_pending.Remove(folderId)) return true;
                if (Save()) return true;
                _pending.Add(folderId);
                return false;
            }
        });

    /// <summary>
    /// Hands the pending removals to <paramref name="apply"/> (remove them and save the settings);
    /// once it succeeds they are forgotten. True when nothing is left pending.
    /// </summary>
    public async Task<bool> TryFlushAsync(Func<IReadOnlyCollection<string>, Task<bool>> apply)
    {
        // A flush awaited inside this one's apply (its verified save flushes too) leaves the rows to it.
        if (ReferenceEquals(FlushingIn.Value, this)) return true;
        await _flushGate.WaitAsync().ConfigureAwait(true);
        FlushingIn.Value = this;
        try
        {
            var pending = PendingFolderIds;
            if (pending.Count == 0) return true;
            if (!await apply(pending).ConfigureAwait(true)) return false;
            lock (_gate)
            {
                foreach (var id in pending) _pending.Remove(id);
                return Save();
            }
        }
        finally
        {
            _flushGate.Release();
        }
    }

    private bool Save() => FolderSessionPathSafety.TryWriteAtomicFile(_path, JsonSerializer.Serialize(_pending.ToArray()));

    private static HashSet<string> Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? new HashSet<string>(JsonSerializer.Deserialize<string[]>(File.ReadAllText(path)) ?? [], StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new HashSet<string>(StringComparer.Ordinal);
        }
    }
}
