namespace VellaTor.Launcher.Cross.Services;

public sealed partial class AuthTokenService
{
    /// <summary>
    /// Manual-transfer session preparation behind a pause gate: every session write is made only
    /// while the gate stays open.
    /// </summary>
    internal Task<AgentAuthSessionFile?> PrepareManualTransferAccountSessionAsync(
        string? apiServerUrl,
        IEnumerable<string> candidateFolders,
        string expectedOwner,
        string expectedDevice,
        bool forceRefresh,
        CancellationToken cancellationToken,
        Func<CancellationToken, bool> pauseGate)
        => PrepareManualTransferAccountSessionAsync(
            apiServerUrl, candidateFolders, expectedOwner, expectedDevice, forceRefresh, cancellationToken,
            action => pauseGate(cancellationToken) && action());

    /// <summary>
    /// Manual-transfer session preparation whose writes run through <paramref name="installIfCurrent"/>.
    /// With <paramref name="forbidPendingRouterTokenTransition"/> no refresh is forced: the stored
    /// token is used while it is live and is only renewed once it has expired.
    /// </summary>
    internal Task<AgentAuthSessionFile?> PrepareManualTransferAccountSessionAsync(
        string? apiServerUrl,
        IEnumerable<string> candidateFolders,
        string expectedOwner,
        string expectedDevice,
        CancellationToken cancellationToken,
        Func<Func<bool>, bool> installIfCurrent,
        bool forbidPendingRouterTokenTransition)
        => PrepareManualTransferAccountSessionAsync(
            apiServerUrl, candidateFolders, expectedOwner, expectedDevice,
            !forbidPendingRouterTokenTransition, cancellationToken, installIfCurrent);
}
