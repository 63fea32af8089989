/*
 * Turns held records into listing rows in two stages. Project maps each actionable record to one
 * row: rename-source records carry the related new name and old-name state, and other kinds may
 * carry a renamed-from path and held-edit details. IncludeKeptBoth then appends kept-both remote
 * renames not yet represented. Both stages keep input order and only append.
 */
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Builds the local-changes-not-shared listing from the actionable held records, pairing renames
/// with their old names and adding remote renames that kept both copies.
/// </summary>
internal static class LocalChangesListingProjection
{
    public static IReadOnlyList<LocalChangesNotSharedEntry> Project(
        IReadOnlyList<AuthorizationQuarantineEntry> actionable,
        IReadOnlyDictionary<string, string> renameSourcesByTarget,
        IReadOnlyCollection<string>? oldNameRemovalsRequested = null,
        IReadOnlyDictionary<string, string>? oldNamesKept = null,
        Func<string, bool?>? hasSharedCopy = null)
        => actionable
            .Select(entry =>
            {
                // Rename-source and remote-rename-source records describe an old name; every other
                // kind describes a change at its own path.
                if (entry.MutationKind is not ("rename-source-delete" or "remote-rename-source"))
                {
                    // For held edits the row carries the restore fingerprint and the shared-copy
                    // answer. When hasSharedCopy is null, the answer stays null (unknown).
                    var heldEdit = HeldEditRestore.IsHeldEdit(entry);
                    return new LocalChangesNotSharedEntry(
                        entry.RelativePath,
                        entry.MutationKind,
                        IsChangeAtNewName(entry.MutationKind) &&
                        renameSourcesByTarget.TryGetValue(entry.RelativePath, out var renamedFrom)
                            ? renamedFrom
                            : null,
                        null,
                        false,
                        null,
                        heldEdit ? HeldEditRestore.Fingerprint(entry) : null,
                        heldEdit ? hasSharedCopy?.Invoke(entry.RelativePath) : null);
                }

                // The removal-requested flag is true only when the record has a related path and
                // its path is in oldNameRemovalsRequested. The kept reason is gated the same way,
                // so a record without RelatedPath gets neither.
                return new LocalChangesNotSharedEntry(
                    entry.RelativePath,
                    entry.MutationKind,
                    null,
                    entry.RelatedPath,
                    entry.RelatedPath is not null &&
                    (oldNameRemovalsRequested?.Contains(entry.RelativePath) ?? false),
                    entry.RelatedPath is not null &&
                    oldNamesKept is not null &&
                    oldNamesKept.TryGetValue(entry.RelativePath, out var keptReason)
                        ? keptReason
                        : null,
                    null,
                    null);
            })
            .ToList();

    /// <summary>Whether a shared copy of the entry exists; unknown when there is no local state.</summary>
    internal static bool? SharedCopyEvidence(LocalStateEntry? state)
        => state is not null ? HeldRemovalRestore.HasSharedCopy(state) : null;

    /// <summary>
    /// Adds each remote rename that kept both copies, when its old name is not already listed, both
    /// names exist, and they are not the same physical file.
    /// </summary>
    internal static IReadOnlyList<LocalChangesNotSharedEntry> IncludeKeptBoth(
        IReadOnlyList<LocalChangesNotSharedEntry> held,
        IReadOnlyList<RemoteRenameKeptBothEntry> keptBoth,
        Func<string, bool> exists,
        Func<string, string, bool>? samePhysicalAlias = null)
    {
        var result = held.ToList();
        foreach (var pair in keptBoth)
        {
            // A source path already listed, from held records or an earlier pair, takes
            // precedence. Pairs where either name is missing from disk are dropped.
            if (result.Any(entry => entry.RelativePath == pair.SourceRelativePath) ||
                !exists(pair.SourceRelativePath) ||
                !exists(pair.DestinationRelativePath))
            {
                continue;
            }

            // A null alias check lets every pair through; only a definite true skips the pair.
            if (samePhysicalAlias?.Invoke(pair.SourceRelativePath, pair.DestinationRelativePath) == true)
            {
                continue;
            }

            result.Add(new LocalChangesNotSharedEntry(
                pair.SourceRelativePath,
                "remote-rename-kept-both",
                null,
                pair.DestinationRelativePath,
                false,
                "old-name-changed-elsewhere",
                null,
                null));
        }

        return result;
    }

    /// <summary>
    /// Only these kinds look up a rename source. A delete, for example, never gets a renamed-from
    /// path, even if its path is a rename target.
    /// </summary>
    private static bool IsChangeAtNewName(string mutationKind)
        => mutationKind is "rename-target" or "update" or "content" or "create" or "watcher-create";
}
