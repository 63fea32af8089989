namespace VellaTor.Launcher.Cross.Services;

/// <summary>One device's sync switch for a folder, as the scope drawer will send it.</summary>
public sealed record FolderScopeChange(string DeviceId, string DeviceName, bool Enabled, bool SupportsFullFolderSync);

/// <summary>A change the relay accepted but whose read-back still shows the old state.</summary>
public sealed record FolderScopeUnappliedChange(string DeviceId, string DeviceName, bool RequestedEnabled, bool SupportsFullFolderSync);

/// <summary>The device switches as loaded from the relay, so the drawer sends only what the user changed.</summary>
internal sealed class FolderScopeDraft
{
    private readonly Dictionary<string, bool> _loaded = new(StringComparer.OrdinalIgnoreCase);

    public void Capture(IEnumerable<FolderDeviceSubViewModel> devices)
    {
        _loaded.Clear();
        foreach (var device in devices) _loaded[device.DeviceId] = device.Enabled;
    }

    public void Clear() => _loaded.Clear();

    /// <summary>Switches on every device the user may switch; nothing is sent until the drawer saves.</summary>
    public void EnableAll(IEnumerable<FolderDeviceSubViewModel> devices)
    {
        foreach (var device in devices.Where(d => d.CanToggle)) device.Enabled = true;
    }

    /// <summary>Rows whose switch differs from the loaded state (a row not loaded counts as off).</summary>
    public IReadOnlyList<FolderScopeChange> GetChanges(IEnumerable<FolderDeviceSubViewModel> devices) =>
        devices
            .Where(d => d.Enabled != _loaded.GetValueOrDefault(d.DeviceId))
            .Select(d => new FolderScopeChange(d.DeviceId, d.DisplayName, d.Enabled, d.SupportsFullFolderSync))
            .ToArray();
}

/// <summary>Checks a saved scope against the relay's read-back.</summary>
internal static class FolderScopeReadBack
{
    public static IReadOnlyList<FolderScopeUnappliedChange> FindUnapplied(IEnumerable<FolderScopeChange> changes, FolderSubscriptions snapshot) =>
        changes
            .Where(change => snapshot.Devices.FirstOrDefault(d =>
                string.Equals(d.DeviceId, change.DeviceId, StringComparison.OrdinalIgnoreCase))?.Enabled != change.Enabled)
            .Select(change => new FolderScopeUnappliedChange(change.DeviceId, change.DeviceName, change.Enabled, change.SupportsFullFolderSync))
            .ToArray();
}

/// <summary>A cached folder roster with saved changes laid over it, shown until the read-back arrives.</summary>
internal static class FolderSubscriptionSnapshot
{
    public static FolderSubscriptions Apply(FolderSubscriptions previous, IEnumerable<FolderScopeChange> changes)
    {
        var byDevice = changes.ToDictionary(c => c.DeviceId, c => c.Enabled, StringComparer.OrdinalIgnoreCase);
        return previous with
        {
            Devices = previous.Devices
                .Select(d => byDevice.TryGetValue(d.DeviceId, out var enabled) ? d with { Enabled = enabled } : d)
                .ToArray(),
        };
    }
}

/// <summary>Device order in the scope drawer and the folder card.</summary>
internal static class FolderScopeOrdering
{
    /// <summary>The relay's order, with this device moved to the top.</summary>
    public static IReadOnlyList<FolderSubDevice> OrderSelfFirst(IEnumerable<FolderSubDevice> devices, string? thisDeviceId)
    {
        var list = devices.ToList();
        var self = list.FindIndex(d => string.Equals(d.DeviceId, thisDeviceId, StringComparison.OrdinalIgnoreCase));
        if (self > 0)
        {
            var device = list[self];
            list.RemoveAt(self);
            list.Insert(0, device);
        }
        return list;
    }
}
