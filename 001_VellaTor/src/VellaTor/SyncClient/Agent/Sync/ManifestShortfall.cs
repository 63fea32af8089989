namespace VellaTor.SyncClient.Agent.Sync;

/// <summary>
/// Manifest shortfall rule: only the highest version of each path counts, so a path deleted after it
/// was created is represented by its deletion, not by the earlier live record.
/// </summary>
internal static class ManifestShortfall
{
    internal static IEnumerable<T> LatestPerPath<T>(IEnumerable<T> records, Func<T, string> path, Func<T, long> version) =>
        records.GroupBy(path, StringComparer.Ordinal).Select(group => group.MaxBy(version)!);
}
