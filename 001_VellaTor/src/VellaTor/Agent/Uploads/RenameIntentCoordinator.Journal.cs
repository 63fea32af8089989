using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// The rename journal: watcher renames whose source this device had committed to the relay. A
/// journaled source's disappearance is carried by the rename, so it is not also handled as a plain
/// removal, until the journal entry expires.
/// </summary>
internal sealed partial class RenameIntentCoordinator
{
    private readonly Dictionary<string, (string NewPath, DateTimeOffset ObservedAtUtc)> _journal = new(StringComparer.Ordinal);

    /// <summary>
    /// Journals an authorized rename whose source (or, for a directory, anything under it) has a
    /// committed version to announce; the destination counts as seen.
    /// </summary>
    internal void ObserveRename(string oldRelativePath, string newRelativePath, bool isDirectory, LocalMutationAuthorizationObservation authorization)
    {
        lock (_gate)
        {
            _absentSources.Remove(newRelativePath);
            _journal.Remove(newRelativePath);
            if (!authorization.Authorized) return;
            bool committed = _committed.ContainsKey(oldRelativePath)
                || (isDirectory && _committed.Keys.Any(path => path.StartsWith(oldRelativePath + "/", StringComparison.Ordinal)));
            if (committed) _journal[oldRelativePath] = (newRelativePath, DateTimeOffset.UtcNow);
        }
    }

    internal bool JournalsSource(string oldRelativePath)
    {
        lock (_gate)
            return _journal.ContainsKey(oldRelativePath);
    }

    /// <summary>Drops journal entries older than <paramref name="maxAge"/>; returns how many fell back to plain removal handling.</summary>
    internal int ExpireJournal(TimeSpan maxAge, DateTimeOffset nowUtc)
    {
        lock (_gate)
        {
            var expired = _journal.Where(pair => nowUtc - pair.Value.ObservedAtUtc >= maxAge).Select(pair => pair.Key).ToList();
            foreach (var path in expired) _journal.Remove(path);
            return expired.Count;
        }
    }
}
