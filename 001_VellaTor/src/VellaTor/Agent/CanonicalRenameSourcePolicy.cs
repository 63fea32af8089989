/*
 * Decides whether a server rename between two spellings of one path, differing by case or by
 * Unicode normal form, is already applied on disk, and uses that to pick startup replays and
 * delivery blocks. HasAppliedRelationship is the shared test, and most methods combine it with
 * LocalStateStore entries and quarantine holds fetched through getHold or the hold store.
 * GetStartupDestinations selects destinations, and CreateStartupReplay turns them into a
 * SyncBatch. When appliedAlias is given, it replaces the default alias check in every call.
 */
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace VellaTor.Agent;

internal static class CanonicalRenameSourcePolicy
{
    internal static IReadOnlySet<string> GetStartupDestinations(
        string root,
        LocalStateStore state,
        AuthorizationMutationQuarantineStore holds,
        Func<string, string, bool>? appliedAlias = null)
    {
        try
        {
            // A hold qualifies when its rename is applied, its source entry is synced and not
            // preserved locally, and either the destination still awaits adoption or the rename is
            // applied only because the source is absent rather than through an alias spelling.
            return holds.List()
                .Where(hold => hold.MutationKind == "remote-rename-source"
                    && hold.RelatedPath is { Length: > 0 } destination
                    && HasAppliedRelationship(root, hold.RelativePath, destination, holds.Get, appliedAlias)
                    && state.Get(hold.RelativePath) is { PreservedLocal: false } source
                    && !string.IsNullOrEmpty(source.LastSyncedHash)
                    && (DestinationAwaitsAdoption(state, destination)
                        || !HasAppliedRelationship(root, hold.RelativePath, destination, holds.Get, appliedAlias, aliasOnly: true)))
                .Select(hold => hold.RelatedPath!)
                .ToHashSet(StringComparer.Ordinal);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SqliteException)
        {
            // Storage failures yield an empty set, so no startup replay is built from this probe.
            Console.WriteLine("[sync][VERIFY] Normalization rename startup probe deferred cause=storage-unavailable");
            return new HashSet<string>(StringComparer.Ordinal);
        }
    }

    internal static SyncBatch CreateStartupReplay(
        IReadOnlyList<ServerFileRecord> records,
        IReadOnlySet<string> destinations,
        long currentCursor)
    {
        // Only live records with operation 0 at a selected destination and no rename target are
        // replayed.
        var replay = records
            .Where(record => destinations.Contains(record.RelativePath)
                && !record.IsDeleted
                && record.Operation == 0
                && string.IsNullOrWhiteSpace(record.RenamedToRelativePath))
            .ToArray();
        return new SyncBatch(replay, UsedCursorApi: true, currentCursor, ResetEpoch: 0, HasMoreCursorPages: true);
    }

    internal static string? FindBlockingVariant(
        string root,
        ServerFileRecord item,
        LocalStateStore state,
        Func<string, AuthorizationQuarantineEntry?> getHold,
        Func<string, string, bool>? appliedAlias = null)
    {
        // Returns the local spelling that must hold back delivery of item, or null when delivery
        // may proceed; with no variants there is nothing to block.
        var variants = state.ListCanonicalUnicodeVariants(item.RelativePath);
        if (variants.Count == 0)
        {
            return null;
        }

        // An overflowed variant family cannot be classified; holding the
        // delivery with the first variant is the fail-closed choice.
        if (variants.Count >= 17)
        {
            return variants[0];
        }

        // Deletions and any non-zero operation take the strict rule below.
        if (item.IsDeleted || item.Operation != 0)
        {
            // Only a single synced spelling whose rename to this path is
            // already applied as an alias releases the delivery.
            if (variants.Count == 1
                && state.Get(variants[0]) is { PreservedLocal: false }
                && HasAppliedRelationship(root, variants[0], item.RelativePath, getHold, appliedAlias, aliasOnly: true))
            {
                return null;
            }

            return variants[0];
        }

        // When item is itself an applied rename source, the comparison is against its checkpoint
        // rather than the item path.
        if (IsAppliedSource(root, item, state, getHold, appliedAlias))
        {
            // An applied source blocks only on a spelling that has no applied
            // relationship with its checkpoint.
            var checkpoint = FindCheckpoint(state, item.RelativePath);
            if (checkpoint is null)
            {
                // Without a checkpoint there is nothing to compare against, so the first variant
                // blocks.
                return variants[0];
            }

            // Null when every variant has an applied relationship with the checkpoint.
            return variants.FirstOrDefault(path => !HasAppliedRelationship(
                root, checkpoint.RelativePath, path, getHold, appliedAlias));
        }

        // A variant blocks if it has no state entry (the null case counts as preserved), is
        // preserved locally, or has no applied relationship to the item path.
        return variants.FirstOrDefault(source => (state.Get(source)?.PreservedLocal ?? true)
            || !HasAppliedRelationship(root, source, item.RelativePath, getHold, appliedAlias));
    }

