namespace VellaTor.Launcher.Cross;

internal static class NewFolderScopePolicy
{
    public static bool ShouldDisableDuringPrivateSetup(string deviceId, string? sourceDeviceId)
    {
        // Case-insensitive; a null source ID disables every device.
        return !string.Equals(deviceId, sourceDeviceId, StringComparison.OrdinalIgnoreCase);
    }

    public static bool CanToggle(bool addMode, bool isSource)
    {
        // Only the source is locked in add mode.
        return !addMode || !isSource;
    }

    /// <summary>
    /// The saved changes turn off this device's opt-out: they switch on the device holding
    /// <paramref name="devicePublicKeyHex"/>, and that is this device's key (the caller then forgets the
    /// opt-out and starts the folder's agent). Changes name device ids, so the key is resolved to ids
    /// through the roster.
    /// </summary>
    public static bool IsTurningOff(string? devicePublicKeyHex, string? localPublicKeyHex,
        IEnumerable<VellaTor.Launcher.Cross.Services.FolderScopeChange> changes,
        IEnumerable<VellaTor.Launcher.Cross.Services.FolderSubDevice> roster)
    {
        if (string.IsNullOrWhiteSpace(devicePublicKeyHex)
            || !string.Equals(devicePublicKeyHex, localPublicKeyHex, StringComparison.OrdinalIgnoreCase))
            return false;
        var ids = roster.Where(d => string.Equals(d.PublicKeyHex, devicePublicKeyHex, StringComparison.OrdinalIgnoreCase))
            .Select(d => d.DeviceId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return changes.Any(change => change.Enabled && ids.Contains(change.DeviceId));
    }
}
