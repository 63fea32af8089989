namespace VellaTor.Launcher.Cross;

/// <summary>What to do with the active folder after the relay refused its access.</summary>
public enum ActiveFolderReconcileAction
{
    /// <summary>Keep the folder as it is (no live replacement, access not known to be gone).</summary>
    Keep,
    /// <summary>Access is gone and nothing replaces it: park the folder.</summary>
    ParkNoAccess,
    /// <summary>The relay lists another live folder for this place: switch to it.</summary>
    SwitchToLiveFolder,
}

/// <summary>Edits of the local folder mappings when the relay replaced a folder.</summary>
internal static class FolderMappingReconciler
{
    /// <summary>
    /// Drops the entries of <paramref name="staleFolderId"/> when another entry already maps
    /// <paramref name="replacementFolderId"/>; true when something was removed.
    /// </summary>
    public static bool RemoveStaleMappingWhenReplacementExists(
        List<FolderEntry> folders, string staleFolderId, string replacementFolderId)
    {
        if (string.Equals(staleFolderId, replacementFolderId, StringComparison.Ordinal)) return false;
        if (!folders.Any(f => string.Equals(f.FolderId, replacementFolderId, StringComparison.Ordinal))) return false;
        return folders.RemoveAll(f => string.Equals(f.FolderId, staleFolderId, StringComparison.Ordinal)) > 0;
    }
}
