using VellaTor.Core.Devices;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>A device platform as shown: its canonical key ("windows", "macos"...) and its display label.</summary>
public sealed record PlatformViewModel(string Key, string Label)
{
    /// <summary>Normalizes what the relay reported (older spellings included); blank stays blank.</summary>
    public static PlatformViewModel FromRawPlatform(string? rawPlatform) =>
        new(DevicePlatform.Normalize(rawPlatform), DevicePlatform.DisplayName(rawPlatform));
}
