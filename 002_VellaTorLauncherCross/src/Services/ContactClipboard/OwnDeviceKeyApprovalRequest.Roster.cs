namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal sealed partial class OwnDeviceKeyApprovalRequest
{
    /// <summary>How a pending join request relates to the account's device roster.</summary>
    internal enum RosterMatch
    {
        /// <summary>The requesting device is not on the account (or no roster is known): a plain join.</summary>
        NewDevice,
        /// <summary>A device of the account asks, from its own session, for the account's keys.</summary>
        KeyRequest,
        /// <summary>The device id is on the account, but the request was not made from that device's session.</summary>
        ExistingDeviceNotItsSession,
        /// <summary>The device's own session asks with a key other than the one the device published.</summary>
        SameDeviceOtherKey,
    }

    public static RosterMatch ClassifyAgainstRoster(PendingJoinRequest request, IReadOnlyList<AccountDeviceInfo>? roster)
    {
        var device = roster?.FirstOrDefault(d => !d.IsRevoked
            && string.Equals(d.DeviceId, request.JoiningDeviceId, StringComparison.Ordinal));
        if (device is null)
            return RosterMatch.NewDevice;
        if (request.BearerBound != true)
            return RosterMatch.ExistingDeviceNotItsSession;
        return !string.IsNullOrWhiteSpace(device.E2ePublicKey)
            && !string.IsNullOrWhiteSpace(request.JoiningE2ePublicKey)
            && !string.Equals(device.E2ePublicKey, request.JoiningE2ePublicKey, StringComparison.Ordinal)
                ? RosterMatch.SameDeviceOtherKey
                : RosterMatch.KeyRequest;
    }

    /// <summary>
    /// Drops this device's own requests: those under its device id that carry its E2E public key or the
    /// join request id it recorded.
    /// </summary>
    public static IReadOnlyList<PendingJoinRequest> ExcludeOwn(
        IReadOnlyList<PendingJoinRequest> requests, string deviceId, string? ownE2eKey, string? ownJoinRequestId)
        => requests.Where(request => !(string.Equals(request.JoiningDeviceId, deviceId, StringComparison.Ordinal)
            && ((ownE2eKey is not null && string.Equals(request.JoiningE2ePublicKey, ownE2eKey, StringComparison.Ordinal))
                || SameRequestId(request.JoinRequestId, ownJoinRequestId)))).ToList();

    /// <summary>
    /// Hides requests made by a device the roster shows as revoked, if the request is no newer than the
    /// roster (a later one may be a rejoin). Without a roster time nothing is hidden; a roster time
    /// ahead of now counts as now.
    /// </summary>
    public static (IReadOnlyList<PendingJoinRequest> Visible, int RevokedCount) WithoutRevokedRequesters(
        IReadOnlyList<PendingJoinRequest> requests,
        IReadOnlyList<AccountDeviceInfo>? roster,
        DateTimeOffset? rosterAtUtc,
        DateTimeOffset nowUtc)
    {
        if (roster is null || rosterAtUtc is not { } rosterTime)
            return (requests, 0);
        if (rosterTime > nowUtc)
            rosterTime = nowUtc;
        var revoked = roster.Where(d => d.IsRevoked).Select(d => d.DeviceId).ToHashSet(StringComparer.Ordinal);
        var visible = requests.Where(r => !(revoked.Contains(r.JoiningDeviceId) && r.CreatedAtUtc <= rosterTime)).ToList();
        return (visible, requests.Count - visible.Count);
    }

    /// <summary>Keeps only the newest request of each requesting device id.</summary>
    public static (IReadOnlyList<PendingJoinRequest> Current, int SupersededCount) WithoutSupersededRequests(
        IReadOnlyList<PendingJoinRequest> requests)
    {
        var current = requests
            .GroupBy(r => r.JoiningDeviceId, StringComparer.Ordinal)
            .Select(g => g.MaxBy(r => r.CreatedAtUtc)!)
            .ToHashSet();
        var kept = requests.Where(current.Contains).ToList();
        return (kept, requests.Count - kept.Count);
    }

    /// <summary>The newest request per device name (case-insensitive), newest first.</summary>
    public static IReadOnlyList<PendingJoinRequest> NewestFirstPerDeviceName(IReadOnlyList<PendingJoinRequest> requests)
        => requests
            .GroupBy(r => r.JoiningDeviceName.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.MaxBy(r => r.CreatedAtUtc)!)
            .OrderByDescending(r => r.CreatedAtUtc)
            .ToList();
}
