using System.Globalization;

namespace VellaTor.Agent;

/// <summary>What observing a lease owner's Linux process ownership showed.</summary>
internal enum LinuxProcessOwnershipLiveness
{
    /// <summary>The pid runs and, when an identity was recorded, it is still the same process.</summary>
    Alive,

    /// <summary>The pid is gone, or it now belongs to another process (or another boot).</summary>
    Dead,

    /// <summary>The pid exists but its ownership could not be read.</summary>
    Unknown,
}

/// <summary>
/// Exact Linux process ownership: the boot id plus the process start time in clock ticks since boot
/// (<c>/proc/[pid]/stat</c> field 22). A pid reused by another process, or one from before a reboot,
/// never carries the same identity.
/// </summary>
internal static class LinuxProcessOwnership
{
    /// <summary>This process's ownership identity; null when /proc cannot be read.</summary>
    internal static string? CaptureCurrent() => Read(Environment.ProcessId, out _);

    internal static LinuxProcessOwnershipLiveness Observe(int processId, string? identity)
    {
        var current = Read(processId, out var gone);
        if (gone) return LinuxProcessOwnershipLiveness.Dead;
        if (identity is null) return LinuxProcessOwnershipLiveness.Alive;
        if (current is null) return LinuxProcessOwnershipLiveness.Unknown;
        return string.Equals(current, identity, StringComparison.Ordinal)
            ? LinuxProcessOwnershipLiveness.Alive
            : LinuxProcessOwnershipLiveness.Dead;
    }

    private static string? Read(int processId, out bool gone)
    {
        gone = false;
        try
        {
            var stat = File.ReadAllText($"/proc/{processId.ToString(CultureInfo.InvariantCulture)}/stat");
            var bootId = File.ReadAllText("/proc/sys/kernel/random/boot_id").Trim();
            // The command name may hold spaces and parentheses; fields resume after the last ')'.
            var fields = stat[(stat.LastIndexOf(')') + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // fields[0] is field 3 (state), so field 22 (starttime) is fields[19].
            if (fields.Length < 20 || !ulong.TryParse(fields[19], NumberStyles.None, CultureInfo.InvariantCulture, out var start))
                return null;
            return bootId.Length == 0 ? null : $"{bootId}:{start.ToString(CultureInfo.InvariantCulture)}";
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            gone = true;
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
