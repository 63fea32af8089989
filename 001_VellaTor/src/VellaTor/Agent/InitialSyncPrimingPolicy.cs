namespace VellaTor.Agent;

/// <summary>
/// A fresh install still needs its baseline seeded after Agent settings already exist. The initial sync
/// gate is therefore about local state continuity, not whether onboarding has been completed.
/// </summary>
internal static class InitialSyncPrimingPolicy
{
    /// <summary>
    /// Prime only when no local state exists yet and the folder already holds files.
    /// </summary>
    public static bool ShouldPrime(bool localStateIsEmpty, int localFileCount) =>
        localStateIsEmpty && localFileCount > 0;
}
