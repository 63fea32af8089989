using Avalonia.Threading;
using VellaTor.Core.Paths;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Checks off the UI thread whether this device holds anything worth backing up: user files in
/// the synced folders (the service directory does not count) or an accepted invitation whose
/// folder is still staged. Only the latest request's answer is delivered, on the UI thread.
/// </summary>
internal sealed class BackupNudgeDataProbe
{
    private readonly object _gate = new();
    private long _latest;
    private bool _closed;

    /// <summary>Starts a probe; an earlier one still running is superseded and never answers.</summary>
    public void Request(BackupNudgeProbeRequest request, Action<BackupNudgeProbeResult> onResult)
    {
        long ticket;
        lock (_gate)
        {
            if (_closed) return;
            ticket = ++_latest;
        }
        var snapshot = request.Snapshot();
        _ = Task.Run(() =>
        {
            var result = new BackupNudgeProbeResult(
                snapshot.IncludeUserData && snapshot.FolderPaths.Any(HasUserFiles),
                PendingFolderStagingStore.All().Count > 0);
            Dispatcher.UIThread.Post(() =>
            {
                lock (_gate)
                {
                    if (_closed || ticket != _latest) return;
                }
                onResult(result);
            });
        });
    }

    /// <summary>Drops the answer of any probe still running.</summary>
    public void Invalidate()
    {
        lock (_gate) _latest++;
    }

    /// <summary>No further probe starts or answers (window closing).</summary>
    public void Close()
    {
        lock (_gate)
        {
            _closed = true;
            _latest++;
        }
    }

    private static bool HasUserFiles(string root)
    {
        try
        {
            if (!Directory.Exists(root)) return false;
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            return Directory.EnumerateFiles(root, "*", options)
                .Any(file => !SyncPathSafety.IsServiceRelativePath(Path.GetRelativePath(root, file)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }
}
