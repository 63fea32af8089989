namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The user-approved macOS helper run that recovers access to this app's own Keychain keys.
/// </summary>
internal static class MacKeyAccessRecoveryProcess
{
    /// <summary>Key access recovery exists only where the keys live in the macOS Keychain.</summary>
    internal static bool IsSupported => OperatingSystem.IsMacOS();

    /// <summary>
    /// Whether an executable file name is the launcher's own host (the apphost carries the
    /// assembly name), not the dotnet host or a helper.
    /// </summary>
    internal static bool IsLauncherHostName(string? fileName) =>
        fileName is not null
        && string.Equals(fileName, typeof(MacKeyAccessRecoveryProcess).Assembly.GetName().Name, StringComparison.Ordinal);
}
