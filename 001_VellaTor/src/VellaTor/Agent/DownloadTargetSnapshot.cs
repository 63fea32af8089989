using VellaTor.Core.Trash;

namespace VellaTor.Agent;

/// <summary>
/// What a download target looked like just before the download replaces it: the folder root and
/// its identity, whether the target existed and the hash of its bytes. The commit refuses when the
/// target no longer matches. The optional hooks add profile and restore authorization, and
/// OsQuarantine asks for the installed file to be OS-quarantined.
/// </summary>
internal sealed record DownloadTargetSnapshot(
    string FolderRoot,
    string RelativePath,
    string RootIdentity,
    bool Exists,
    string? ContentHash)
{
    public InboundQuarantineRequest? OsQuarantine { get; init; }
    public InboundProfileMutationPolicy? ProfileMutationPolicy { get; init; }
    public Action<RootedPathIdentity>? RequireProfileTargetAuthorization { get; init; }
    public Action<Stream>? RequireProfileCandidateAuthorization { get; init; }
    public Action? RequireRestoreAuthorization { get; init; }
    /// <summary>The attribution and server version of the replaced bytes, by their hash, for the earlier version the commit keeps.</summary>
    public Func<string, (TrashVersionInfo? VersionInfo, int? ServerVersion)>? ResolveRetainedVersion { get; init; }
}
