namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A consistent, read-only view of persisted app settings.
/// </summary>
/// <param name="ServerUrl">The normalized server base URL.</param>
/// <param name="DeviceId">The stable per-machine device identifier.</param>
/// <param name="DeviceName">The user-chosen device label.</param>
/// <param name="UserId">The per-machine opaque user label.</param>
/// <param name="ClipboardSyncEnabled">Whether clipboard sync is enabled.</param>
/// <param name="FolderPaths">The tracked synced folder paths.</param>
/// <param name="RemoteAccessEnabled">Whether inbound remote sessions are allowed.</param>
/// <param name="ErrorReportingEnabled">Whether crash reports are submitted automatically.</param>
public sealed record LauncherSettingsSnapshot(
    string ServerUrl,
    string DeviceId,
    string? DeviceName,
    string? UserId,
    bool ClipboardSyncEnabled,
    IReadOnlyList<string> FolderPaths,
    bool RemoteAccessEnabled = false,
    bool ErrorReportingEnabled = true)
{
    /// <summary>
    /// The unconfigured empty snapshot: no server, no device, clipboard sync off, and no folders.
    /// </summary>
    public static LauncherSettingsSnapshot Empty { get; } = new(
        ServerUrl: string.Empty,
        DeviceId: string.Empty,
        DeviceName: null,
        UserId: null,
        ClipboardSyncEnabled: false,
        FolderPaths: Array.Empty<string>());
}
