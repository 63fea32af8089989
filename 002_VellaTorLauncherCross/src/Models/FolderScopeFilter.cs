namespace VellaTor.Launcher.Cross.Models;

/// <summary>Which folders the folder list shows: all, the ones I own, or the ones shared with me.</summary>
public enum FolderScopeFilter
{
    All,
    Owned,
    Shared,
}
