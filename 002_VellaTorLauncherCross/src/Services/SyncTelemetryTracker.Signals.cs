using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

// What the agent lines tell the window, raised on the thread that read the line (or ticked),
// after the tracker's lock is released.
internal sealed partial class SyncTelemetryTracker
{
    /// <summary>The footer readout was rebuilt (a transfer line, a tick, a relocalization).</summary>
    internal event Action<TransferSnapshot>? TransferSnapshotChanged;

    /// <summary>A folder's own transfer moved: its uploads, or the file it downloads.</summary>
    internal event Action<string, FolderTransferProgress>? FolderTransferUpdated;

    /// <summary>Files uploaded or received since the last reset, and files the relay refused.</summary>
    internal event Action<int, int>? FileCountsChanged;

    /// <summary>The relay took no more uploads (<c>[sync][UPLOAD_LIMIT] cause=…</c>): shown, and why.</summary>
    internal event Action<bool, string?>? RelayClosedReceived;

    /// <summary>A peer's file arrived in a folder: how many, and the file's name.</summary>
    internal event Action<int, string?>? IncomingFilesReceived;

    /// <summary>This device's losing edit was saved as a conflict copy.</summary>
    internal event Action? OwnWriteConflictCopySaved;

    /// <summary>The conflict copies the tracker knows of, in all folders and in the line's folder.</summary>
    internal event Action<int, int>? ConflictCountObserved;

    // Both readouts of one folder's upload state, taken under the lock.
    private Action TransferSignals(string folderId, FolderState folder)
    {
        var readout = Readout = BuildReadout();
        var sending = new FolderTransferProgress(folder.BytesMoved, folder.BytesPlanned, folder.FilesDone,
            folder.FilesDone + folder.Pending.Count, FolderTransferDirection.Sending);
        return () =>
        {
            TransferSnapshotChanged?.Invoke(readout);
            FolderTransferUpdated?.Invoke(folderId, sending);
        };
    }

    private Action CountSignal()
    {
        var (completed, refused) = (_completed, _folders.Values.Sum(f => f.Refused.Count));
        return () => FileCountsChanged?.Invoke(completed, refused);
    }
}
