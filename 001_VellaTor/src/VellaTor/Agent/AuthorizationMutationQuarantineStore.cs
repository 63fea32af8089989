using System.IO;
using System.Text.Json;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Agent;

/// <summary>
/// Durable device-local quarantine of local mutations made while this device was not authorized
/// to publish (reader role or a denied authorization epoch). Holds keep those paths out of
/// upload until an explicit authorized mutation or an authoritative apply supersedes them.
/// The whole state (epoch, unauthorized flag, holds) lives in one JSON file written atomically.
/// </summary>
internal sealed class AuthorizationMutationQuarantineStore
{
    internal enum StorageFailureStage { StartupOpen }

    private sealed record Hold(
        AuthorizationQuarantineEntry Entry, bool PathWasSynced, bool SharedCopy, string? Observation, string? Receipt);

    private sealed record State(int Epoch, bool Unauthorized, long NextIncarnation, List<Hold> Holds);

    private static readonly string[] RenameSourceKinds =
        ["rename-source-delete", "local-rename-source", "local-directory-rename-source"];

    private readonly object _gate = new();
    private readonly string _path;
    private readonly Dictionary<string, Hold> _holds = new(StringComparer.Ordinal);
    /// <summary>Retirement signals seen by this process; an identical signal after a restart counts as new.</summary>
    private readonly HashSet<string> _retirementSignalsSeen = new(StringComparer.Ordinal);
    private int _epoch;
    private bool _unauthorized;
    private long _nextIncarnation = 1;

    /// <summary>Opens (or creates) the quarantine file; a missing file is an empty, authorized store.</summary>
    public AuthorizationMutationQuarantineStore(string path)
    {
        _path = path;
        if (!File.Exists(path))
        {
            return;
        }

        var state = JsonSerializer.Deserialize<State>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Authorization quarantine file is empty.");
        _epoch = state.Epoch;
        _unauthorized = state.Unauthorized;
        _nextIncarnation = state.NextIncarnation;
        foreach (var hold in state.Holds)
        {
            _holds[hold.Entry.RelativePath] = hold;
        }
    }

    public static string StorageFailureDiagnostic(StorageFailureStage stage, Exception exception, bool includeMessage) =>
        $"stage={stage} error={exception.GetType().Name}"
        + (includeMessage ? $" detail={Telemetry.ScrubText(exception.Message)}" : string.Empty);

    public bool IsUnauthorized { get { lock (_gate) { return _unauthorized; } } }

    public LocalMutationAuthorizationObservation ObserveAuthorization() => PeekAuthorization();

    public LocalMutationAuthorizationObservation PeekAuthorization()
    {
        lock (_gate)
        {
            return new LocalMutationAuthorizationObservation(_epoch, !_unauthorized);
        }
    }

    /// <summary>Starts a new unauthorized epoch; null when the store was already unauthorized.</summary>
    public LocalMutationAuthorizationObservation? EnterUnauthorized()
    {
        lock (_gate)
        {
            if (_unauthorized)
            {
                return null;
            }

            _epoch++;
            _unauthorized = true;
            Save();
            return new LocalMutationAuthorizationObservation(_epoch, false);
        }
    }

    /// <summary>
    /// Opens a new authorized epoch (so observations from the unauthorized one go stale) and
    /// persists it; on a storage failure the store stays unauthorized and false is returned.
    /// </summary>
    public bool TryRestoreAuthorizationDurably(out LocalMutationAuthorizationObservation observation)
    {
        lock (_gate)
        {
            if (_unauthorized)
            {
                _epoch++;
                _unauthorized = false;
                try
                {
                    Save();
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    _unauthorized = true;
                    observation = new LocalMutationAuthorizationObservation(_epoch, false);
                    return false;
                }
            }

            observation = new LocalMutationAuthorizationObservation(_epoch, true);
            return true;
        }
    }

    public bool IsQuarantined(string relativePath)
    {
        lock (_gate)
        {
            return _holds.ContainsKey(relativePath);
        }
    }

    public AuthorizationQuarantineEntry? Get(string relativePath)
    {
        lock (_gate)
        {
            return _holds.TryGetValue(relativePath, out var hold) ? hold.Entry : null;
        }
    }

