namespace VellaTor.Core.Volume;

/// <summary>One further location that holds a copy of a selected folder's volume.</summary>
public sealed record SelectedFolderLocationReplica(string VolumeId, string? ServerUrl);

/// <summary>
/// A storage volume a selected folder lives on, as the session listing reports it; a volume
/// recovered locally carries only its <see cref="Id"/>.
/// </summary>
public sealed record SelectedFolderVolume(
    string Id,
    string? ServerUrl,
    string? Region,
    long? CapacityBytes,
    long? UsedBytes,
    IReadOnlyList<SelectedFolderLocationReplica>? Replicas);
