namespace VellaTor.Launcher.Cross.Services;

/// <summary>The remote device cannot take the connection yet; Availability says why.</summary>
public sealed class RemoteAccessTargetNotReadyException(RemoteTargetAvailability availability)
    : Exception("Remote Access target is not ready: " + availability)
{
    public RemoteTargetAvailability Availability { get; } = availability;
}
