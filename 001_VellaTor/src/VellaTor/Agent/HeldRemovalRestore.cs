namespace VellaTor.Agent;

/// <summary>
/// Held local removals: restoring what a removal took away from under the folder root.
/// </summary>
internal static class HeldRemovalRestore
{
    /// <summary>
    /// Recreates the directory at <paramref name="relativePath"/> under the root without following
    /// links; a malformed path or one crossing a link is refused with an <see cref="IOException"/>.
    /// </summary>
    public static void CreateDirectoryRooted(string folderRoot, string relativePath)
    {
        var target = RootedPathGuard.ResolvePathForCreate(folderRoot, relativePath, out var failure)
            ?? throw new IOException($"Refused to restore directory '{relativePath}' ({failure}).");
        SyncRootGuard.CreateDirectoryUnder(folderRoot, target);
    }

    /// <summary>The relay holds a shared copy when the path has a synced version with content.</summary>
    public static bool HasSharedCopy(LocalStateEntry state)
        => state.Version > 0 && !string.IsNullOrEmpty(state.LastSyncedHash);
}
