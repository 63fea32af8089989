using VellaTor.Agent.RemoteAccess;

internal partial class Program
{
    /// <summary>
    /// Closes remote access on the owner's request. With the owner's proof (the context still
    /// authorizes writes) the context is terminalized for the reason given; once that proof has
    /// expired it is terminalized under the fallback kind instead. A withdrawn presentation stops
    /// the whole remote runtime and drains it.
    /// </summary>
    internal static async Task CloseRemoteAccessWithOwnerProofAsync(
        RemoteAccessContextGuard guard,
        RemoteAccessContext context,
        RemoteAccessShutdownCoordinator coordinator,
        TimeSpan shutdownTimeout,
        string reason,
        string fallbackWhenOwnerProofExpires,
        RemoteAccessPresentationProjection? presentationProjection,
        bool withdrawPresentation,
        CancellationToken cancellationToken)
    {
        var closeReason = context.IsWriteAuthorized ? reason : fallbackWhenOwnerProofExpires;
        var closed = guard.TryTerminalize(context, closeReason, shutdownTimeout);
        coordinator.ApplyCarrier(closed);
        if (!withdrawPresentation && presentationProjection is { WebEnabled: true }) return;
        coordinator.BeginGlobal(closeReason);
        await coordinator.DrainAsync(closeReason, cancellationToken);
    }
}
