namespace VellaTor.Core.Transfers;

/// <summary>Why a manual transfer could not use this device's storage.</summary>
public enum ManualTransferLocalStorageFailure
{
    /// <summary>The disk (or the user's quota) is full.</summary>
    DiskFull,
    /// <summary>Another receive of the same transfer is already writing it.</summary>
    AlreadyRunning,
}

/// <summary>A manual transfer stopped on local storage; the relay copy is untouched, so a later attempt can retry.</summary>
public sealed class ManualTransferLocalStorageException(ManualTransferLocalStorageFailure failure, Exception? inner = null)
    : IOException("Manual transfer local storage failure: " + failure + ".", inner)
{
    public ManualTransferLocalStorageFailure Failure { get; } = failure;

    /// <summary>Stable kebab-case name for logs and notice keys ("disk-full", "already-running").</summary>
    public string Kind => Failure switch
    {
        ManualTransferLocalStorageFailure.DiskFull => "disk-full",
        _ => "already-running",
    };
}

/// <summary>Recognises a full disk behind an I/O failure.</summary>
public static class LocalDiskSpace
{
    private const int ErrorHandleDiskFull = 0x27;
    private const int ErrorDiskFull = 0x70;
    private const int Enospc = 28;

    /// <summary>
    /// Windows reports ERROR_DISK_FULL / ERROR_HANDLE_DISK_FULL in the HResult's low word; on Linux
    /// and macOS the HResult is the raw errno, ENOSPC.
    /// </summary>
    public static bool IsDiskFull(IOException io) => OperatingSystem.IsWindows()
        ? (io.HResult & 0xFFFF) is ErrorDiskFull or ErrorHandleDiskFull
        : io.HResult == Enospc;
}
