namespace VellaTor.Core.Diagnostics;

/// <summary>Free space of the volume holding a path.</summary>
public static class VolumeFreeSpace
{
    /// <summary>Bytes available to this user on the path's volume, or -1 when it cannot be read.</summary>
    public static long ReadAvailableFreeBytes(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // On Windows a drive is named by its root; elsewhere any directory on the volume works.
            var drive = new DriveInfo(OperatingSystem.IsWindows() ? Path.GetPathRoot(full)! : ExistingDirectory(full));
            return drive.AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return -1;
        }
    }

    private static string ExistingDirectory(string path)
    {
        var current = path;
        while (!Directory.Exists(current) && Path.GetDirectoryName(current) is { } parent) current = parent;
        return current;
    }
}
