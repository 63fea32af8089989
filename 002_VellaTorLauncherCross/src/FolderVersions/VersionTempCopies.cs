using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.FolderVersions;

/// <summary>
/// Scratch copies the Versions screen opens for the user.
///
/// Each launcher session writes below its own directory in a per-account root. Outside Windows the
/// directories are created owner-only, and a folder that is a link or belongs to another account is
/// refused.
/// </summary>
public sealed class VersionTempCopies : IDisposable
{
    /// <summary>The per-user temp root. Launcher-owned and swept by the launcher.</summary>
    public const string RootDirectoryName = "pelverel-versions";

    [DllImport("libc")]
    private static extern uint getuid();

    /// <summary>
    /// Only Mask and Uid are read back; the explicit size leaves room for the whole record the
    /// native call fills.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 256)]
    private struct LinuxStatx
    {
        [FieldOffset(20)]
        public uint Uid;
        [FieldOffset(0)]
        public uint Mask;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int statx(
        int directory,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        int flags,
        uint mask,
        out LinuxStatx info);

    private readonly object _gate = new();

    private bool _disposed;

    /// <summary>The session manifest's suffix.</summary>
    public const string ManifestExtension = ".copies";

    /// <summary>How often a temp folder was refused as a link or another account's folder.</summary>
    internal static int UnsafeRootReports;

    /// <summary>
    /// Maps each view key to the copy paths handed out for it; Forget and CopiesOf read only this,
    /// never the manifest.
    /// </summary>
    private readonly Dictionary<string, List<string>> _byKey =
        new(StringComparer.Ordinal);

    public VersionTempCopies(string? root = null)
    {
        Root = root ?? DefaultRoot;
        // Root/pid/guid: the pid level lets a sweep skip folders of launchers still running, and
        // the guid keeps two instances in one process apart.
        SessionDirectory = Path.Combine(
            Root,
            Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
            Guid.NewGuid().ToString("N"));
    }

    public static string DefaultRoot =>
        ResolveDefaultRoot(
            OperatingSystem.IsLinux(),
            Environment.GetEnvironmentVariable("XDG_CACHE_HOME"),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Path.GetTempPath());

    /// <summary>
    /// The account cache on Linux, when XDG or the home folder names one. Otherwise a per-user name in
    /// the shared temp root.
    /// </summary>
    internal static string ResolveDefaultRoot(
        bool linux,
        string? xdgCacheHome,
        string? home,
        string tempPath)
    {
        if (linux)
        {
            // A relative XDG_CACHE_HOME is ignored, as the XDG base directory rules require, and
            // the home folder is tried next.
            if (!string.IsNullOrEmpty(xdgCacheHome) && Path.IsPathRooted(xdgCacheHome))
                return Path.Combine(xdgCacheHome, RootDirectoryName);
            if (!string.IsNullOrEmpty(home) && Path.IsPathRooted(home))
                return Path.Combine(home, ".cache", RootDirectoryName);
        }
        // The user suffix keeps accounts apart in a shared temp root, as pelverel-versions-<user>.
        return Path.Combine(tempPath, RootDirectoryName + "-" + SafeUserName());
    }

