using System;

namespace VellaTor.Agent;

/// <summary>
/// One authoritative manifest row. Projected rows are live stand-ins for the
/// destination spelling of a case- or normalization-only rename alias, carrying
/// the version of the reported source row.
/// </summary>
internal sealed record RenameManifestEntry(
    string Path,
    int Version,
    string Hash,
    bool Deleted,
    bool Projected = false,
    string? RenamedTo = null)
{
    /// <summary>
    /// Always yields the relay row first, then at most one projected row. A consumer keyed by path
    /// therefore sees the authoritative spelling before its alias.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<RenameManifestEntry> FromRelayRecord(
        ServerFileRecord item, string logicalHash)
    {
        yield return new RenameManifestEntry(
            item.RelativePath, item.Version, logicalHash, item.IsDeleted,
            Projected: false, item.RenamedToRelativePath);
        // A newer existing NFD/NFC announcement proves that both spellings
        // denote one live path, not a second renamed path.
        if (!item.IsDeleted
            && VellaTor.Core.Sync.RenameResolutionPolicy.Classify(
                item.RelativePath, item.RenamedToRelativePath) == VellaTor.Core.Sync.RenameAnnouncementDisposition.LiveAlias
            && SameNameIdentity(item.RelativePath, item.RenamedToRelativePath))
        {
            // The alias row copies the source's version and hash but announces no rename of its
            // own, so it cannot lead to a further projection.
            yield return new RenameManifestEntry(
                item.RenamedToRelativePath!, item.Version, logicalHash,
                Deleted: false, Projected: true, RenamedTo: null);
        }
    }

    /// <summary>
    /// Separators compare as equal before either check, so "A\b.txt" and "a/B.txt" are one
    /// identity.
    /// </summary>
    internal static bool SameNameIdentity(string first, string second)
    {
        string normalizedFirst = first.Replace('\\', '/');
        string normalizedSecond = second.Replace('\\', '/');
        return string.Equals(
                normalizedFirst, normalizedSecond, StringComparison.OrdinalIgnoreCase)
            || CaseAliasRespelling.AreNormalizationSpellings(normalizedFirst, normalizedSecond);
    }

    /// <summary>
    /// True when the superseded source was the destination's announced earlier
    /// spelling — ordinal equal, or a case-/normalization-only alias spelled
    /// exactly as the destination's announcement. Unrelated name-normalization
    /// collisions do not qualify.
    /// </summary>
    internal static bool IsEarlierSpellingOf(
        string source, string destination, RenameManifestEntry? destinationRow)
    {
        string expected = source.Replace('\\', '/');
        string actual = destination.Replace('\\', '/');
        // A case-only match qualifies even when there is no destination row.
        if (string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // A normalization-only match needs an authoritative destination row. A null or projected
        // row fails.
        if (!CaseAliasRespelling.AreNormalizationSpellings(expected, actual)
            || destinationRow is not { Projected: false })
        {
            return false;
        }
        string? announced = destinationRow.RenamedTo;
        // The announced name must differ from the destination ordinally yet equal the source after
        // NFC. That proves the source was exactly that earlier spelling.
        return announced is not null
            && !string.Equals(
                announced.Replace('\\', '/'), actual, StringComparison.Ordinal)
            && string.Equals(
                announced.Replace('\\', '/').Normalize(System.Text.NormalizationForm.FormC),
                expected.Normalize(System.Text.NormalizationForm.FormC),
                StringComparison.Ordinal);
    }
}
