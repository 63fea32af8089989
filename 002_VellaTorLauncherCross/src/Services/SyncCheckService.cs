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
    private readonly Func<string> _deviceName;

    /// <param name="readFolders">The folders' last-known state as the window holds it.</param>
    /// <param name="deviceName">This device's name, for its own answer.</param>
    internal SyncCheckService(Func<IReadOnlyList<SyncCheckFolderInput>> readFolders, Func<string> deviceName)
    {
        _readFolders = readFolders;
        _deviceName = deviceName;
    }

    /// <summary>
    /// This device's own answer for each subscribed folder, from the window's last-known state. No other
    /// device is asked, so the check is complete only when no other device syncs any of the folders.
    /// </summary>
    internal SyncCheckOutcome CheckThisDevice()
    {
        var inputs = _readFolders().Where(f => f.SubscriptionEnabled).ToList();
        var name = _deviceName();
        var folders = inputs.Select(f =>
        {
            var (status, state) = f.Phase switch
            {
                "synced" or "only-on-this-device" => (SyncCheckStatus.Fresh, SyncCheckCellState.Fresh),
                "root-missing" => (SyncCheckStatus.RootMissing, SyncCheckCellState.RootMissing),
                "unavailable" => (SyncCheckStatus.Unavailable, SyncCheckCellState.Offline),
                _ when f.WaitingForDonor => (SyncCheckStatus.Waiting, SyncCheckCellState.Waiting),
                _ => (SyncCheckStatus.PeerBusy, SyncCheckCellState.Busy),
            };
            return new SyncCheckFolderResult(f.FolderId, f.DisplayName, status,
                new[] { new SyncCheckCell(string.Empty, name, true, state, f.LastDigest) });
        }).ToList();
        return new SyncCheckOutcome(folders, inputs.All(f => f.Phase == "only-on-this-device"));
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
