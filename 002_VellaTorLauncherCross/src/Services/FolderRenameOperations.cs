namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The rename dialog's folder and its one rename in flight: a second save waits until the first
/// completes, and a dialog closed meanwhile cannot start another.
/// </summary>
internal sealed class FolderRenameOperations
{
    private readonly object _gate = new();
    private string? _openFolderId;
    private Operation? _running;

    /// <summary>One rename sent to the relay.</summary>
    public sealed record Operation(string FolderId, long AccountGeneration, string ServerUrl);

    public bool IsBusy
    {
        get { lock (_gate) return _running is not null; }
    }

    public void Open(string folderId)
    {
        lock (_gate) _openFolderId = folderId;
    }

    public void Close()
    {
        lock (_gate) _openFolderId = null;
    }

    /// <summary>Null when the dialog is not open or a rename is already running.</summary>
    public Operation? TryBegin(long accountGeneration, string serverUrl)
    {
        lock (_gate)
        {
            if (_openFolderId is null || _running is not null) return null;
            _running = new Operation(_openFolderId, accountGeneration, serverUrl);
            return _running;
        }
    }

    public void Complete(Operation? operation)
    {
        lock (_gate)
        {
            if (operation is not null && ReferenceEquals(_running, operation)) _running = null;
        }
    }
}