    public IReadOnlyList<AuthorizationQuarantineEntry> List()
    {
        lock (_gate)
        {
            return _holds.Values.Select(hold => hold.Entry).OrderBy(entry => entry.RelativePath, StringComparer.Ordinal).ToList();
        }
    }

    /// <summary>True while the expected hold is still current and a shared copy of it was confirmed.</summary>
    public bool HasSharedCopyRestore(AuthorizationQuarantineEntry expected)
    {
        lock (_gate)
        {
            return Current(expected) is { SharedCopy: true };
        }
    }

    public void RecordFile(string relativePath, string? contentHash, long sizeBytes, long? lastWriteTicks, string mutationKind)
    {
        lock (_gate)
        {
            Put(relativePath, mutationKind, null, contentHash, sizeBytes, lastWriteTicks);
            Save();
        }
    }

    public void RecordDelete(string relativePath, bool pathWasSynced)
    {
        lock (_gate)
        {
            Put(relativePath, "delete", null, null, 0, null, pathWasSynced);
            Save();
        }
    }

    public void RecordRename(
        string oldRelativePath, string newRelativePath, string? contentHash, long sizeBytes, long? lastWriteTicks, bool oldPathWasSynced)
    {
        lock (_gate)
        {
            Put(oldRelativePath, "rename-source-delete", newRelativePath, null, 0, null, oldPathWasSynced);
            Put(newRelativePath, "rename-destination", oldRelativePath, contentHash, sizeBytes, lastWriteTicks);
            Save();
        }
    }

    /// <summary>Marks a remote rename's source; with preserveExisting an existing hold on it is kept.</summary>
    public bool RecordRemoteRenameSource(string oldRelativePath, string newRelativePath, bool preserveExisting)
    {
        lock (_gate)
        {
            if (preserveExisting && _holds.ContainsKey(oldRelativePath))
            {
                return false;
            }

            Put(oldRelativePath, "remote-rename-source", newRelativePath, null, 0, null);
            Save();
            return true;
        }
    }

    /// <summary>Holds a local edit of a source the remote side renamed, unless another kind of hold owns it.</summary>
    public bool TryRecordRemoteRenameEdit(string source, string destination, string currentHash)
    {
        lock (_gate)
        {
            if (_holds.TryGetValue(source, out var existing) && existing.Entry.MutationKind != "remote-rename-edit")
            {
                return false;
            }

            Put(source, "remote-rename-edit", destination, currentHash, 0, null);
            Save();
            return true;
        }
    }

    /// <summary>
    /// Consumes the remote-rename-edit hold once the relay holds a shared copy at a real version;
    /// a local edit after the hold (which replaces its kind) makes this refuse.
    /// </summary>
    public bool TryConsumeSharedRemoteRenameEdit(string source, string destination, long relayVersion)
    {
        lock (_gate)
        {
            if (relayVersion <= 0
                || !_holds.TryGetValue(source, out var hold)
                || hold.Entry.MutationKind != "remote-rename-edit"
                || hold.Entry.RelatedPath != destination)
            {
                return false;
            }

            _holds.Remove(source);
            Save();
            return true;
        }
    }

    /// <summary>One-shot source proof of a local move: a path that already has a hold is never refreshed.</summary>
    public bool TryRecordLocalRenameSourceOnce(string relativePath, string observation)
    {
        lock (_gate)
        {
            if (_holds.ContainsKey(relativePath))
            {
                return false;
            }

            Put(relativePath, "local-rename-source", null, null, 0, null, observation: observation);
            Save();
            return true;
        }
    }

    public bool TryRecordLocalDirectoryRenameSourceOnce(
        string oldRoot, string newRoot, string rootObservation, string relativePath, string observation)
    {
        lock (_gate)
        {
            if (_holds.ContainsKey(relativePath))
            {
                return false;
            }

            var destination = relativePath == oldRoot
                ? newRoot
                : relativePath.StartsWith(oldRoot + "/", StringComparison.Ordinal) ? newRoot + relativePath[oldRoot.Length..] : null;
            Put(relativePath, "local-directory-rename-source", destination, null, 0, null,
                observation: rootObservation + "|" + observation);
            Save();
            return true;
        }
    }

