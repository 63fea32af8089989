namespace VellaTor.Launcher.Cross;

/// <summary>When a repeat open of the folder access drawer joins the one already loading.</summary>
internal static class FolderAccessOpenPolicy
{
    internal static bool ShouldCoalesce(bool drawerVisible, bool drawerLoading, string? openingFolderId, string folderId) =>
        drawerVisible && drawerLoading && string.Equals(openingFolderId, folderId, StringComparison.Ordinal);
}

/// <summary>When work that finished late may still reload or close the folder access drawer.</summary>
internal static class FolderAccessDrawerRefreshPolicy
{
    /// <summary>The drawer is still the opening captured before the work, on the same folder.</summary>
    internal static bool IsSameOpening(long capturedGeneration, long currentGeneration, string folderId, string? drawerFolderId) =>
        capturedGeneration == currentGeneration && string.Equals(folderId, drawerFolderId, StringComparison.Ordinal);

    /// <summary>A visible drawer without staged edits reloads when a change touched its folder.</summary>
    internal static bool ShouldRefresh(bool drawerVisible, bool hasStagedChanges, string? drawerFolderId, IEnumerable<string> changedFolderIds) =>
        drawerVisible && !hasStagedChanges && !string.IsNullOrWhiteSpace(drawerFolderId)
        && changedFolderIds.Contains(drawerFolderId, StringComparer.Ordinal);
}
