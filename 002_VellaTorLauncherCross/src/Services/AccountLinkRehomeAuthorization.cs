namespace VellaTor.Launcher.Cross.Services;

/// <summary>Custody gate for an authenticated Rehome candidate.
/// Both rules must not be satisfied by incoherent inputs.</summary>
internal static class AccountLinkRehomeAuthorization
{
    /// <summary>The stored candidate must name a folder the device owns. A personal-key
    /// candidate (both sides empty after trimming) may never back Move aside: Rehome
    /// supersedes ONLY folder Joins (FolderUploadCorrelation invariant).</summary>
    public static bool MatchesPendingFolder(string? pendingFolderId, string? approvedFolderId)
    {
        var pending = (pendingFolderId ?? string.Empty).Trim();
        var approved = (approvedFolderId ?? string.Empty).Trim();
        // Two blank ids compare equal but never match. The comparison is ordinal after trimming: "
        // f1 " matches "f1", "F1" does not.
        return pending.Length > 0 && approved.Length > 0
            && string.Equals(pending, approved, StringComparison.Ordinal);
    }

    /// <summary>A candidate observation is presence-fresh but carries NO folder
    /// membership — membership is re-proven at decision time.
    /// The absence of the proof fails closed: a candidate without fresh membership is
    /// spent and never reaches a binding-preserving control path.</summary>
    public static bool HasFreshMembership(
        string? folderId,
        IReadOnlySet<string>? authoritativeFolderIds)
    {
        var folder = (folderId ?? string.Empty).Trim();
        // A null set counts as no proof. Contains uses the set's own comparer.
        return folder.Length > 0 && authoritativeFolderIds?.Contains(folder) == true;
    }
}
