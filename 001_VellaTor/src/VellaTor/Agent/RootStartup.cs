namespace VellaTor.Agent;

/// <summary>Outcome of preparing a synced folder's root and service directories at startup.</summary>
internal enum RootStartupStatus
{
    Ready,
    TimedOut,
    Failed,
    Removed,
    UnsafePath,
    DatalessServiceState,
}

/// <summary>The startup outcome, the device id when Ready, and the failure when Failed.</summary>
internal sealed record RootStartupResult(RootStartupStatus Status, string? DeviceId, Exception? Error);

/// <summary>
/// The file-system operations root startup performs, passed in so the startup order can be
/// driven without touching disk. ValidateNativeRoot is null where no native root validation
/// exists (metadata-only mode).
/// </summary>
internal sealed record RootStartupIo(
    Func<string, bool> DirectoryExists,
    Action<string> CreateDirectory,
    Func<string, bool> IsSafeFolderSessionPath,
    Action<string> SetHiddenServiceRoot,
    Func<string, string?> LoadOrCreateDeviceId,
    Func<string, bool> IsDataless,
    Func<string, bool> TryMaterialize,
    Action<string>? ValidateNativeRoot);
