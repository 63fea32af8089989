namespace VellaTor.Core.Devices;

/// <summary>Platform names as devices report them: "windows", "macos", "linux", "android", "ios".</summary>
public static class DevicePlatform
{
    public static string Current() =>
        OperatingSystem.IsWindows() ? "windows"
        : OperatingSystem.IsMacOS() ? "macos"
        : OperatingSystem.IsAndroid() ? "android"
        : OperatingSystem.IsIOS() ? "ios"
        : "linux";

    /// <summary>The canonical lower-case name for a reported platform (also older spellings such as "win32" or "darwin").</summary>
    public static string Normalize(string? platform)
    {
        var value = platform?.Trim().ToLowerInvariant() ?? string.Empty;
        return value switch
        {
            "windows" or "win" or "win32" or "win64" or "win-x64" or "win-arm64" => "windows",
            "macos" or "mac" or "osx" or "darwin" or "macosx" or "osx-x64" or "osx-arm64" => "macos",
            "linux" or "linux-x64" or "linux-arm64" => "linux",
            "android" => "android",
            "ios" or "iphoneos" or "ipados" => "ios",
            _ => value,
        };
    }

    public static string DisplayName(string? platform) => Normalize(platform) switch
    {
        "windows" => "Windows",
        "macos" => "macOS",
        "linux" => "Linux",
        "android" => "Android",
        "ios" => "iOS",
        "" => string.Empty,
        var other => char.ToUpperInvariant(other[0]) + other[1..],
    };
}
