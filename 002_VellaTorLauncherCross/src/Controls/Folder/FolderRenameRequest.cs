namespace VellaTor.Launcher.Cross.Controls.Folder;

/// <summary>Body of PATCH /folders/{id}: the new display name.</summary>
internal sealed record FolderRenameRequest(string Name);