    /// <summary>Scopes the shared temp root by mapped account without trusting control characters as path input.</summary>
    private static string SafeUserName()
    {
        // Only ASCII letters, digits, '-', '.' and '_' survive: 'a b/c' becomes 'abc', and a name
        // with none of them becomes 'user'.
        var safe = new string(Environment.UserName.Where(c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_').ToArray());
        return safe.Length == 0 ? "user" : safe;
    }

    public string Root { get; }
    public string SessionDirectory { get; }

    /// <summary>
    /// The session's record of the copies it wrote.
    /// A sibling of the session directory rather than a file inside it, so the user's folder never
    /// carries launcher bookkeeping.
    /// </summary>
    private string ManifestPath => SessionDirectory + ManifestExtension;

    /// <summary>
    /// A fresh path for a view's copy of <paramref name="key"/>.
    ///
    /// Each copy has its own directory, so two views or two versions sharing a name can never be
    /// confused with one another.
    /// </summary>
    public string NewCopyPath(string key, string fileName)
    {
        // The directory is what isolates copies from one another, so it carries an identifier of its
        // own rather than reusing the file name: two versions can share a name.
        var directory = Path.Combine(SessionDirectory, Guid.NewGuid().ToString("N"));
        // Every level is created and checked on its own, so a link or another account's folder at
        // any depth is refused before a copy goes there.
        CreatePrivateDirectory(Root);
        CreatePrivateDirectory(Path.GetDirectoryName(SessionDirectory)!);
        CreatePrivateDirectory(SessionDirectory);
        CreatePrivateDirectory(directory);
        var path = Path.Combine(directory, fileName);

        lock (_gate)
        {
            // The entry is recorded before the path is returned, so any copy written there later
            // is already listed. JSON quoting keeps a name holding a newline on one line.
            File.AppendAllText(
                ManifestPath,
                JsonSerializer.Serialize(Path.GetRelativePath(SessionDirectory, path)) + "\n");
            if (!_byKey.TryGetValue(key, out var copies))
                _byKey[key] = copies = new List<string>();
            copies.Add(path);
        }
        return path;
    }

    public IReadOnlyList<string> CopiesOf(string key)
    {
        // A snapshot, so callers can enumerate while other threads add or forget copies.
        lock (_gate)
            return _byKey.TryGetValue(key, out var copies)
                ? copies.ToArray()
                : Array.Empty<string>();
    }

    /// <summary>
    /// Deletes exactly the copies recorded for <paramref name="key"/>.
    ///
    /// Closing a Versions window must retire only its own scratch copies: the session directory also
    /// holds any other view's copies.
    /// </summary>
    public void Forget(string key)
    {
        List<string>? copies;
        lock (_gate)
        {
            // Removed under the lock but deleted outside it, so disk work does not block other
            // views. Manifest lines stay; a later session removal finds these files gone and only
            // prunes directories.
            if (!_byKey.Remove(key, out copies))
                return;
        }
        foreach (var path in copies)
            RemoveCopy(SessionDirectory, path);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            _byKey.Clear();
        }
        // The user's own copies leave the disk here, and any edits made in them go with them.
        RemoveSession(SessionDirectory);
        // The pid folder is shared by every instance in this process and goes only once the last
        // session in it is gone.
        DeleteIfEmpty(Path.GetDirectoryName(SessionDirectory)!);
    }

    /// <summary>
    /// Removes one session's copies, guided by its manifest rather than by listing its files.
    ///
    /// Entries are applied only inside the session their manifest is named after.
    /// </summary>
    private static void RemoveSession(string session)
    {
        var manifest = session + ManifestExtension;
        string[] lines;
        try
        {
            // No manifest means no entries; the session directory is still pruned if empty.
            lines = File.Exists(manifest) ? File.ReadAllLines(manifest) : Array.Empty<string>();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Reported naming nothing: the path would say whose temporary scratch directory this is.
            Telemetry.CaptureNotice(
                "Files & versions could not read its list of temporary copies.",
                "folder-versions",
                new[] { "folder-versions-temp-manifest-unreadable", exception.GetType().Name });
            // Nothing is removed when the manifest cannot be read, so the session and its manifest
            // stay for a later sweep.
            return;
        }
        foreach (var line in lines)
        {
            var relative = ParseManifestLine(line);
            if (!string.IsNullOrEmpty(relative))
                RemoveCopy(session, Path.Combine(session, relative));
        }
        DeleteIfEmpty(session);
        // A manifest is removed only once its session holds nothing the removal could have orphaned.
        if (!Directory.Exists(session))
        {
            try { File.Delete(manifest); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Left behind; a later sweep tries again.
            }
        }
    }

    /// <summary>
    /// One manifest entry in either of two encodings: a bare relative path, or the path quoted and
    /// escaped as JSON. An entry that cannot be read names nothing.
    /// </summary>
    private static string? ParseManifestLine(string line)
    {
        if (line.Length == 0)
            return null;
        try
        {
            // A line starting with a quote is JSON; any other line is taken as the path itself.
            return line[0] == '"' ? JsonSerializer.Deserialize<string>(line) : line;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Removes the file, then the directories that held only its files.</summary>
    private static void RemoveCopy(string session, string file)
    {
        // Full paths resolve '..' segments, so an entry such as '../other/x' lands outside the
        // session and is ignored.
        var filePath = Path.GetFullPath(file);
        // The trailing separator keeps a session named 'ab' from matching files under a sibling
        // 'abc'.
        var sessionPath = Path.GetFullPath(session) + Path.DirectorySeparatorChar;
        if (!filePath.StartsWith(sessionPath, StringComparison.Ordinal))
            return;
        try
        {
            if (File.Exists(filePath))
            {
                // A read-only attribute would make the delete fail on Windows.
                File.SetAttributes(filePath, FileAttributes.Normal);
                File.Delete(filePath);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Telemetry.CaptureNotice(
                "Files & versions could not remove a temporary copy of a version.",
                "folder-versions",
                new[] { "folder-versions-temp-delete-failed", exception.GetType().Name });
            return;
        }

        // Parents below the session go only while empty, so a directory still holding another copy stays.
        for (var dir = Path.GetDirectoryName(filePath);
             dir is not null && dir.Length > sessionPath.Length
                 && dir.StartsWith(sessionPath, StringComparison.Ordinal);
             dir = Path.GetDirectoryName(dir))
        {
            // The walk stops at the first directory that stays; the session itself is never
            // reached here, since its path is shorter than sessionPath.
            if (!DeleteIfEmpty(dir))
                break;
        }
    }

    private static bool DeleteIfEmpty(string dir)
    {
        try
        {
            // A missing directory counts as removed, so a parent walk carries on past it.
            if (!Directory.Exists(dir))
                return true;
            if (Directory.EnumerateFileSystemEntries(dir).Any())
                return false;
            Directory.Delete(dir);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Telemetry.CaptureNotice(
                "Files & versions could not remove a temporary copy of a version.",
                "folder-versions",
                new[] { "folder-versions-temp-delete-failed", exception.GetType().Name });
            return false;
        }
    }

    /// <summary>Enumerates a whole tree without following links.</summary>
    private static readonly EnumerationOptions NoLinks = new()
    {
        RecurseSubdirectories = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    /// <summary>
    /// Removes copies left by launchers that are no longer running: this account's folders only, and
    /// links are never followed.
    /// </summary>
    public static void SweepStale(string? root = null) =>
        SweepStale(root, legacyRoot: null, DateTime.UtcNow);

    /// <param name="legacyRoot">
    /// An older folder swept as well when it differs from the root. With no root given, Linux defaults
    /// it to the per-user name in the shared temp root.
    /// </param>
    /// <param name="nowUtc">The instant the sweep runs at.</param>
    internal static void SweepStale(string? root, string? legacyRoot, DateTime nowUtc)
    {
        // The legacy root is filled in only for the default root; an explicit root sweeps just
        // that folder unless a legacy root is passed.
        if (root is null)
        {
            legacyRoot ??= OperatingSystem.IsLinux()
                ? Path.Combine(Path.GetTempPath(), RootDirectoryName + "-" + SafeUserName())
                : null;
            root = DefaultRoot;
        }

        SweepRoot(root, nowUtc, reportUnsafe: true);

        if (legacyRoot is not null && legacyRoot != root)
        {
            // Refusals in the legacy root are not reported; only the current root's refusal raises
            // a notice.
            SweepRoot(legacyRoot, nowUtc, reportUnsafe: false);
            // The legacy root itself goes only when empty and neither a link nor another account's
            // folder.
            if (Directory.Exists(legacyRoot) && !IsForeignOrLink(legacyRoot))
                DeleteIfEmpty(legacyRoot);
        }
    }

    private static void SweepRoot(string root, DateTime nowUtc, bool reportUnsafe)
    {
        // A failure anywhere ends this root's sweep; what remains is left for the next one.
        try
        {
            if (!Directory.Exists(root))
                return;
            // A root that is a link or belongs to another account is never swept.
            if (IsForeignOrLink(root))
            {
                if (reportUnsafe)
                    ReportUnsafeRoot();
                return;
            }

            foreach (var session in Directory.EnumerateDirectories(root))
            {
                // Linked pid folders are skipped, so the sweep never leaves the root through a
                // link.
                if (IsLink(session))
                    continue;
                // NumberStyles.None accepts digits only, so ' 12' or '-5' is not read as a pid and
                // such a folder is swept as stale. This process and live launchers keep their
                // folders.
                if (int.TryParse(
                        Path.GetFileName(session),
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out var pid)
                    && (pid == Environment.ProcessId || IsLiveLauncher(pid)))
                    continue;
                if (!IsOwnedByCurrentUser(session))
                    continue;

                // Each session's manifest says which copies belong to it. A directory without a
                // manifest was left between its creation and its first entry, and goes whole.
                foreach (var manifest in Directory.EnumerateFiles(session, "*"
                             + ManifestExtension))
                    RemoveSession(manifest[..^ManifestExtension.Length]);
                // Session directories left without a manifest are deleted whole, links aside. A
                // session whose manifest survived RemoveSession is kept for the next sweep.
                foreach (var directory in Directory.EnumerateDirectories(session))
                    if (!IsLink(directory)
                        && !File.Exists(directory + ManifestExtension))
                        TryDeleteTree(directory);

                // The pid folder goes only when every session in it was removed.
                DeleteIfEmpty(session);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A sweep is only housekeeping: it runs before anything the user asked for.
            Telemetry.CaptureNotice(
                "Files & versions could not sweep old temporary copies.",
                "folder-versions",
                new[] { "folder-versions-temp-sweep-failed", exception.GetType().Name });
        }
    }

    private static bool TryDeleteTree(string dir)
    {
        try
        {
            // Read-only files would stop the recursive delete.
            foreach (var file in Directory.EnumerateFiles(dir, "*", NoLinks))
                File.SetAttributes(file, FileAttributes.Normal);
            Directory.Delete(dir, recursive: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The exception type alone is the support lead worth the content-free path.
            Telemetry.CaptureNotice(
                "Files & versions could not remove a temporary copy of a version.",
                "folder-versions",
                new[] { "folder-versions-temp-delete-failed", exception.GetType().Name });
            return false;
        }
    }

    /// <summary>
    /// Whether the process a session directory is named for is still a running launcher.
    ///
    /// A reused pid can name an unrelated live process, so the process name must match too. A
    /// <c>dotnet</c> host runs many unrelated .NET programs, so it needs command-line evidence.
    /// </summary>
    internal static bool IsLiveLauncher(int pid)
    {
        try
        {
            // GetProcessById throws ArgumentException when no such process runs; the catch reads
            // that as not live.
            using var process = Process.GetProcessById(pid);
            if (process.HasExited)
                return false;
            var name = process.ProcessName;
            // Test host processes count as live launchers.
            if (IsOurName(name) || name.Contains("testhost", StringComparison.OrdinalIgnoreCase))
                return true;
            if (!name.Equals("dotnet", StringComparison.OrdinalIgnoreCase))
                return false;
            // Name alone cannot join the dotnet host set: the pid may be unrelated. Command-line
            // evidence is required; where the inspection is unavailable, the session is kept.
            var commandLine = ReadCommandLine(pid);
            // With no command line to inspect, a dotnet host is taken as live and its session
            // kept.
            return commandLine is null ||
                IsOurName(commandLine) ||
                commandLine.Contains("testhost", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException ||
            exception is System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return false;
        }
    }

    // Pelverel and legacy VellaTor names.
    private static bool IsOurName(string text) =>
        text.Contains("Pelverel", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("VellaTor", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The process's command line, lossily, or null where there is no cheap way to ask.
    /// <c>/proc/&lt;pid&gt;/cmdline</c> is NUL-separated; the NULs read back as the spaces they stand for.
    /// </summary>
    private static string? ReadCommandLine(int pid)
    {
        // Outside Linux this is null, so there every dotnet host counts as live.
        if (!OperatingSystem.IsLinux())
            return null;
        try { return File.ReadAllText($"/proc/{pid}/cmdline").Replace('\0', ' '); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Whether the session directory is owned by this account.</summary>
    private static bool IsOwnedByCurrentUser(string dir)
    {
        try
        {
            // Where the owner cannot be queried, only the listing test below decides.
            if (OperatingSystem.IsLinux() && LinuxOwner(dir) is { } owner && owner != getuid())
                return false;
            // Listing the directory proves this account may enter it.
            using (var entries = Directory.EnumerateFileSystemEntries(dir).GetEnumerator())
            {
                // MoveNext makes the listing actually open the directory; an empty directory still
                // returns true.
                entries.MoveNext();
                return true;
            }
        }
        // Treated as not-ours, which is the conservative answer for a cleanup path.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The path's owning uid without following a final-component link, or null when no native query
    /// is available.
    /// </summary>
    private static uint? LinuxOwner(string path)
    {
        try
        {
            const int atFdCwd = -100;
            const int atSymlinkNofollow = 0x100;
            const uint statxUidMask = 0x8u;
            // The UID bit in the returned mask is checked because the call may leave the uid
            // unset; then no owner is reported.
            if (statx(atFdCwd, path, atSymlinkNofollow, statxUidMask, out var info) != 0
                || (info.Mask & statxUidMask) == 0)
                return null;
            return info.Uid;
        }
        // The symbol is absent without a suitable libc: the sweep then goes on without the owner check.
        catch (DllNotFoundException) { return null; }
        catch (EntryPointNotFoundException) { return null; }
    }

    private static void CreatePrivateDirectory(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            // On Windows no mode is set and no link or owner check is made.
            Directory.CreateDirectory(path);
            return;
        }

        const UnixFileMode ownerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        Directory.CreateDirectory(path, ownerOnly);
        // Checked after creation because CreateDirectory succeeds on an existing path, including a
        // link to a directory.
        if (IsForeignOrLink(path))
        {
            ReportUnsafeRoot();
            throw new IOException(
                "The temporary folder for opened versions is a link or belongs to another account.");
        }
        // An existing folder keeps its old mode through CreateDirectory, so owner-only is applied explicitly.
        File.SetUnixFileMode(path, ownerOnly);
    }

    private static bool IsLink(string path)
    {
        var info = new DirectoryInfo(path);
        // LinkTarget covers symbolic links; the reparse-point attribute also catches Windows
        // junctions.
        return info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint);
    }

    /// <summary>A link, or on Linux a path owned by another account.</summary>
    private static bool IsForeignOrLink(string path)
    {
        if (IsLink(path))
            return true;
        if (OperatingSystem.IsLinux() && LinuxOwner(path) is { } owner)
            return owner != getuid();
        return false;
    }

    private static void ReportUnsafeRoot()
    {
        // Atomic, since instances on several threads can report at once.
        Interlocked.Increment(ref UnsafeRootReports);
        Telemetry.CaptureNotice(
            "Files & versions refused a temporary folder that is a link or belongs to another account.",
            "folder-versions",
            new[] { "folder-versions-temp-root-unsafe" });
    }
}
