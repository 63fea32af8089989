namespace VellaTor.Core.Volume;

/// <summary>
/// One folder of the signed-in account as the relay's session listing (GET /folders) reports it:
/// its id, owner, name, the caller's role, whether it is end-to-end encrypted, and where it lives
/// (a root path and the storage volumes, when the relay places it on volumes; a locally recovered
/// folder may carry a passphrase instead).
/// </summary>
public sealed record SelectedFolder(
    string FolderId,
    string? UserId,
    string? DisplayName,
    string? Role,
    bool E2eEnabled,
    string? Root = null,
    string? Passphrase = null,
    IReadOnlyList<SelectedFolderVolume>? Volumes = null)
{
    public IReadOnlyList<SelectedFolderVolume> Volumes { get; init; } = Volumes ?? [];
}
