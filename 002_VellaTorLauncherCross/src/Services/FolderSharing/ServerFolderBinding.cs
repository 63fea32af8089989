namespace VellaTor.Launcher.Cross.Services.FolderSharing;

/// <summary>A server device's folder (by virtual path) bound to a relay folder.</summary>
public sealed record ServerFolderBinding(string DeviceId, string VirtualPath, string FolderId, string? DisplayName);
