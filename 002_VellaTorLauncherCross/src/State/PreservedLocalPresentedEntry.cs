namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// A preserved local entry: its relative path, folder root, service root and
/// folder display name.
/// </summary>
public sealed record PreservedLocalPresentedEntry(
    string RelativePath,
    string FolderRoot,
    string ServiceRoot,
    string FolderDisplayName);
