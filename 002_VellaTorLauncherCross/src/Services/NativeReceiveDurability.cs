using System.Runtime.InteropServices;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// File-system steps that survive a crash: a replace by rename and a directory creation, each
/// followed by a flush of the directory that holds the new entry (outside Windows, where a rename
/// is only durable once its directory is synced).
/// </summary>
internal static class NativeReceiveDurability
{
    /// <summary>Moves <paramref name="source"/> over <paramref name="destination"/> and syncs the destination's directory.</summary>
    internal static void MoveReplaceDurably(string source, string destination)
    {
        File.Move(source, destination, overwrite: true);
        SyncDirectory(Path.GetDirectoryName(Path.GetFullPath(destination)));
    }

    /// <summary>Creates the directory (and missing parents) and syncs the parent of what it created.</summary>
    internal static void EnsureDirectoryDurably(string path)
    {
        var full = Path.GetFullPath(path);
        if (Directory.Exists(full)) return;
        Directory.CreateDirectory(full);
        SyncDirectory(Path.GetDirectoryName(full));
    }

    /// <summary>Like EnsureDirectoryDurably, and the directory is then readable by its owner only (outside Windows).</summary>
    internal static void EnsureProtectedDirectoryDurably(string path)
    {
        EnsureDirectoryDurably(path);
        if (OperatingSystem.IsWindows()) return;
        File.SetUnixFileMode(Path.GetFullPath(path), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static void SyncDirectory(string? directory)
    {
        if (directory is null || OperatingSystem.IsWindows()) return;
        var fd = open(directory, 0 /* O_RDONLY */);
        if (fd < 0) throw new IOException("Cannot open directory for sync: " + directory);
        try
        {
            if (fsync(fd) != 0) throw new IOException("Directory sync failed: " + directory);
        }
        finally
        {
            close(fd);
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int fsync(int fd);

    [DllImport("libc")]
    private static extern int close(int fd);
}
