namespace VellaTor.Agent;

/// <summary>
/// Lets an agent started for a remote connection wait for the launcher to write the folder's auth
/// session snapshot before it reads it. The wait wakes on a file-system event or a short poll,
/// whichever comes first, and is bounded by the caller's timeout.
/// </summary>
internal sealed class FolderSessionSnapshotGate : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    private readonly string? _path;
    private readonly FileSystemWatcher? _watcher;
    private readonly SemaphoreSlim _changed = new(0);

    private FolderSessionSnapshotGate(string? path)
    {
        _path = path;
        var directory = path is null ? null : Path.GetDirectoryName(Path.GetFullPath(path));
        if (directory is null || !Directory.Exists(directory)) return;
        try
        {
            _watcher = new FileSystemWatcher(directory, Path.GetFileName(path!));
            _watcher.Created += (_, _) => _changed.Release();
            _watcher.Renamed += (_, _) => _changed.Release();
            _watcher.Changed += (_, _) => _changed.Release();
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or PlatformNotSupportedException)
        {
            _watcher?.Dispose();
            _watcher = null;
        }
    }

    /// <summary>A gate for the given session path; with no path there is nothing to wait for.</summary>
    public static FolderSessionSnapshotGate Create(string? authSessionPath) => new(authSessionPath);

    /// <summary>Waits until the snapshot exists; false when the timeout passes first.</summary>
    public bool AwaitSnapshot(TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (_path is null) return true;
        var deadline = DateTime.UtcNow + timeout;
        while (!File.Exists(_path))
        {
            var remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero) return false;
            _changed.Wait(remaining < PollInterval ? remaining : PollInterval, cancellationToken);
        }
        return true;
    }

    public void Dispose()
    {
        _watcher?.Dispose();
        _changed.Dispose();
    }
}
