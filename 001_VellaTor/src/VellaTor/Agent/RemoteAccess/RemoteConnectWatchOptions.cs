namespace VellaTor.Agent.RemoteAccess;

/// <summary>Backoff policy for the passive remote-connect watch loop.</summary>
internal sealed record RemoteConnectWatchOptions(TimeSpan Interval, TimeSpan UnauthorizedBound, TimeSpan MaxInterval)
{
    /// <summary>
    /// Default is a 1.5-second interval, a 30-second maximum interval and a 10-minute unauthorized
    /// bound.
    /// </summary>
    public static RemoteConnectWatchOptions Default { get; } =
        new(TimeSpan.FromMilliseconds(1500), TimeSpan.FromMinutes(10), TimeSpan.FromSeconds(30));
}
