using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The name a folder peer device is shown by.</summary>
internal static class FolderPeerDisplayName
{
    /// <summary>
    /// The known name; else "Device" with the first 8 characters of the id; blank when neither
    /// is known, so callers can drop it.
    /// </summary>
    internal static string Resolve(string? knownName, string? deviceId)
    {
        if (!string.IsNullOrWhiteSpace(knownName)) return knownName.Trim();
        if (string.IsNullOrWhiteSpace(deviceId)) return string.Empty;
        var id = deviceId.Trim();
        return Loc.TF("Folders_UnnamedDevice", id[..Math.Min(id.Length, 8)]);
    }
}