    /// <summary>Stamps the announcement receipt on the rename-source holds of this move; returns how many changed.</summary>
    public int MarkLocalRenameAnnounced(string oldRelativePath, string newRelativePath, bool directory, string receipt)
    {
        lock (_gate)
        {
            var marked = 0;
            foreach (var hold in InTree(oldRelativePath, directory).ToList())
            {
                if (RenameSourceKinds.Contains(hold.Entry.MutationKind)
                    && hold.Receipt != receipt
                    && (hold.Entry.RelatedPath is null || hold.Entry.RelatedPath == Map(hold.Entry.RelativePath, oldRelativePath, newRelativePath)))
                {
                    _holds[hold.Entry.RelativePath] = hold with { Receipt = receipt };
                    marked++;
                }
            }

            if (marked > 0)
            {
                Save();
            }

            return marked;
        }
    }

    /// <summary>
    /// Finishes a case-only rename: once retireOldSpelling succeeds, the old spelling's rename-source
    /// holds (the whole subtree for a directory) that carry no other announcement are released.
    /// </summary>
    public bool TryCompleteLocalCaseRenameSource(
        string oldRelativePath, string newRelativePath, string receipt, Func<bool> retireOldSpelling, bool directory)
    {
        lock (_gate)
        {
            var sources = InTree(oldRelativePath, directory)
                .Where(hold => RenameSourceKinds.Contains(hold.Entry.MutationKind)
                    && (hold.Receipt is null || hold.Receipt == receipt)
                    && (hold.Entry.RelatedPath is null
                        || string.Equals(hold.Entry.RelatedPath, Map(hold.Entry.RelativePath, oldRelativePath, newRelativePath), StringComparison.OrdinalIgnoreCase)))
                .ToList();
            if (!retireOldSpelling())
            {
                return false;
            }

            foreach (var hold in sources)
            {
                _holds.Remove(hold.Entry.RelativePath);
            }

            Save();
            return true;
        }
    }

    public IReadOnlyList<string> RenameSourcesOf(string relativePath)
    {
        lock (_gate)
        {
            return _holds.Values
                .Where(hold => RenameSourceKinds.Contains(hold.Entry.MutationKind) && hold.Entry.RelatedPath == relativePath)
                .Select(hold => hold.Entry.RelativePath)
                .ToList();
        }
    }

    /// <summary>Holds a watcher mutation only under the still-current unauthorized epoch it was observed in.</summary>
    public bool TryRecordObservedMutation(
        string relativePath, string mutationKind, LocalMutationAuthorizationObservation observation, Func<string, bool>? hasSharedCopy)
    {
        lock (_gate)
        {
            if (!HoldsUnder(observation))
            {
                return false;
            }

            Put(relativePath, mutationKind, null, null, 0, null, sharedCopy: hasSharedCopy?.Invoke(relativePath) == true);
            Save();
            return true;
        }
    }

    public bool TryRecordObservedRename(
        string oldRelativePath, string newRelativePath, LocalMutationAuthorizationObservation observation)
    {
        lock (_gate)
        {
            if (!HoldsUnder(observation))
            {
                return false;
            }

            Put(oldRelativePath, "rename-source-delete", newRelativePath, null, 0, null);
            Put(newRelativePath, "rename-destination", oldRelativePath, null, 0, null);
            Save();
            return true;
        }
    }

    public bool ReleaseForExplicitAuthorizedMutation(string relativePath, LocalMutationAuthorizationObservation observation) =>
        ReleaseAuthorized(observation, relativePath, null, subtree: false);

    public bool ReleaseSubtreeForExplicitAuthorizedMutation(string relativePath, LocalMutationAuthorizationObservation observation) =>
        ReleaseAuthorized(observation, relativePath, null, subtree: true);

    public bool ReleaseRenameForExplicitAuthorizedMutation(
        string oldRelativePath, string newRelativePath, LocalMutationAuthorizationObservation observation) =>
        ReleaseAuthorized(observation, oldRelativePath, newRelativePath, subtree: false);

    public bool ReleaseSubtreeRenameForExplicitAuthorizedMutation(
        string oldRelativePath, string newRelativePath, LocalMutationAuthorizationObservation observation) =>
        ReleaseAuthorized(observation, oldRelativePath, newRelativePath, subtree: true);

