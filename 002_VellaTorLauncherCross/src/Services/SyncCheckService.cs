namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// This device's part in the account's sync checks: whether it still answers other devices'
/// rounds, runs its own automatic rounds, and for which account its work is held.
/// </summary>
public sealed partial class SyncCheckService
{
    private readonly object _gate = new();
    private bool _participationStopped;
    private bool _automaticRoundsStopped;
    private bool _accountWorkSuspended;
    private readonly Func<IReadOnlyList<SyncCheckFolderInput>> _readFolders;
    private readonly Func<(string Id, string Name)> _thisDevice;
    private readonly Func<string, IReadOnlyList<FolderSubDevice>> _subscribedPeers;

    /// <param name="readFolders">The folders' last-known state as the window holds it.</param>
    /// <param name="thisDevice">This device's id and name, for its own answer.</param>
    /// <param name="subscribedPeers">The other devices that sync a folder, by folder id.</param>
    internal SyncCheckService(Func<IReadOnlyList<SyncCheckFolderInput>> readFolders, Func<(string Id, string Name)> thisDevice,
        Func<string, IReadOnlyList<FolderSubDevice>> subscribedPeers)
    {
        _readFolders = readFolders;
        _thisDevice = thisDevice;
        _subscribedPeers = subscribedPeers;
    }

    /// <summary>
    /// This device's own answer for each subscribed folder, from the window's last-known state. The other
    /// devices that sync a folder are not heard (Offline), so the check is complete only when there are none.
    /// </summary>
    internal SyncCheckOutcome CheckThisDevice()
    {
        var (id, name) = _thisDevice();
        var complete = true;
        var folders = _readFolders().Where(f => f.SubscriptionEnabled).Select(f =>
        {
            var (status, state) = f.Phase switch
            {
                "synced" or "only-on-this-device" => (SyncCheckStatus.Fresh, SyncCheckCellState.Fresh),
                "root-missing" => (SyncCheckStatus.RootMissing, SyncCheckCellState.RootMissing),
                "unavailable" => (SyncCheckStatus.Unavailable, SyncCheckCellState.Offline),
                _ when f.WaitingForDonor => (SyncCheckStatus.Waiting, SyncCheckCellState.Waiting),
                _ => (SyncCheckStatus.PeerBusy, SyncCheckCellState.Busy),
            };
            var peers = _subscribedPeers(f.FolderId);
            complete &= peers.Count == 0;
            var cells = peers.Select(p => new SyncCheckCell(p.DeviceId, p.Name, false, SyncCheckCellState.Offline, null))
                .Prepend(new SyncCheckCell(id, name, true, state, f.LastDigest)).ToList();
            return new SyncCheckFolderResult(f.FolderId, f.DisplayName, status, cells);
        }).ToList();
        return new SyncCheckOutcome(folders, complete);
    }

    /// <summary>Stops answering other devices' rounds for good (the window is closing).</summary>
    public void StopParticipation()
    {
        lock (_gate) _participationStopped = true;
    }

    public void StopAutomaticRounds()
    {
        lock (_gate) _automaticRoundsStopped = true;
    }

    /// <summary>Holds account work while the account changes.</summary>
    public void SuspendAccountWork()
    {
        lock (_gate) _accountWorkSuspended = true;
    }

    /// <summary>Resumes account work for <paramref name="userId"/>; a blank id keeps it held.</summary>
    public void ResumeAccountWork(string? userId)
    {
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(userId))
                return;
            _accountWorkSuspended = false;
        }
    }
}
