namespace VellaTor.Launcher.Cross;

/// <summary>
/// A file-level change event for a folder, tagged with device and user identity.
/// </summary>
public sealed record FolderFileEvent(
    string DeviceId,
    string DeviceName,
    string UserId,
    string RelativePath,
    string Type,
    DateTimeOffset AtUtc);

/// <summary>
/// Envelope of file-level change events for a folder.
/// </summary>
public sealed record FolderFileEventsResponse(
    string FolderId,
    IReadOnlyList<FolderFileEvent> Events);
