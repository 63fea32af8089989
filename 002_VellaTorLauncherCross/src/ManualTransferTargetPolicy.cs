using VellaTor.Core.Devices;

namespace VellaTor.Launcher.Cross;

/// <summary>Which devices of the account roster show on the Devices page and which can receive a send.</summary>
internal static class ManualTransferTargetPolicy
{
    /// <summary>The account's other live devices once (first entry per id wins), with presence as of <paramref name="now"/>: this device has its own card.</summary>
    internal static IReadOnlyList<DeviceViewModel> ForDevicesPage(
        IEnumerable<AccountDeviceInfo> accountDevices, string localDeviceId, DateTimeOffset now)
        => accountDevices
            .Where(device => !device.IsRevoked && !string.IsNullOrWhiteSpace(device.DeviceId))
            .GroupBy(device => device.DeviceId, StringComparer.OrdinalIgnoreCase)
            .Select(group => DeviceViewModel.FromAccountDevice(group.First(), localDeviceId, now, DevicePresencePolicy.OnlineWindow))
            .Where(device => !device.IsThisDevice)
            .ToArray();

    /// <summary>The devices a file can be sent to: the page's devices except server agents.</summary>
    internal static IReadOnlyList<DeviceViewModel> FromAccountDevices(
        IEnumerable<AccountDeviceInfo> accountDevices, string localDeviceId, DateTimeOffset now)
        => ForDevicesPage(accountDevices, localDeviceId, now)
            .Where(device => !device.IsServerAgent)
            .ToArray();

    /// <summary>A roster counts only when it names its owner and that owner is one of the identities this window knows.</summary>
    internal static bool IsRosterOwnedByAnyKnownIdentity(string? rosterUserId, params string?[] knownIdentities)
        => !string.IsNullOrWhiteSpace(rosterUserId)
           && knownIdentities.Any(identity => !string.IsNullOrWhiteSpace(identity)
                                              && string.Equals(identity.Trim(), rosterUserId.Trim(), StringComparison.Ordinal));

    internal static bool IsRosterOwnedByExpectedAccount(string? rosterUserId, string? expectedUserId)
        => IsRosterOwnedByAnyKnownIdentity(rosterUserId, expectedUserId);
}
