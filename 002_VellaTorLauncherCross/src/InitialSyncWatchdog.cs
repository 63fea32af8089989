namespace VellaTor.Launcher.Cross;

/// <summary>Whether a folder's first sync is moving, waiting for a peer, or stuck.</summary>
public static class InitialSyncWatchdog
{
    /// <summary>Connected this long without any exchange with a peer counts as stalled.</summary>
    public static readonly TimeSpan DefaultStallWindow = TimeSpan.FromMinutes(3);

    public static InitialSyncOutlook Evaluate(bool hasProofOfExchange, bool anyOtherDeviceOnline, TimeSpan connectedFor)
    {
        if (hasProofOfExchange) return InitialSyncOutlook.ActivelySyncing;
        if (!anyOtherDeviceOnline) return InitialSyncOutlook.WaitingForPeer;
        return connectedFor >= DefaultStallWindow ? InitialSyncOutlook.Stalled : InitialSyncOutlook.ActivelySyncing;
    }
}
