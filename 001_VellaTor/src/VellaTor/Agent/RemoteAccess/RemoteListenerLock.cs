using System.Runtime.InteropServices;
using VellaTor.Core.Paths;

namespace VellaTor.Agent.RemoteAccess;

internal static class RemoteListenerLock
{
    internal const string OwnerSidecarSuffix = ".owner";

    [DllImport("libSystem.Native", EntryPoint = "SystemNative_LStat", SetLastError = true)]
    private static extern int RuntimeLStat(string path, IntPtr buffer);

    // lstat's owner and geteuid have no managed API.
    [DllImport("libc", EntryPoint = "geteuid")]
    private static extern uint EffectiveUid();

    /// <summary>
    /// Keeps letters, digits, '-' and '_' and maps everything else to '_', so the key can add no
    /// path separators or dots. For example, "a/b.c" becomes "a_b_c". Distinct ids can share a key:
    /// "a/b" and "a.b" both give "a_b". Null or blank ids give "unknown".
    /// </summary>
    internal static string SafeDeviceKey(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return "unknown";
        }

        return new string(deviceId.Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_').ToArray());
    }

    internal static string AppDataFolder()
    {
        // A non-blank override wins on every platform.
        var overrideDir = Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR");
        if (!string.IsNullOrWhiteSpace(overrideDir))
        {
            return overrideDir;
        }

        // .NET's mac ApplicationData is ~/.config; the platform's own location is
        // ~/Library/Application Support.
        return RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support")
            : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    }

    internal static string ResolveLockPath(string deviceId) =>
        ProductAppDataPaths.ResolveProductDataPath(
            AppDataFolder(),
            "locks",
            "remote-listen-" + SafeDeviceKey(deviceId) + ".lock");

    /// <summary>
    /// This path is in the temp directory, which other users can also reach; that is why takeover
    /// checks the entry type, mode and owner.
    /// </summary>
    internal static string ResolveLegacyLockPath(string deviceId) =>
        Path.Combine(Path.GetTempPath(), "vellator-remote-listen-" + SafeDeviceKey(deviceId) + ".lock");

    internal static FileStream? TryAcquireLegacyLock(
        string lockPath,
        out LegacyLockOutcome outcome,
        uint? effectiveUid = null)
    {
        // CreateNew's atomic check-and-create; the checks below run only once an entry exists.
        try
        {
            // An IOException while the entry exists, even as a dangling symlink, falls through to
            // the takeover checks. Any other IOException or access denial ends as unavailable.
            outcome = LegacyLockOutcome.Acquired;
            // FileShare.None makes the open stream the lock itself. The caller owns it and holds
            // the lock until it is disposed.
            return new FileStream(lockPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException) when (File.Exists(lockPath) || new FileInfo(lockPath).LinkTarget != null)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Unreadable inode or denied parent directory: nothing can be acquired here.
            outcome = LegacyLockOutcome.IgnoredUnavailable;
            return null;
        }

        // Held by an older listener: take over only a non-symlink regular file that is
        // not world-writable and is owned by the effective uid.
        try
        {
            var info = new FileInfo(lockPath);
            if (info.LinkTarget != null)
            {
                outcome = LegacyLockOutcome.IgnoredLink;
                return null;
            }

            if (!OperatingSystem.IsWindows()
                && (info.UnixFileMode & UnixFileMode.OtherWrite) != 0)
            {
                outcome = LegacyLockOutcome.IgnoredWorldWritable;
                return null;
            }

            // lstat reports the owner of the entry itself; a failed stat means "unavailable".
            if (!OperatingSystem.IsWindows())
            {
                var owner = LinkOwner(lockPath);
                // The effectiveUid argument replaces geteuid when given. A null owner never equals
                // a uid, so a failed stat stops here as unavailable.
                if (owner != (effectiveUid ?? EffectiveUid()))
                {
                    outcome = owner == null
                        ? LegacyLockOutcome.IgnoredUnavailable
                        : LegacyLockOutcome.IgnoredForeignOwner;
                    return null;
                }
            }

            // Opens the existing file without truncating it. An exclusive open still held
            // elsewhere throws IOException, which is reported as held.
            var stream = new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            outcome = LegacyLockOutcome.Acquired;
            return stream;
        }
        catch (UnauthorizedAccessException)
        {
            // Denied by ACL or media: nothing held can be taken over.
            outcome = LegacyLockOutcome.IgnoredNotWritable;
            return null;
        }
        catch (FileNotFoundException)
        {
            // Unlinked between create and open: nothing there to take over either.
            outcome = LegacyLockOutcome.IgnoredUnavailable;
            return null;
        }
        catch (IOException)
        {
            // Exclusive open denied: another listener holds the lock.
            outcome = LegacyLockOutcome.HeldByOlderListener;
            return null;
        }
    }

    // Reads st_uid from the native stat buffer; a failed stat or a missing native entry
    // point resolves as unavailable.
    private static uint? LinkOwner(string path)
    {
        var buffer = Marshal.AllocHGlobal(512);
        try
        {
            return RuntimeLStat(path, buffer) == 0
                ? (uint)Marshal.ReadInt32(buffer, 8)
                : null;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
        finally
        {
            // Freed on every path, including when the native entry point is missing.
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// The sidecar sits beside the new lock path, not the legacy one.
    /// </summary>
    internal static string ResolveOwnerSidecarPath(string deviceId) =>
        ResolveLockPath(deviceId) + OwnerSidecarSuffix;
}
