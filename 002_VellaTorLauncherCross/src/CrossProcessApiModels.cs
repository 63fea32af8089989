/*
 * Immutable records list the devices of a folder and of an account, shaped for System.Text.Json.
 * Each response also carries a clock offset that is kept out of the JSON.
 */
using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross;

public sealed record FolderDeviceInfo(
    string DeviceId,
    string DeviceName,
    string Platform,
    DateTimeOffset LastSeenAtUtc,
    bool IsRevoked,
    bool IsServerAgent = false);

public sealed record FolderDevicesResponse(
    IReadOnlyList<FolderDeviceInfo> Devices)
{
    /// <summary>
    /// Excluded from JSON in both directions, so after deserialization it stays null until set with
    /// an initializer or a with expression.
    /// </summary>
    [JsonIgnore]
    public TimeSpan? ServerClockOffset { get; init; }
}

public sealed record AccountDeviceInfo(
    string DeviceId,
    string DeviceName,
    string Platform,
    DateTimeOffset LastSeenAtUtc,
    bool IsRevoked,
    bool ClipboardEnabled,
    bool IsThisDevice,
    bool IsServerAgent = false,
    long ClipboardEnabledUpdatedMs = 0,
    bool ClipboardE2eReady = false,
    string? E2ePublicKey = null,
    bool? ClipboardE2eSupported = null,
    bool? HasContactKeyCustody = null,
    bool KeyStoreBlocked = false);

public sealed record AccountDevicesResponse(
    IReadOnlyList<AccountDeviceInfo> Devices,
    string? UserId = null)
{
    /// <summary>
    /// Same JSON exclusion as the folder response's offset.
    /// </summary>
    [JsonIgnore]
    public TimeSpan? ServerClockOffset { get; init; }
}
