namespace VellaTor.Launcher.Cross.Services;

/// <summary>What happens to a folder whose local root is missing when its agent is about to start.</summary>
public static class RootMaterializationPolicy
{
    /// <summary>How long an established root may stay missing before the folder is parked.</summary>
    public static readonly TimeSpan MissingRootParkGrace = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A present root starts; a new folder's root is created; a parked one is skipped; an
    /// established root that vanished is never recreated and waits for recovery.
    /// </summary>
    public static RootSpawnDecision Decide(bool rootExists, bool rootEstablished, bool rootMissingParked)
    {
        if (rootExists) return RootSpawnDecision.Spawn;
        if (rootMissingParked) return RootSpawnDecision.SkipParked;
        return rootEstablished ? RootSpawnDecision.StartMissingAwaitingRecovery : RootSpawnDecision.Materialize;
    }

    /// <summary>The agent of a root awaiting recovery still starts, so skipping its session seed leaves it without one.</summary>
    public static bool SkipLeavesAgentUnseeded(RootSpawnDecision decision) =>
        decision == RootSpawnDecision.StartMissingAwaitingRecovery;

    /// <summary>A paused folder keeps showing as paused; only an active parked folder shows its root as missing.</summary>
    public static bool ShouldPaintRootMissingRow(bool rootMissingParked, bool paused) => rootMissingParked && !paused;

    /// <summary>
    /// An established root missing for the whole grace is parked, unless the folder's access was
    /// removed or it is not synced on this device (those show their own state).
    /// </summary>
    public static bool ShouldParkMissingRoot(RootSpawnDecision decision, TimeSpan missingFor, bool accessRemoved, bool excludedFromThisDevice) =>
        decision == RootSpawnDecision.StartMissingAwaitingRecovery
        && missingFor >= MissingRootParkGrace
        && !accessRemoved
        && !excludedFromThisDevice;
}
