using System.Runtime.CompilerServices;

namespace VellaTor.Agent;

/// <summary>
/// Whether the one-time backfill of scan-snapshot scope data has settled for a state store in
/// this process. A reset of the store's file state makes the backfill due again.
/// </summary>
internal static class SnapshotScopeBackfill
{
    private static readonly ConditionalWeakTable<LocalStateStore, object> Settled = new();

    public static bool IsSettled(LocalStateStore store) => Settled.TryGetValue(store, out _);

    public static void MarkSettled(LocalStateStore store) => Settled.AddOrUpdate(store, Settled);

    public static void ForgetSettled(LocalStateStore store) => Settled.Remove(store);
}
