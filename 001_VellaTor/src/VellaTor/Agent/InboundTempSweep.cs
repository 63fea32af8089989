using System.Diagnostics;
using System.Text.RegularExpressions;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

internal static partial class InboundTempSweep
{
    /// <summary>.vellator-inbound-{32 hex} — exact shape, no wildcard siblings of user files.</summary>
    [GeneratedRegex("^\\.vellator-inbound-[0-9a-f]{32}$", RegexOptions.CultureInvariant)]
    private static partial Regex CandidateName();

    /// <summary>
    /// Case-sensitive and anchored: upper-case hex, a shorter suffix or an added extension does not
    /// match.
    /// </summary>
    internal static bool IsCandidateName(string name) => CandidateName().IsMatch(name);

    /// <summary>
    /// Startup sweep: removes candidates written before this process started.
    /// </summary>
    internal static int SweepOrphansAtStartup(string folderRoot) =>
        SweepOrphans(folderRoot, ProcessStartUtc());

    /// <summary>
    /// Depth-first walk on an explicit stack, so deep trees do not recurse. Returns the number of
    /// files deleted; delete failures are counted and reported once.
    /// </summary>
    internal static int SweepOrphans(string folderRoot, DateTime writtenBeforeUtc)
    {
        if (!Directory.Exists(folderRoot)) return 0;
        // The service directory is excluded from the sweep by its resolved full path.
        var serviceExclusionRoot = Path.GetFullPath(
            SyncPathSafety.ResolveServiceDirectoryPath(folderRoot))
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var swept = 0;
        var failed = 0;
        var pending = new Stack<string>();
        pending.Push(Path.GetFullPath(folderRoot));
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            FileSystemInfo[] entries;
            try
            {
                entries = new DirectoryInfo(directory).GetFileSystemInfos();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // An unreadable directory is skipped and the rest of the tree is still swept.
                continue;
            }

            foreach (var entry in entries)
            {
                // Reparse points and symlinks are never mutated or traversed.
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0 || entry.LinkTarget is not null)
                    continue;

                if (entry is DirectoryInfo)
                {
                    // Trailing separators are trimmed on both sides so the ordinal comparison does
                    // not depend on how the path ends.
                    var full = entry.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    if (!string.Equals(full, serviceExclusionRoot, StringComparison.Ordinal))
                        pending.Push(entry.FullName);
                }
                else if (IsCandidateName(entry.Name))
                {
                    try
                    {
                        // A file written at or after the cutoff may belong to a download in
                        // progress and is kept.
                        if (entry.LastWriteTimeUtc >= writtenBeforeUtc) continue;
                        RootedInboundMutation.DeleteStagedFile(
                            folderRoot, Path.GetRelativePath(folderRoot, entry.FullName));
                        swept++;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // A permanently unwritable inbound folder must not silently accumulate.
                        failed++;
                    }
                }
            }
        }

        // One notice per sweep, however many files failed.
        if (failed > 0)
        {
            Console.WriteLine($"[sync] Orphaned inbound temp files could not be cleaned up; files={failed}");
            Telemetry.CaptureNotice(
                "Orphaned inbound temp files could not be cleaned up at startup.",
                "inbound-temp-sweep", "inbound-temp-sweep-failed");
        }
        return swept;
    }

    /// <summary>
    /// The process start time: no candidate created by this process predates it. Falls back to
    /// the current time when the start time cannot be read.
    /// </summary>
    private static DateTime ProcessStartUtc()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            return process.StartTime.ToUniversalTime();
        }
        catch (Exception ex) when (
            ex is InvalidOperationException or NotSupportedException
            or System.ComponentModel.Win32Exception)
        {
            return DateTime.UtcNow;
        }
    }

}