    /// <summary>
    /// Under a current authorized observation, releases a hold whose path was truly reauthored:
    /// presence-only holds, a synced directory reappearing, or content that differs from the held bytes.
    /// </summary>
    public bool ReleaseIfReauthoredWhileAuthorized(
        string relativePath, string? currentContentHash, LocalMutationAuthorizationObservation observation, bool pathWasSyncedDirectory)
    {
        lock (_gate)
        {
            if (!IsCurrentAuthorized(observation) || !_holds.TryGetValue(relativePath, out var hold))
            {
                return false;
            }

            var reauthored = hold.Entry.ContentHash is null
                || pathWasSyncedDirectory
                || (currentContentHash is not null
                    && !string.Equals(currentContentHash, hold.Entry.ContentHash, StringComparison.OrdinalIgnoreCase));
            if (!reauthored)
            {
                return false;
            }

            _holds.Remove(relativePath);
            Save();
            return true;
        }
    }

    public bool ClearIfAuthoritativeContentMatches(
        string authoritativeContentHash, string localContentHash, AuthorizationQuarantineEntry expected) =>
        string.Equals(authoritativeContentHash, localContentHash, StringComparison.OrdinalIgnoreCase)
        && ClearAfterAuthoritativeApply(expected);

    /// <summary>Releases the hold only if it is still exactly the expected incarnation and revision.</summary>
    public bool ClearAfterAuthoritativeApply(AuthorizationQuarantineEntry expected)
    {
        lock (_gate)
        {
            if (Current(expected) is null)
            {
                return false;
            }

            _holds.Remove(expected.RelativePath);
            Save();
            return true;
        }
    }

    /// <summary>Releases delete holds of once-synced directories that exist on disk again; returns how many.</summary>
    public int ClearReappearedDirectoryHolds(Func<string, bool> hasSyncedState, Func<string, bool> directoryExists)
    {
        lock (_gate)
        {
            var reappeared = _holds.Values
                .Where(hold => hold.Entry.MutationKind is "delete" or "rename-source-delete"
                    && directoryExists(hold.Entry.RelativePath)
                    && (hold.PathWasSynced || hasSyncedState(hold.Entry.RelativePath)))
                .Select(hold => hold.Entry.RelativePath)
                .ToList();
            reappeared.ForEach(path => _holds.Remove(path));
            if (reappeared.Count > 0)
            {
                Save();
            }

            return reappeared.Count;
        }
    }

    /// <summary>
    /// Remote removal of a nonempty directory: the first sighting only sets a barrier hold on the
    /// source (and may proceed at once when the source is empty or gone); a second distinct signal,
    /// or the same signal seen again after a restart, lets the retirement begin.
    /// </summary>
    public bool TryBeginRemoteDirectoryRetirement(
        string source, string destination, string observation, bool emptySource,
        out bool firstObservation, out AuthorizationQuarantineEntry? hold, bool sourceAbsent)
    {
        lock (_gate)
        {
            var signal = source + "\n" + destination + "\n" + observation;
            var seenHere = !_retirementSignalsSeen.Add(signal);
            if (_holds.TryGetValue(source, out var existing) && existing.Entry.MutationKind == "remote-directory-retirement")
            {
                firstObservation = false;
                hold = existing.Entry;
                return !(seenHere && existing.Observation == observation);
            }

            firstObservation = true;
            hold = Put(source, "remote-directory-retirement", destination, null, 0, null, observation: observation);
            Save();
            return emptySource || sourceAbsent;
        }
    }

    public bool ReleaseRemoteDirectoryRetirement(AuthorizationQuarantineEntry expected) =>
        expected.MutationKind == "remote-directory-retirement" && ClearAfterAuthoritativeApply(expected);

    /// <summary>Drops the holds of a removed tree that have no shared copy here; true when any were dropped.</summary>
    public bool AcknowledgeUnsharedRemovalTree(string relativePath)
    {
        lock (_gate)
        {
            var unshared = InTree(relativePath, true).Where(hold => !hold.SharedCopy).ToList();
            unshared.ForEach(hold => _holds.Remove(hold.Entry.RelativePath));
            if (unshared.Count > 0)
            {
                Save();
            }

            return unshared.Count > 0;
        }
    }

