using VellaTor.Core.StorageIdentity;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>A restart armed for the launcher process named by <see cref="Parent"/>, until it expires.</summary>
internal sealed record MacCustodyPendingRestart(
    Guid RestartId,
    MacCustodyProcessIdentity Parent,
    string HelperPath,
    string HelperSha256,
    DateTimeOffset ExpiresAtUtc)
{
    /// <summary>The custody asset the armed restart is written to.</summary>
    internal const string Asset = "mac-own-key-restart-handoff";

    /// <summary>The custody asset naming the handoff or restart the helper confirmed ready.</summary>
    internal const string ReadyAsset = "mac-own-key-helper-ready";
}
