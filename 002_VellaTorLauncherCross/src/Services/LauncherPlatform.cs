namespace VellaTor.Launcher.Cross.Services;

/// <summary>What the desktop platform the launcher runs on offers.</summary>
internal sealed class LauncherPlatform
{
    /// <summary>
    /// Received contact clipboard payloads are written through the paste controller where the
    /// launcher writes the native clipboard directly (Windows, macOS); on Linux and under the
    /// isolated test clipboard each write runs on its own.
    /// </summary>
    public bool SupportsContactClipboardPaste { get; } =
        !IsolatedClipboardBackend.IsEnabled && (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS());
}
