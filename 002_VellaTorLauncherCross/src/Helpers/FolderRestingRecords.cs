namespace VellaTor.Launcher.Cross.Helpers;

public static class FolderRestingRecords
{
    /// <summary>Forgets the resting state of exactly these folders (folder id keyed map).</summary>
    public static void ClearExactFolderRestingRecords(this Dictionary<string, string> restingStates, IEnumerable<string> folderIds)
    {
        foreach (var folderId in folderIds) restingStates.Remove(folderId);
    }
}
