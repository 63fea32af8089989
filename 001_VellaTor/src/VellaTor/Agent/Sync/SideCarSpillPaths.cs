using VellaTor.Core.Paths;

namespace VellaTor.Agent.Sync;

/// <summary>
/// The agent's own side-car storage inside a synced folder: the service directory (current or legacy name) where
/// state, staging and spilled payloads live. Nothing under it is user content.
/// </summary>
internal static class SideCarSpillPaths
{
    /// <summary>True when any component of <paramref name="fullPath"/> is a service directory.</summary>
    public static bool IsInsideSpill(string fullPath) =>
        fullPath.Split(['/', Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries)
            .Any(SyncPathSafety.IsServiceDirectorySegment);
}
