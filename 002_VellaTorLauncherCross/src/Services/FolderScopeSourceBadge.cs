namespace VellaTor.Launcher.Cross.Services;

/// <summary>Which device row of the folder scope drawer carries the "source" badge.</summary>
internal static class FolderScopeSourceBadge
{
    /// <summary>
    /// The device is the folder's only enabled device able to hold the whole folder, so every other
    /// copy comes from it. With two or more such devices no row is marked.
    /// </summary>
    public static bool ShouldShow(FolderSubscriptions subscriptions, string deviceId)
    {
        var full = subscriptions.Devices.Where(d => d.Enabled && d.SupportsFullFolderSync).ToList();
        return full.Count == 1 && string.Equals(full[0].DeviceId, deviceId, StringComparison.OrdinalIgnoreCase);
    }
}
