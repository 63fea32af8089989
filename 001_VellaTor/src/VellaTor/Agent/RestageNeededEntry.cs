namespace VellaTor.Agent;

/// <summary>
/// One file the relay asks donors to stage again because its stored bytes are gone: the path and
/// content it needs, and the device that originally uploaded it.
/// </summary>
internal sealed record RestageNeededEntry(
    string? RelativePath,
    string ContentHash,
    long Size,
    string? OriginDeviceId,
    string? OriginDeviceName,
    bool OriginHasFolderAccess);
