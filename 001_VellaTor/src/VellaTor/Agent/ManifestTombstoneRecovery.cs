/*
 * Decides, from a relay tombstone's flags and the local sync state, whether a still-present local
 * file should be marked preserved; the candidate record carries the tombstone's fields into the
 * single check.
 */
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

internal sealed record ManifestTombstoneCandidate(
    string RelativePath,
    int Version,
    bool IsDeleted,
    bool HasRenameTarget,
    bool IsDeletePrefix,
    bool IsDirectoryMarker);

internal static class ManifestTombstoneRecovery
{
    public static bool ShouldMarkPreserved(
        ManifestTombstoneCandidate candidate,
        LocalStateEntry? localState,
        bool localFileExists)
    {
        // True only for a plain delete (no rename target, delete prefix or directory marker) of an
        // existing, not-yet-preserved file with a last-synced hash at the tombstone's version; for
        // example, local version 3 against tombstone version 4 returns false.
        return candidate.IsDeleted
            && !candidate.HasRenameTarget
            && !candidate.IsDeletePrefix
            && !candidate.IsDirectoryMarker
            && localFileExists
            && localState is not null
            && !localState.PreservedLocal
            && localState.Version == candidate.Version
            && !string.IsNullOrWhiteSpace(localState.LastSyncedHash);
    }
}
