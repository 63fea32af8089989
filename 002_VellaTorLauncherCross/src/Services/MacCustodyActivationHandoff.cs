using VellaTor.Core.StorageIdentity;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// What the activation helper is handed: the parent process and apphost it must find, the staged
/// generation and binding it activates, the digests of the settings and session files that must
/// not have changed, the partitions it may move between, its expiry, and the folders and Agents
/// that were quiesced for it.
/// </summary>
internal sealed record MacCustodyActivationHandoff(
    int Version,
    Guid HandoffId,
    string GitSha,
    MacCustodyProcessIdentity Parent,
    string HelperPath,
    string HelperSha256,
    MacOwnKeyPreparedGeneration Prepared,
    MacOwnKeyBinding Binding,
    string Operation,
    string SourceDigest,
    string SettingsSha256,
    string SessionSha256,
    string? AllowedFromPartition,
    string? AllowedToPartition,
    DateTimeOffset ExpiresAtUtc,
    IReadOnlyList<string> FolderPaths,
    IReadOnlyList<MacCustodyProcessIdentity> Agents,
    string? Recovery = null)
{
    /// <summary>The custody asset the handoff is written to.</summary>
    internal const string Asset = "mac-own-key-activation-handoff";
}
