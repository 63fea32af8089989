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
}
