namespace VellaTor.Core.Devices;

public enum DevicePresence
{
    Unknown,
    Online,
    Offline,
}

/// <summary>
/// When a device counts as online: its last heartbeat is within <see cref="OnlineWindow"/>, judged
/// on presence knowledge that is itself recent (older knowledge makes presence unknown).
/// </summary>
public static class DevicePresencePolicy
{
    /// <summary>A heartbeat this recent means online (agents beat about once a minute).</summary>
    public static TimeSpan OnlineWindow { get; } = TimeSpan.FromMinutes(3);

    /// <summary>Contacts publish presence less often, so their window is wider.</summary>
    public static TimeSpan ContactOnlineWindow { get; } = TimeSpan.FromMinutes(10);

    /// <summary>How far a heartbeat may lie ahead of the local clock (clock skew) and still count.</summary>
    public static TimeSpan FutureTolerance { get; } = TimeSpan.FromMinutes(2);

    public static TimeSpan RosterRefreshInterval { get; } = TimeSpan.FromSeconds(60);
    public static TimeSpan RosterPollTimeout { get; } = TimeSpan.FromSeconds(15);

    /// <summary>Presence learned longer ago than this is stale: the roster has not answered for several rounds.</summary>
    public static TimeSpan KnowledgeLifetime { get; } = TimeSpan.FromMinutes(5);

    public static bool IsOnline(DateTimeOffset lastSeenUtc, DateTimeOffset nowUtc) => Within(lastSeenUtc, nowUtc, OnlineWindow);

    public static bool IsContactOnline(DateTimeOffset lastSeenUtc, DateTimeOffset nowUtc) => Within(lastSeenUtc, nowUtc, ContactOnlineWindow);

    private static bool Within(DateTimeOffset lastSeenUtc, DateTimeOffset nowUtc, TimeSpan window)
    {
        var age = nowUtc - lastSeenUtc;
        return age <= window && age >= -FutureTolerance;
    }

    public static bool IsKnowledgeStale(DateTimeOffset learnedUtc, DateTimeOffset nowUtc) => nowUtc - learnedUtc > KnowledgeLifetime;

    /// <summary>Online or offline from a heartbeat, or unknown when the knowledge of it is missing or stale.</summary>
    public static DevicePresence Resolve(DateTimeOffset heartbeatUtc, DateTimeOffset learnedUtc, DateTimeOffset nowUtc)
    {
        if (learnedUtc == DateTimeOffset.MinValue || IsKnowledgeStale(learnedUtc, nowUtc)) return DevicePresence.Unknown;
        return heartbeatUtc != DateTimeOffset.MinValue && IsOnline(heartbeatUtc, nowUtc) ? DevicePresence.Online : DevicePresence.Offline;
    }

    /// <summary>A server timestamp on the local clock, given the server's offset (server minus local).</summary>
    public static DateTimeOffset ToLocalClock(DateTimeOffset serverUtc, TimeSpan serverClockOffset) =>
        serverUtc == DateTimeOffset.MinValue ? serverUtc : serverUtc - serverClockOffset;
}