    internal static bool IsAppliedSource(
        string root,
        ServerFileRecord item,
        LocalStateStore state,
        Func<string, AuthorizationQuarantineEntry?> getHold,
        Func<string, string, bool>? appliedAlias = null)
    {
        if (item.IsDeleted || item.Operation != 0)
        {
            return false;
        }

        // The checkpoint must be synced with the same content hash as item, compared
        // case-insensitively, and its hold must point to a destination with an applied
        // relationship.
        var checkpoint = FindCheckpoint(state, item.RelativePath);
        if (checkpoint is null
            || checkpoint.PreservedLocal
            || string.IsNullOrWhiteSpace(checkpoint.LastSyncedHash)
            || !string.Equals(checkpoint.LastSyncedHash, item.ContentHash, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var destination = getHold(checkpoint.RelativePath)?.RelatedPath;
        if (destination is not { Length: > 0 }
            || !HasAppliedRelationship(root, checkpoint.RelativePath, destination, getHold, appliedAlias))
        {
            return false;
        }

        // Example: with checkpoint version 7, an unrenamed item must be version 7; a renamed item
        // at version 8 passes only if its rename target matches the hold destination, ignoring
        // case.
        if (string.IsNullOrWhiteSpace(item.RenamedToRelativePath))
        {
            return item.Version == checkpoint.Version;
        }

        return item.Version >= checkpoint.Version
            && string.Equals(item.RenamedToRelativePath, destination, StringComparison.OrdinalIgnoreCase);
    }

    private static LocalStateEntry? FindCheckpoint(LocalStateStore state, string path)
    {
        // The exact path is tried first; only then is a case-variant spelling looked up.
        if (state.Get(path) is { } exact)
        {
            return exact;
        }

        return state.FindCaseVariant(path) is { } variant ? state.Get(variant) : null;
    }

    private static bool DestinationAwaitsAdoption(LocalStateStore state, string destination)
    {
        // A destination with no synced entry awaits adoption; a synced one awaits it only while a
        // case-variant hold exists.
        if (state.Get(destination) is { } current
            && !string.IsNullOrEmpty(current.LastSyncedHash))
        {
            return state.HasCaseVariantHold(destination);
        }

        return true;
    }

    // The synced canonical Unicode variant of a non-ASCII destination whose
    // rename to that destination is already applied as an alias on disk.
    internal static string? FindAppliedAliasSource(
        string root,
        string destination,
        LocalStateStore state,
        Func<string, AuthorizationQuarantineEntry?> getHold,
        Func<string, string, bool>? appliedAlias = null)
    {
        // All-ASCII destinations return null without a lookup.
        if (destination.All(char.IsAscii))
        {
            return null;
        }

        // The first variant in list order that is synced and has an alias-applied relationship
        // wins.
        foreach (var path in state.ListCanonicalUnicodeVariants(destination))
        {
            if (state.Get(path) is { PreservedLocal: false } source
                && HasAppliedRelationship(root, path, destination, getHold, appliedAlias, aliasOnly: true))
            {
                return path;
            }
        }

        return null;
    }

    // True when a non-ASCII destination is held by a case-variant syncing
    // path whose rename to it is already applied as an alias on disk.
    internal static bool IsHeldAliasDestination(
        string root,
        string destination,
        LocalStateStore state,
        Func<string, AuthorizationQuarantineEntry?> getHold,
        Func<string, string, bool>? appliedAlias = null)
    {
        // Only the syncing path of the destination's case-variant hold is tested, and only for
        // alias application.
        if (!destination.All(char.IsAscii)
            && state.GetCaseVariantHoldSyncingPath(destination) is { } source)
        {
            return HasAppliedRelationship(root, source, destination, getHold, appliedAlias, aliasOnly: true);
        }

        return false;
    }

    private static bool HasAppliedRelationship(
        string root,
        string source,
        string destination,
        Func<string, AuthorizationQuarantineEntry?> getHold,
        Func<string, string, bool>? appliedAlias,
        bool aliasOnly = false)
    {
        // The paths must differ even ignoring case, yet match after NFC normalization ignoring
        // case, for example a decomposed "e" plus combining acute against a precomposed "é". Both
        // must also parse as relative inbound paths.
        if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                source.Normalize(NormalizationForm.FormC),
                destination.Normalize(NormalizationForm.FormC),
                StringComparison.OrdinalIgnoreCase)
            || !RelativeInboundPath.TryParse(source, out _)
            || !RelativeInboundPath.TryParse(destination, out _))
        {
            return false;
        }

        var hold = getHold(source);
        // The source's hold must be a remote-rename-source keyed exactly at source and pointing at
        // destination, ignoring case.
        if (hold?.MutationKind != "remote-rename-source"
            || !string.Equals(hold.RelativePath, source, StringComparison.Ordinal)
            || !string.Equals(hold.RelatedPath, destination, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            // The source is resolved as a path to create, so it need not exist; the destination
            // must exist to resolve.
            var resolvedSource = RootedPathGuard.ResolvePathForCreate(
                root, source, out _);
            var resolvedDestination = RootedPathGuard.ResolveExistingPath(
                root, destination, out _);
            if (resolvedSource is null || resolvedDestination is null)
            {
                return false;
            }

            var comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            var normalizedSource = Path.GetFullPath(
                Path.Combine(root, source.Replace('/', Path.DirectorySeparatorChar)));
            var normalizedDestination = Path.GetFullPath(
                Path.Combine(root, destination.Replace('/', Path.DirectorySeparatorChar)));
            // Both resolutions must equal the plain combination under root. The source must then
            // be definitely absent (not checked when aliasOnly is set) or pass the alias check,
            // and the destination must be neither a directory nor a reparse point.
            if (string.Equals(resolvedSource, normalizedSource, comparison)
                && string.Equals(resolvedDestination, normalizedDestination, comparison)
                && ((!aliasOnly && ManifestRenameAudit.IsDefinitelyAbsent(resolvedSource))
                    || (appliedAlias ?? CaseAliasRespelling.HasAppliedNormalizationSpelling)(
                        resolvedSource,
                        resolvedDestination))
                && (File.GetAttributes(resolvedDestination)
                    & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0)
            {
                return true;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Any path or filesystem error counts as not applied.
            return false;
        }

        return false;
    }
}
