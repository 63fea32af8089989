/*
 * Validates the `--folder` argument, finds that folder's service directory and its `state`
 * subdirectory, and takes an exclusive lock on `state/agent.lock` for one process at a time.
 * `TryAcquire` reports every outcome as one of the exit-code constants and hands back the lock
 * only on success. The caller keeps the returned instance while it works and disposes it to
 * release the lock. Telemetry is initialised before any service-directory work, so the shared
 * `Fail` path can report exceptions from migration, resolution or locking.
 */
using System.IO;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32.SafeHandles;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;

namespace VellaTor.Agent;

[SuppressMessage("Reliability", "CA1031:Do not catch general exception types",
    Justification = "One-shot primary maintenance is best-effort, but the exception type is preserved in telemetry and output.")]
internal sealed class OneShotFolderLock : IDisposable
{
    public const int ExitOk = 0;
    public const int ExitUsage = 64;
    public const int ExitNotBound = 66;
    public const int ExitIoError = 74;
    public const int ExitLockHeld = 75;

    private readonly FileStream _lock;
    private readonly OneShotFolderCommand _command;

    private OneShotFolderLock(
        string folderPath,
        string serviceRoot,
        string stateRoot,
        FileStream instanceLock,
        OneShotFolderCommand command)
    {
        FolderPath = folderPath;
        ServiceRoot = serviceRoot;
        StateRoot = stateRoot;
        _lock = instanceLock;
        _command = command;
    }

    public string FolderPath { get; }
    public string ServiceRoot { get; }
    public string StateRoot { get; }

    public static int TryAcquire(
        string[] args,
        TextWriter output,
        OneShotFolderCommand command,
        out OneShotFolderLock? acquired)
    {
        acquired = null;
        string? folder = null;
        // The loop stops one short of the end, so a trailing `--folder` with no value is ignored.
        // A later `--folder` wins: `--folder a --folder b` selects `b`.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], "--folder", StringComparison.Ordinal)) folder = args[i + 1];
        }
        // The existence check runs on the raw argument, so a relative path is tested against the
        // current directory before `GetFullPath` fixes it.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            output.WriteLine(command.InvalidFolderMessage);
            return ExitUsage;
        }
        var folderPath = Path.GetFullPath(folder);
        Telemetry.Init("agent", true);
        try
        {
            // Migration runs before the path is resolved, and an exception from either step falls
            // to the outer catch and becomes `ExitIoError`.
            SyncPathSafety.MigrateServiceDirectoryIfNeeded(folderPath);
            var serviceRoot = SyncPathSafety.ResolveServiceDirectoryPath(folderPath);
            var stateRoot = Path.Combine(serviceRoot, "state");
            // A missing directory, or one that is a link or reparse point, counts as not bound
            // rather than as an I/O error.
            if (!IsRealDirectory(serviceRoot) || !IsRealDirectory(stateRoot))
            {
                output.WriteLine(command.NotBoundMessage);
                return ExitNotBound;
            }
            FileStream instanceLock;
            try
            {
                // `FileShare.None` makes a second opener fail with a sharing violation, which is
                // reported as `ExitLockHeld`. Any other `IOException` reaches the outer catch.
                // `OpenOrCreate` creates the lock file on first use.
                instanceLock = new FileStream(
                    Path.Combine(stateRoot, "agent.lock"),
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException ex) when (IsSharingViolation(ex))
            {
                output.WriteLine(command.ResidentMessage);
                return ExitLockHeld;
            }

            try
            {
                // Truncating first stops bytes from an earlier, longer record trailing after the
                // new PID and timestamp.
                instanceLock.SetLength(0);
                // `leaveOpen` keeps the lock stream, and so the lock, alive after the writer is
                // disposed.
                using var writer = new StreamWriter(instanceLock, leaveOpen: true);
                writer.WriteLine($"{Environment.ProcessId}");
                writer.WriteLine($"{DateTimeOffset.UtcNow:O}");
                writer.Flush();
                instanceLock.Flush(flushToDisk: true);
            }
            catch
            {
                // Closing the stream releases the lock before the exception is rethrown to the
                // outer catch.
                instanceLock.Dispose();
                throw;
            }
            acquired = new OneShotFolderLock(
                folderPath,
                serviceRoot,
                stateRoot,
                instanceLock,
                command);
            return ExitOk;
        }
        catch (Exception ex)
        {
            return Fail(output, command, ex);
        }
    }

    /// <summary>
    /// Reuses the command captured at acquisition, so later failures report under the same messages
    /// and telemetry fingerprints.
    /// </summary>
    public int Fail(TextWriter output, Exception ex)
        => Fail(output, _command, ex);

    /// <summary>
    /// Releases the lock; the lock file and its PID record stay on disk.
    /// </summary>
    public void Dispose() => _lock.Dispose();

    internal static bool IsSharingViolation(IOException ex)
    {
        // These subclasses describe missing paths or truncated streams, never contention, so they
        // are rejected before any code inspection.
        if (ex is FileNotFoundException or DirectoryNotFoundException
                  or PathTooLongException or EndOfStreamException)
            return false;

        if (OperatingSystem.IsWindows())
        {
            // Win32 treats a sharing violation as ERROR_SHARING_VIOLATION (32);
            // LockFileEx contention is ERROR_LOCK_VIOLATION (33). Low16 strips
            // the facility bits without overflowing negative HRESULT values.
            const int sharingViolation = 32, lockViolation = 33;
            // For example, an `HResult` of 0x80070020 masks to 0x20, which is 32, a sharing
            // violation.
            var win32 = ex.HResult & 0xFFFF;
            return win32 is sharingViolation or lockViolation;
        }

        // Off Windows there is no Win32 code to inspect, so only the message text decides.
        return ex.Message.Contains(
            "being used by another process",
            StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRealDirectory(string path)
    {
        try
        {
            var info = new DirectoryInfo(path);
            // Rejects a path that exists only through a symbolic link or any other reparse point.
            // Any exception while probing is treated as "not a real directory".
            return info.Exists && info.LinkTarget is null
                               && (info.Attributes & FileAttributes.ReparsePoint) == 0;
        }
        catch
        {
            return false;
        }
    }

    private static int Fail(TextWriter output, OneShotFolderCommand command, Exception ex)
    {
        // Only the exception type name is sent and printed, never its message.
        Telemetry.CaptureNotice(command.FailureSummary + ": " + ex.GetType().Name,
            command.TelemetryDomain,
            command.TelemetryFingerprint, command.ProcessFingerprint, ex.GetType().Name);
        Telemetry.Flush(3000);
        output.WriteLine(command.FailureMessagePrefix + ": " + ex.GetType().Name);
        return ExitIoError;
    }
}