    /// <summary>Mirrors uploads held by the queue for a denied epoch as "queued-upload" holds on free paths.</summary>
    public void RecordQueuedUploads(IReadOnlyList<AuthorizationEpochQuarantinedUpload> uploads)
    {
        lock (_gate)
        {
            var added = false;
            foreach (var upload in uploads.Where(upload => !_holds.ContainsKey(upload.Entry.RelativePath)))
            {
                Put(upload.Entry.RelativePath, "queued-upload", null, upload.Entry.ContentHash, upload.Entry.SizeBytes, null);
                added = true;
            }

            if (added)
            {
                Save();
            }
        }
    }

    /// <summary>Releases queued-upload holds the queue no longer keeps quarantined; returns how many.</summary>
    public int ArchiveResolvedQueuedUploads(IReadOnlyList<AuthorizationEpochQuarantinedUpload> remaining)
    {
        lock (_gate)
        {
            var stillHeld = remaining.Select(upload => upload.Entry.RelativePath).ToHashSet(StringComparer.Ordinal);
            var resolved = _holds.Values
                .Where(hold => hold.Entry.MutationKind == "queued-upload" && !stillHeld.Contains(hold.Entry.RelativePath))
                .Select(hold => hold.Entry.RelativePath)
                .ToList();
            resolved.ForEach(path => _holds.Remove(path));
            if (resolved.Count > 0)
            {
                Save();
            }

            return resolved.Count;
        }
    }

    private bool HoldsUnder(LocalMutationAuthorizationObservation observation) =>
        !observation.Authorized && _unauthorized && observation.Epoch == _epoch;

    private bool IsCurrentAuthorized(LocalMutationAuthorizationObservation observation) =>
        observation.Authorized && !_unauthorized && observation.Epoch == _epoch;

    private bool ReleaseAuthorized(
        LocalMutationAuthorizationObservation observation, string path, string? otherPath, bool subtree)
    {
        lock (_gate)
        {
            if (!IsCurrentAuthorized(observation))
            {
                return false;
            }

            var released = InTree(path, subtree)
                .Concat(otherPath is null ? [] : InTree(otherPath, subtree))
                .Select(hold => hold.Entry.RelativePath)
                .ToList();
            released.ForEach(p => _holds.Remove(p));
            if (released.Count > 0)
            {
                Save();
            }

            return true;
        }
    }

    private Hold? Current(AuthorizationQuarantineEntry expected) =>
        _holds.TryGetValue(expected.RelativePath, out var hold)
        && hold.Entry.Incarnation == expected.Incarnation
        && hold.Entry.Revision == expected.Revision
            ? hold
            : null;

    private IEnumerable<Hold> InTree(string relativePath, bool subtree) =>
        _holds.Values.Where(hold => hold.Entry.RelativePath == relativePath
            || (subtree && hold.Entry.RelativePath.StartsWith(relativePath.TrimEnd('/') + "/", StringComparison.Ordinal)));

    private static string Map(string path, string oldRoot, string newRoot) =>
        path == oldRoot ? newRoot : newRoot + path[oldRoot.Length..];

    /// <summary>Updates the path's hold in place (same incarnation, next revision) or starts a new incarnation.</summary>
    private AuthorizationQuarantineEntry Put(
        string relativePath, string kind, string? relatedPath, string? contentHash, long sizeBytes, long? lastWriteTicks,
        bool pathWasSynced = false, bool sharedCopy = false, string? observation = null)
    {
        var entry = _holds.TryGetValue(relativePath, out var existing)
            ? new AuthorizationQuarantineEntry(relativePath, kind, relatedPath, contentHash, sizeBytes, lastWriteTicks,
                existing.Entry.Incarnation, existing.Entry.Revision + 1)
            : new AuthorizationQuarantineEntry(relativePath, kind, relatedPath, contentHash, sizeBytes, lastWriteTicks,
                _nextIncarnation++, 1);
        _holds[relativePath] = new Hold(entry, pathWasSynced, sharedCopy, observation, null);
        return entry;
    }

    private void Save()
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(_path));
        if (!string.IsNullOrEmpty(directory))
        {
            SyncRootGuard.CreateDirectoryForDb(_path);
        }

        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(new State(_epoch, _unauthorized, _nextIncarnation, _holds.Values.ToList())));
        File.Move(temp, _path, overwrite: true);
    }
}
