namespace VellaTor.Launcher.Cross.FolderVersions;

/// <summary>What a line of a version comparison is.</summary>
public enum DiffLineKind
{
    /// <summary>In both versions (both line numbers).</summary>
    Unchanged,
    Added,
    Gap,
    Removed,
}
