/*
 * Performs file and directory changes under a synchronized folder root through descriptors opened
 * one path component at a time from "/", refusing symbolic links and other mounts between the root
 * and the target. OpenRoot and WalkDirectories produce UnixDirectoryHandle objects, and their
 * device, inode and mount-id identities are compared against identities captured earlier; most
 * operations walk again from scratch rather than reuse a stored path. CommitFileAsync is the main
 * path: it copies a staged file into an exclusively created hidden candidate beside the target and
 * verifies its hash. It then moves any existing target into a "replaced" recovery directory,
 * installs the candidate with a no-replace rename, and rolls back through retry loops if a later
 * step throws. Profile policy callbacks and the NotifyBeforeMutation hook run between steps, and
 * several checks are repeated after each call. ClassifyOrdinaryIoErrno splits native errors into
 * ordinary I/O failures and unsafe-path failures.
 */
using System.ComponentModel;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace VellaTor.Agent;

internal static class UnixRootedMutation
{
    /// <summary>
    /// Open-flag and errno values differ between Linux and macOS, so most appear in both forms, and
    /// the properties near the end of the class pick one at run time from the current operating
    /// system.
    /// </summary>
    private const int UnixReadOnly = 0x0000;
    private const int UnixReadWrite = 0x0002;
    /// <summary>
    /// On Linux, O_NOFOLLOW and O_DIRECTORY sit at different bits on x86 and x64 than in the
    /// generic layout; every other process architecture gets the generic values.
    /// </summary>
    private static readonly bool LinuxX86FlagLayout =
        RuntimeInformation.ProcessArchitecture is Architecture.X86 or Architecture.X64;
    private const int LinuxCreate = 0x40;
    private const int MacCreate = 0x200;
    private const int LinuxExclusive = 0x80;
    private const int MacExclusive = 0x800;
    private const int LinuxNoFollowX86 = 0x20000;
    private const int LinuxNoFollowGeneric = 0x8000;
    private const int MacNoFollow = 0x100;
    private const int LinuxDirectoryX86 = 0x10000;
    private const int LinuxDirectoryGeneric = 0x4000;
    private const int MacDirectory = 0x100000;
    /// <summary>
    /// Octal 0600 and 0700: owner-only access for created files and directories.
    /// </summary>
    private const int OwnerReadWrite = 0x180;
    private const int OwnerDirectory = 0x1c0;
    /// <summary>
    /// Errno values, compared against Marshal.GetLastWin32Error after a failed libc call.
    /// </summary>
    private const int ErrorNotFound = 2;
    private const int ErrorNotADirectory = 20;
    private const int ErrorTooManyLinksLinux = 40;
    private const int ErrorTooManyLinksMac = 62;
    private const int ErrorAlreadyExistsLinux = 17;
    private const int ErrorAlreadyExistsMac = 17;
    /// <summary>
    /// Flag passed to renameat2 on Linux and to renameatx_np on macOS, so that a rename fails
    /// instead of replacing an existing name.
    /// </summary>
    private const int LinuxRenameNoReplace = 1;
    private const uint MacRenameExclusive = 0x00000004;
    /// <summary>
    /// AtEmptyPath with an empty path string makes statx describe the descriptor itself; the two
    /// Statx masks request the mount id and the change time.
    /// </summary>
    private const int AtEmptyPath = 0x1000;
    private const uint StatxMountId = 0x00001000;
    private const int ErrorPermissionDenied = 13;
    private const int ErrorOperationNotPermitted = 1;
    private const int ErrorReadOnlyFileSystem = 30;
    private const int ErrorNoSpaceLeftOnDevice = 28;
    private const int ErrorDiskQuotaExceededLinux = 122;
    private const int ErrorDiskQuotaExceededMac = 69;
    private const int ErrorTooManyOpenFilesInProcess = 24;
    private const int ErrorTooManyOpenFilesInSystem = 23;
    private const int ErrorInputOutput = 5;
    private const int ErrorOutOfMemory = 12;
    private const uint StatxChangeTime = 0x00000080;

    /// <summary>
    /// Every libc import sets SetLastError, so the errno of a failing call can be read back before
    /// another native call overwrites it.
    /// </summary>
    [DllImport("libc", SetLastError = true, EntryPoint = "open")]
    private static extern int OpenNative(string path, int flags, int mode);

    [DllImport("libc", SetLastError = true, EntryPoint = "openat")]
    private static extern int OpenAtNative(int directoryFd, string path, int flags, int mode);

    [DllImport("libc", SetLastError = true, EntryPoint = "realpath")]
    private static extern IntPtr RealPathNative(string path, IntPtr resolved);

    [DllImport("libc", SetLastError = true, EntryPoint = "mkdirat")]
    private static extern int MkdirAt(int directoryFd, string path, int mode);

    [DllImport("libc", SetLastError = true, EntryPoint = "unlinkat")]
    private static extern int UnlinkAt(int directoryFd, string path, int flags);

    [DllImport("libc", SetLastError = true, EntryPoint = "dup")]
    private static extern int Dup(int fileDescriptor);

    [DllImport("libc", SetLastError = true, EntryPoint = "close")]
    private static extern int Close(int fileDescriptor);

    [DllImport("libc", SetLastError = true, EntryPoint = "fchmod")]
    private static extern int FChmod(int fileDescriptor, int mode);

    [DllImport("libc", SetLastError = true, EntryPoint = "fstat")]
    private static extern int FStat(int fileDescriptor, IntPtr statBuffer);

    [DllImport("libc", SetLastError = true, EntryPoint = "statx")]
    private static extern int StatX(
        int directoryFd,
        string path,
        int flags,
        uint mask,
        IntPtr statxBuffer);

    [DllImport("libc", SetLastError = true, EntryPoint = "renameat2")]
    private static extern int RenameAtNoReplaceLinux(
        int sourceDirectoryFd,
        string source,
        int targetDirectoryFd,
        string target,
        uint flags);

    /// <summary>
    /// Plain renameat replaces an existing target; only TryReplace uses it, to restore a preserved
    /// file over a leftover candidate in one step.
    /// </summary>
    [DllImport("libc", SetLastError = true, EntryPoint = "renameat")]
    private static extern int RenameAtReplace(
        int sourceDirectoryFd, string source, int targetDirectoryFd, string target);

    [DllImport("libc", SetLastError = true, EntryPoint = "renameatx_np")]
    private static extern int RenameAtExclusiveMac(
        int sourceDirectoryFd,
        string source,
        int targetDirectoryFd,
        string target,
        uint flags);

    /// <summary>
    /// Opens the root one component at a time and returns its canonical identity, which later calls
    /// pass back as expectedRootIdentity; relativePath only labels errors.
    /// </summary>
    public static string CaptureRootIdentity(string folderRoot, string relativePath)
    {
        using var root = OpenRoot(folderRoot, relativePath);
        return root.Identity.Canonical;
    }

    /// <summary>
    /// Captures the root and parent directory identities without creating anything; a missing
    /// parent directory is reported as an unsafe path rather than as null.
    /// </summary>
    public static RootedPathIdentity CapturePathIdentity(
        string folderRoot, RelativeInboundPath path, string? expectedRootIdentity = null)
    {
        using var root = OpenRoot(folderRoot, path.Canonical, expectedRootIdentity);
        // The walk covers every segment except the leaf; for a/b/c.txt it opens a, then b.
        using var parent = WalkDirectories(root, path.Segments.Take(path.Segments.Count - 1), false, path.Canonical)
            ?? throw new UnsafeInboundMutationPathException(path.Canonical);
        return new RootedPathIdentity(root.Identity.Canonical, parent.Identity.Canonical);
    }

    /// <summary>
    /// Resolves root and the file's parent with realpath and requires the parent to lie inside the
    /// root. It then reopens that parent from the root with O_NOFOLLOW on each component, so a
    /// symbolic link put in place after realpath is refused. Returns null when the file or a
    /// directory on the way is missing.
    /// </summary>
    public static FileStream? OpenFileNoFollowWithin(string root, string path)
    {
        var resolvedRoot = RealPath(root, path);
        // parentDirectory comes from the full form of path, while leaf is taken from path as
        // given.
        var parentDirectory = Path.GetDirectoryName(Path.GetFullPath(path));
        var leaf = Path.GetFileName(path);
        if (resolvedRoot is null || string.IsNullOrEmpty(parentDirectory) || string.IsNullOrEmpty(leaf))
            return null;
        var resolvedParent = RealPath(parentDirectory, path);
        if (resolvedParent is null) return null;
        // Example: root /data/sync gives prefix /data/sync/, so /data/sync/a matches but
        // /data/syncX does not; the root itself passes through the equality test.
        var rootPrefix = resolvedRoot.TrimEnd('/') + "/";
        if (!resolvedParent.Equals(resolvedRoot, StringComparison.Ordinal)
            && !resolvedParent.StartsWith(rootPrefix, StringComparison.Ordinal))
            throw new UnsafeInboundMutationPathException(path);
        var directoryFd = Open(resolvedRoot, UnixReadOnly | Directory, 0);
        if (directoryFd < 0)
        {
            var error = Marshal.GetLastWin32Error();
            // A missing root gives null; any other error, including too-many-links, becomes an
            // exception through FetchFailure.
            if (!IsFetchNotFound(error)) throw FetchFailure(path, error);
            return null;
        }
        try
        {
            // When parent and root are equal, the walk is empty and the leaf is opened directly in
            // the root; otherwise parent /data/sync/a/b yields a/b.
            var relative = resolvedParent.Length <= resolvedRoot.Length
                ? string.Empty
                : resolvedParent.Substring(rootPrefix.Length);
            var walked = resolvedRoot;
            foreach (var segment in relative.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                // walked tracks the textual path only so a failure can be checked for a symbolic
                // link; the open itself goes through descriptors.
                walked = walked.TrimEnd('/') + "/" + segment;
                var next = OpenAt(directoryFd, segment, UnixReadOnly | NoFollow | Directory, 0);
                if (next < 0)
                {
                    var error = Marshal.GetLastWin32Error();
                    // Opening a symbolic link with O_DIRECTORY and O_NOFOLLOW can fail as
                    // not-a-directory, so that error is told apart from a plain missing directory
                    // by inspecting the entry on disk.
                    if (error == ErrorNotADirectory && IsSymbolicLink(walked))
                        throw new UnsafeInboundMutationPathException(path, new Win32Exception(error));
                    if (!IsFetchNotFound(error)) throw FetchFailure(path, error);
                    return null;
                }
                // Each step closes the previous descriptor before replacing it; the finally block
                // closes whichever descriptor is current, also when a step fails.
                Close(directoryFd);
                directoryFd = next;
            }
            // O_NOFOLLOW on the leaf makes a symbolic-link leaf fail, and FetchFailure reports the
            // too-many-links result as an unsafe path.
            var fd = OpenAt(directoryFd, leaf, UnixReadOnly | NoFollow, 0);
            if (fd < 0)
            {
                var error = Marshal.GetLastWin32Error();
                if (!IsFetchNotFound(error)) throw FetchFailure(path, error);
                return null;
            }
            // From here the SafeFileHandle owns the descriptor; if the FileStream constructor
            // throws, the handle is disposed so the descriptor is not left open.
            var handle = new SafeFileHandle(fd, ownsHandle: true);
            try
            {
                return new FileStream(handle, FileAccess.Read, 81920, isAsync: false);
            }
            catch
            {
                handle.Dispose();
                throw;
            }
        }
        finally { Close(directoryFd); }
    }

    /// <summary>
    /// Missing entries and a non-directory on the path both count as absent for fetches, so callers
    /// return null instead of throwing.
    /// </summary>
    private static bool IsFetchNotFound(int errno)
        => errno == ErrorNotFound || errno == ErrorNotADirectory;

    /// <summary>
    /// Reports whether the path currently names a symbolic link; an I/O or access error is taken to
    /// mean it is not a link.
    /// </summary>
    private static bool IsSymbolicLink(string path)
    {
        try { return new FileInfo(path).LinkTarget is not null; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Too-many-links, which an O_NOFOLLOW open reports on a symbolic link, is an unsafe path.
    /// Other errors become an InboundMutationIOException with a classified reason or fetch-failed.
    /// </summary>
    private static Exception FetchFailure(string path, int errno)
    {
        if (errno == (OperatingSystem.IsMacOS() ? ErrorTooManyLinksMac : ErrorTooManyLinksLinux))
            return new UnsafeInboundMutationPathException(path, new Win32Exception(errno));
        return new InboundMutationIOException(
            path, ClassifyOrdinaryIoErrno(errno) ?? "fetch-failed", new Win32Exception(errno));
    }

    /// <summary>
    /// Resolves path with libc realpath into a 4096-byte native buffer that is freed on every exit.
    /// Returns null for missing or non-directory components and throws for other errors, labelled
    /// with relativePath.
    /// </summary>
    private static string? RealPath(string path, string relativePath)
    {
        var buffer = Marshal.AllocHGlobal(4096);
        try
        {
            if (RealPathNative(path, buffer) == IntPtr.Zero)
            {
                var error = Marshal.GetLastWin32Error();
                if (!IsFetchNotFound(error)) throw FetchFailure(relativePath, error);
                return null;
            }
            return Marshal.PtrToStringUTF8(buffer);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Identity of an already open descriptor, read without closing or taking over the handle.
    /// </summary>
    internal static string OpenFileIdentity(SafeFileHandle handle)
        => GetIdentity(handle.DangerousGetHandle().ToInt32()).Canonical;

    /// <summary>
    /// Returns the change time as nanoseconds since the epoch, or null when it is not available.
    /// Example: 5 seconds and 250 nanoseconds give 5_000_000_250.
    /// </summary>
    internal static long? ReadChangeTime(SafeFileHandle handle)
    {
        var descriptor = handle.DangerousGetHandle().ToInt32();
        var buffer = Marshal.AllocHGlobal(512);
        try
        {
            // The buffer is zeroed so that fields left unfilled read as zero.
            Marshal.Copy(new byte[512], 0, buffer, 512);
            if (OperatingSystem.IsLinux())
            {
                // Linux uses statx on the descriptor; the result is rejected unless the mask it
                // returns includes the requested change-time bit.
                if (StatX(descriptor, string.Empty, AtEmptyPath, StatxChangeTime, buffer) != 0
                    || (Marshal.ReadInt32(buffer, 0) & 0x80) == 0) return null;
                return Marshal.ReadInt64(buffer, 96) * 1_000_000_000L
                    + unchecked((uint)Marshal.ReadInt32(buffer, 104));
            }
            // Other systems read the change time from fstat; a failing fstat gives null rather
            // than an exception.
            return FStat(descriptor, buffer) == 0
                ? Marshal.ReadInt64(buffer, 64) * 1_000_000_000L + Marshal.ReadInt64(buffer, 72)
                : null;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Walks again from a root whose identity must match, then opens the leaf without following
    /// links and reads its canonical identity. MoveFileNoReplace compares this with the identity of
    /// a handle it already holds.
    /// </summary>
    internal static string CaptureFileIdentity(
        string folderRoot, RelativeInboundPath path, string expectedRootIdentity)
    {
        using var root = OpenRoot(folderRoot, path.Canonical, expectedRootIdentity);
        using var parent = WalkDirectories(root, path.Segments.Take(path.Segments.Count - 1), false, path.Canonical)
            ?? throw new UnsafeInboundMutationPathException(path.Canonical);
        var fd = OpenAt(parent.Fd, path.Leaf, UnixReadOnly | NoFollow, 0);
        // Any failure here throws, a missing leaf included; unlike OpenExistingFile, there is no
        // null result.
        if (fd < 0) throw NativeFailure(path.Canonical);
        try { return GetIdentity(fd).Canonical; }
        finally { Close(fd); }
    }

    /// <summary>
    /// Returns null when the parent directory or the file is missing; if expectedParentIdentity is
    /// given, the walked parent must match it exactly.
    /// </summary>
    public static FileStream? OpenExistingFile(
        string folderRoot, RelativeInboundPath path, string expectedRootIdentity,
        string? expectedParentIdentity = null)
    {
        using var root = OpenRoot(folderRoot, path.Canonical, expectedRootIdentity);
        using var parent = WalkDirectories(root, path.Segments.Take(path.Segments.Count - 1), false, path.Canonical);
        if (parent is null) return null;
        if (!string.IsNullOrWhiteSpace(expectedParentIdentity)
            && !string.Equals(parent.Identity.Canonical, expectedParentIdentity, StringComparison.Ordinal))
            throw new UnsafeInboundMutationPathException(path.Canonical);
        var fd = OpenAt(parent.Fd, path.Leaf, UnixReadOnly | NoFollow, 0);
        // Only a missing leaf gives null; a symbolic link or any other error throws through
        // NativeFailure.
        if (fd < 0)
            return Marshal.GetLastWin32Error() == ErrorNotFound
                ? null
                : throw NativeFailure(path.Canonical);
        return new FileStream(new SafeFileHandle(fd, ownsHandle: true),
            FileAccess.Read, 81920, isAsync: false);
    }

    /// <summary>
    /// Opens or creates the leaf for reading and writing without O_EXCL, so an existing partial
    /// file is reused with its contents kept.
    /// </summary>
    public static FileStream OpenPartialFile(string folderRoot, RelativeInboundPath path)
    {
        using var root = OpenRoot(folderRoot, path.Canonical);
        using var parent = WalkDirectories(root, path.Segments.Take(path.Segments.Count - 1), false, path.Canonical)
            ?? throw new UnsafeInboundMutationPathException(path.Canonical);
        var fd = OpenAt(parent.Fd, path.Leaf, UnixReadWrite | Create | NoFollow, OwnerReadWrite);
        if (fd < 0) throw new UnsafeInboundMutationPathException(path.Canonical,
            new Win32Exception(Marshal.GetLastWin32Error()));
        // fchmod forces owner-only mode through the descriptor, which covers both a file that
        // already existed with wider permissions and the umask applied at creation. The descriptor
        // is closed before throwing.
        if (FChmod(fd, OwnerReadWrite) != 0)
        {
            var error = Marshal.GetLastWin32Error();
            Close(fd);
            throw new UnsafeInboundMutationPathException(path.Canonical, new Win32Exception(error));
        }
        return new FileStream(new SafeFileHandle(fd, ownsHandle: true),
            FileAccess.ReadWrite, 81920, isAsync: false);
    }

    /// <summary>
    /// Removes a file by name relative to its parent descriptor; a missing parent or an already
    /// missing file counts as done.
    /// </summary>
    public static void DeleteStagedFile(
        string folderRoot, RelativeInboundPath path, string? expectedRootIdentity = null)
    {
        using var root = OpenRoot(folderRoot, path.Canonical, expectedRootIdentity);
        using var parent = WalkDirectories(root, path.Segments.Take(path.Segments.Count - 1), false, path.Canonical);
        if (parent is null) return;
        // The hook runs after the walk and before the unlink, so an exception it throws leaves the
        // file in place.
        RootedInboundMutation.NotifyBeforeMutation("delete-staged-file");
        if (UnlinkAt(parent.Fd, path.Leaf, 0) == 0) return;
        var error = Marshal.GetLastWin32Error();
        if (error == ErrorNotFound) return;
        throw new UnsafeInboundMutationPathException(path.Canonical, new Win32Exception(error));
    }

    /// <summary>
    /// Removes an empty directory by name; a missing parent or directory counts as done, while a
    /// non-empty directory fails through NativeFailure.
    /// </summary>
    public static void DeleteEmptyDirectory(
        string folderRoot, RelativeInboundPath path, string? expectedRootIdentity = null)
    {
        using var root = OpenRoot(folderRoot, path.Canonical, expectedRootIdentity);
        using var parent = WalkDirectories(root, path.Segments.Take(path.Segments.Count - 1), false, path.Canonical);
        if (parent is null) return;
        RootedInboundMutation.NotifyBeforeMutation("delete-empty-directory");
        // AT_REMOVEDIR has a different value on macOS and on Linux; with it, unlinkat acts as
        // rmdir.
        var rmdirFlag = OperatingSystem.IsMacOS() ? 0x80 : 0x200;
        if (UnlinkAt(parent.Fd, path.Leaf, rmdirFlag) == 0) return;
        if (Marshal.GetLastWin32Error() == ErrorNotFound) return;
        throw NativeFailure(path.Canonical);
    }

    /// <summary>
    /// Moves source to target with a no-replace rename inside one root. Returns false when the
    /// source parent or source file is missing or the target name is taken; a missing target parent
    /// throws.
    /// </summary>
    public static bool MoveFileNoReplace(
        string folderRoot, RelativeInboundPath source, RelativeInboundPath target,
        string? expectedRootIdentity = null, InboundProfileMutationPolicy? profilePolicy = null)
    {
        using var root = OpenRoot(folderRoot, source.Canonical, expectedRootIdentity);
        using var sourceParent = WalkDirectories(root, source.Segments.Take(source.Segments.Count - 1),
            false, source.Canonical, profilePolicy);
        if (sourceParent is null) return false;
        using var targetParent = WalkDirectories(root, target.Segments.Take(target.Segments.Count - 1),
            false, target.Canonical, profilePolicy)
            ?? throw new UnsafeInboundMutationPathException(target.Canonical);
        // The source file is held open from here, so the profile check below reads the same inode
        // that the rename later moves.
        var sourceFd = OpenAt(sourceParent.Fd, source.Leaf, UnixReadOnly | NoFollow, 0);
        if (sourceFd < 0)
        {
            if (Marshal.GetLastWin32Error() == ErrorNotFound) return false;
            throw NativeFailure(source.Canonical);
        }
        using var sourceHandle = new SafeFileHandle(sourceFd, ownsHandle: true);
        RootedInboundMutation.NotifyBeforeMutation("quarantine-move");
        // Directory checks run before and after the content read, and the name is resolved again
        // from scratch to confirm it still refers to the open handle, so a change during the read
        // is caught before the rename.
        if (profilePolicy is not null)
        {
            profilePolicy.RequireDirectory(root.Identity.Canonical, sourceParent.Identity.Canonical,
                string.Join('/', source.Segments.Take(source.Segments.Count - 1)), source.Canonical);
            profilePolicy.RequireDirectory(root.Identity.Canonical, targetParent.Identity.Canonical,
                string.Join('/', target.Segments.Take(target.Segments.Count - 1)), target.Canonical);
            using var reader = new PositionedHandleReadStream(sourceHandle);
            profilePolicy.RequireCandidate(reader);
            RootedInboundMutation.NotifyBeforeMutation("after-profile-reader-authorization");
            // OpenFileIdentity reads the held descriptor and CaptureFileIdentity resolves the name
            // again; differing strings mean the name now points at another file.
            if (OpenFileIdentity(sourceHandle) != CaptureFileIdentity(folderRoot, source, root.Identity.Canonical))
                throw new UnsafeInboundMutationPathException(source.Canonical);
            profilePolicy.RequireDirectory(root.Identity.Canonical,
                sourceParent.Identity.Canonical,
                string.Join('/', source.Segments.Take(source.Segments.Count - 1)),
                source.Canonical);
            profilePolicy.RequireDirectory(root.Identity.Canonical,
                targetParent.Identity.Canonical,
                string.Join('/', target.Segments.Take(target.Segments.Count - 1)),
                target.Canonical);
        }
        return RenameNoReplace(
            sourceParent.Fd, source.Leaf, targetParent.Fd, target.Leaf, target.Canonical);
    }

    /// <summary>
    /// Creates any missing directories of the path, then walks again from a fresh root open and
    /// requires the same root and final directory identities.
    /// </summary>
    public static void EnsureDirectory(
        string folderRoot, RelativeInboundPath path,
        InboundProfileMutationPolicy? profilePolicy = null,
        InboundQuarantineRequest? quarantine = null)
    {
        using var root = OpenRoot(folderRoot, path.Canonical);
        using var directory = WalkDirectories(
            root, path.Segments, true, path.Canonical, profilePolicy, quarantine)
            ?? throw new UnsafeInboundMutationPathException(path.Canonical);
        VerifyDirectoryPathStillMaps(folderRoot, path, root.Identity, directory.Identity);
    }

    /// <summary>
    /// True only if every component exists as a real directory on the root's mount. A component
    /// that is a file, a symbolic link or on another mount makes the walk throw instead of
    /// returning false.
    /// </summary>
    public static bool DirectoryExists(string folderRoot, RelativeInboundPath path)
    {
        using var root = OpenRoot(folderRoot, path.Canonical);
        using var directory = WalkDirectories(root, path.Segments, false, path.Canonical);
        return directory is not null;
    }

    /// <summary>
    /// Installs the staged file at path by writing a candidate and renaming it into place. Returns
    /// the content hash and, when an existing target was replaced, the preserved copy's path and
    /// the recovery owner's identity. The callbacks are told when the candidate, the preservation
    /// and the install are ready. Any exception after the candidate exists runs the rollback in the
    /// catch block before it is rethrown.
    /// </summary>
    public static async Task<RootedCommitOutcome> CommitFileAsync(
        string folderRoot,
        RelativeInboundPath path,
        string stagedPath,
        DownloadTargetSnapshot snapshot,
        CancellationToken cancellationToken,
        string? expectedContentHash,
        Action<string>? nativeCandidateReady,
        Action<string, string>? nativePreservationReady,
        Action? nativeTargetInstalled)
    {
        // The root must still have the identity recorded in the snapshot; missing parent
        // directories are created under the profile policy and quarantine marking.
        using var root = OpenRoot(folderRoot, path.Canonical, snapshot.RootIdentity);
        using var parent = WalkDirectories(
            root,
            path.Segments.Take(path.Segments.Count - 1),
            true,
            path.Canonical,
            snapshot.ProfileMutationPolicy,
            snapshot.OsQuarantine)
            ?? throw new UnsafeInboundMutationPathException(path.Canonical);
        snapshot.RequireProfileTargetAuthorization?.Invoke(
            new RootedPathIdentity(root.Identity.Canonical, parent.Identity.Canonical));
        // Preserved and failed files go into a replaced directory inside the service directory,
        // opened from the same root descriptor, so moves into it are renames within one descriptor
        // tree.
        var serviceName = Path.GetFileName(VellaTor.Core.Paths.SyncPathSafety
            .ResolveServiceDirectoryPath(folderRoot));
        // recoveryOwner is opened only for its identity, which is returned with the preserved
        // path.
        using var recoveryOwner = WalkDirectories(
            root, [serviceName], true, path.Canonical,
            snapshot.ProfileMutationPolicy)
            ?? throw new UnsafeInboundMutationPathException(path.Canonical);
        using var recovery = WalkDirectories(
            root, [serviceName, "replaced"], true, path.Canonical,
            snapshot.ProfileMutationPolicy)
            ?? throw new UnsafeInboundMutationPathException(path.Canonical);
        // Hidden candidate name with a fresh GUID; O_EXCL with O_CREAT makes the open fail unless
        // it creates a new entry.
        var tempName = $".vellator-inbound-{Guid.NewGuid():N}";
        var p = OpenAt(parent.Fd, tempName,
            UnixReadWrite | Create | Exclusive | NoFollow, OwnerReadWrite);
        if (p < 0) throw NativeFailure(path.Canonical);
        // Errno is captured into the exception before the close, and failures of the close or the
        // unlink are attached to it instead of replacing it.
        if (FChmod(p, OwnerReadWrite) != 0)
        {
            var e = NativeFailure(path.Canonical);
            if (Close(p) != 0) RootedInboundMutation.AttachCleanupFailure(
                e, $"close candidate failed errno={Marshal.GetLastWin32Error()} name={tempName}");
            TryUnlink(parent.Fd, tempName, e, "fchmod rollback");
            throw e;
        }
        using var tempHandle = new SafeFileHandle(p, ownsHandle: true);
        // Backup and failed names start with a millisecond UTC timestamp and a GUID, followed by
        // the sanitized leaf, so names differ between commits.
        var backupName =
            $"{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}-{RootedInboundMutation.SanitizeRecoveryLeaf(path.Leaf)}";
        var failedName =
            $"failed-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}-{RootedInboundMutation.SanitizeRecoveryLeaf(path.Leaf)}";
        // These four flags record where the candidate and the original file are; the catch block
        // reads them to decide which rollback steps apply.
        var candidateAtTemp = true;
        var candidateAtTarget = false;
        var backupMoved = false;
        var publicationCommitted = false;
        try
        {
            RootedInboundMutation.NotifyBeforeMutation("copy-candidate-file");
            snapshot.RequireProfileTargetAuthorization?.Invoke(new RootedPathIdentity(root.Identity.Canonical,
                parent.Identity.Canonical));
            // The copy returns the hash of the bytes read from the staged file, and the candidate
            // is then hashed again through its own descriptor, so a short or altered write shows
            // up as a mismatch.
            var candidateHash = await CopyIntoHandleAsync(stagedPath, tempHandle, cancellationToken);
            var verifiedHash = await HashHandleAsync(tempHandle, cancellationToken);
            // Comparisons ignore case because Convert.ToHexString produces uppercase, while
            // expectedContentHash may be given in either case.
            if (!string.Equals(candidateHash, verifiedHash, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(expectedContentHash)
                    && !string.Equals(candidateHash, expectedContentHash, StringComparison.OrdinalIgnoreCase)))
                throw new IOException($"Inbound candidate hash mismatch for {path.Canonical}.");
            RootedInboundMutation.NotifyBeforeMutation("after-candidate-verified");
            // Authorization runs again before every later rename and after each install, each time
            // reading the candidate through its held handle.
            AuthorizeProfileCandidate(ref snapshot, root, parent, tempHandle, path);
            InboundQuarantineMarker.MarkCandidateDescriptor(snapshot.OsQuarantine, tempHandle);
            // snapshot.Exists chooses the route: with no earlier file, one no-replace rename
            // installs the candidate; an earlier file must first be moved aside.
            if (!snapshot.Exists)
            {
                nativeCandidateReady?.Invoke(
                    RootedInboundMutation.CandidatePath(folderRoot, path, tempName));
                RootedInboundMutation.NotifyBeforeMutation("install-new-file");
                AuthorizeProfileCandidate(ref snapshot, root, parent, tempHandle, path);
                cancellationToken.ThrowIfCancellationRequested();
                snapshot.RequireRestoreAuthorization?.Invoke();
                // A false result means something now occupies the target name; it is reported as a
                // local change instead of being overwritten.
                if (!RenameNoReplace(parent.Fd, tempName, parent.Fd, path.Leaf, path.Canonical))
                    throw new LocalFileChangedDuringDownloadException(path.Canonical);
                // The flags change only after the rename succeeds, so rollback never tries to move
                // a candidate that was not installed.
                candidateAtTemp = false;
                candidateAtTarget = true;
                nativeTargetInstalled?.Invoke();
                RootedInboundMutation.NotifyBeforeMutation("after-provisional-install");
                AuthorizeProfileCandidate(ref snapshot, root, parent, tempHandle, path);
                // The installed name must resolve to the same device and inode as the candidate
                // handle and hash to the copied bytes; then the root and parent must still map to
                // their original identities.
                await VerifyInstalledCandidateAsync(
                    parent.Fd, path.Leaf, tempHandle, candidateHash, path.Canonical, cancellationToken);
                VerifyPathStillMaps(folderRoot, path, root.Identity, parent.Identity);
                cancellationToken.ThrowIfCancellationRequested();
                snapshot.RequireRestoreAuthorization?.Invoke();
                // Set last, just before returning; any throw before this point leaves it false and
                // the catch block rolls back.
                publicationCommitted = true;
                return new RootedCommitOutcome(candidateHash, null);
            }
            // The pre-copy lstat snapshot is untrusted; never revert an
            // external modification back to the first observed bytes.
            var currentHash = await HashAtAsync(parent.Fd, path.Leaf, path.Canonical, cancellationToken);
            if (!string.Equals(currentHash, snapshot.ContentHash, StringComparison.OrdinalIgnoreCase))
                throw new LocalFileChangedDuringDownloadException(path.Canonical);
            nativeCandidateReady?.Invoke(
                RootedInboundMutation.CandidatePath(folderRoot, path, tempName));
            nativePreservationReady?.Invoke(
                Path.Combine(folderRoot, path.Canonical.Replace('/', Path.DirectorySeparatorChar)),
                RootedInboundMutation.PreservedPath(folderRoot, backupName));
            RootedInboundMutation.NotifyBeforeMutation("preserve-existing-file");
            AuthorizeProfileCandidate(ref snapshot, root, parent, tempHandle, path);
            // The original moves into the recovery directory by no-replace rename, and its hash is
            // checked again in its new place, so a change between the first hash and the move is
            // detected.
            if (!RenameNoReplace(parent.Fd, path.Leaf, recovery.Fd, backupName, path.Canonical))
                throw new LocalFileChangedDuringDownloadException(path.Canonical);
            backupMoved = true;
            if (!string.Equals(await HashAtAsync(recovery.Fd, backupName, path.Canonical, cancellationToken),
                    snapshot.ContentHash, StringComparison.OrdinalIgnoreCase))
                throw new LocalFileChangedDuringDownloadException(path.Canonical);
            nativeCandidateReady?.Invoke(
                RootedInboundMutation.CandidatePath(folderRoot, path, tempName));
            RootedInboundMutation.NotifyBeforeMutation("install-replacement-file");
            AuthorizeProfileCandidate(ref snapshot, root, parent, tempHandle, path);
            // The target name has been empty since the original moved away; this no-replace rename
            // fails if anything recreated it meanwhile.
            if (!RenameNoReplace(parent.Fd, tempName, parent.Fd, path.Leaf, path.Canonical))
                throw new LocalFileChangedDuringDownloadException(path.Canonical);
            candidateAtTemp = false;
            candidateAtTarget = true;
            nativeTargetInstalled?.Invoke();
            RootedInboundMutation.NotifyBeforeMutation("after-provisional-install");
            AuthorizeProfileCandidate(ref snapshot, root, parent, tempHandle, path);
            await VerifyInstalledCandidateAsync(
                parent.Fd, path.Leaf, tempHandle, candidateHash, path.Canonical, cancellationToken);
            // The preserved file is hashed again after installation, to confirm it still holds the
            // original bytes before success is reported.
            if (!string.Equals(
                await HashAtAsync(recovery.Fd, backupName, path.Canonical, cancellationToken),
                snapshot.ContentHash, StringComparison.OrdinalIgnoreCase))
                throw new LocalFileChangedDuringDownloadException(path.Canonical);
            VerifyPathStillMaps(folderRoot, path, root.Identity, parent.Identity);
            publicationCommitted = true;
            return new RootedCommitOutcome(
                candidateHash, RootedInboundMutation.PreservedPath(folderRoot, backupName),
                new RootedPathIdentity(root.Identity.Canonical, recoveryOwner.Identity.Canonical));
        }
        catch (Exception primary)
        {
            // Keep the quarantine preserved when candidate cleanup fails.
            // A non-authoritative candidate may be visible at the target
            // only until rollback proves that it is not the original.
            var rollbackAttempt = 0;
            // Example: if the quarantine rename and the unlink both fail, the first seven rounds
            // only wait. From the eighth round on, each round with a moved backup also tries the
            // replacing restore; without a backup, the loop waits until WaitForRollbackRetryAsync
            // declines.
            while (!publicationCommitted && candidateAtTarget)
            {
                // The candidate is first moved into the recovery directory as failedName and
                // unlinked if that fails; either success clears candidateAtTarget, and the
                // continue then ends the loop.
                var removed = TryRename(
                    parent.Fd, path.Leaf, recovery.Fd, failedName, path.Canonical,
                    primary, "provisional candidate quarantine");
                if (removed == 1) candidateAtTarget = false;
                else if (TryUnlink(
                    parent.Fd, path.Leaf, primary, "provisional candidate unlink"))
                    candidateAtTarget = false;
                if (!candidateAtTarget) continue;
                if (++rollbackAttempt >= 8 && backupMoved
                    && TryReplace(
                        recovery.Fd, backupName, parent.Fd, path.Leaf, path.Canonical,
                        primary, "preserved target replace-restore") == 1)
                {
                    // Restoring while the exhausted candidate name still
                    // exists is one atomic replace, never an absence gap.
                    backupMoved = false;
                    candidateAtTarget = false;
                    RootedInboundMutation.AttachBlockedState(
                        primary,
                        "provisional candidate cleanup exhausted; preserved target restored path="
                        + VellaTor.Core.Sync.LogValue.Escape(path.Canonical));
                    break;
                }
                // When no further retry is granted, the blocked state is recorded and the loop
                // ends with the candidate still at the target.
                if (!await RootedInboundMutation.WaitForRollbackRetryAsync(
                    primary, "provisional candidate cleanup", rollbackAttempt))
                {
                    RootedInboundMutation.AttachBlockedState(
                        primary,
                        $"unverified non-authoritative candidate remains visible path="
                        + $"{VellaTor.Core.Sync.LogValue.Escape(path.Canonical)} failedName="
                        + $"{VellaTor.Core.Sync.LogValue.Escape(failedName)}; retry required");
                    break;
                }
            }
            rollbackAttempt = 0;
            // The original is restored only by no-replace rename. An occupied name (result 0)
            // stops the loop and leaves the backup in recovery; errors (result -1) are retried
            // until a retry is declined.
            while (!publicationCommitted && backupMoved && !candidateAtTarget)
            {
                var restored = TryRename(
                    recovery.Fd, backupName, parent.Fd, path.Leaf, path.Canonical,
                    primary, "preserved target restore");
                if (restored == 1) { backupMoved = false; continue; }
                if (restored == 0) break;
                if (!await RootedInboundMutation.WaitForRollbackRetryAsync(
                    primary, "preserved target restore", ++rollbackAttempt))
                {
                    RootedInboundMutation.AttachBlockedState(
                        primary,
                        "preserved target remains in recovery path="
                        + VellaTor.Core.Sync.LogValue.Escape(path.Canonical)
                        + " backupName=" + VellaTor.Core.Sync.LogValue.Escape(backupName));
                    break;
                }
            }
            // A candidate that was never installed is unlinked by its hidden name; the flag stays
            // set if that fails.
            if (!publicationCommitted && candidateAtTemp)
                candidateAtTemp = !TryUnlink(
                    parent.Fd, tempName, primary, "candidate cleanup");
            // The original exception is rethrown with any cleanup failures and blocked states
            // attached.
            throw;
        }
    }

    /// <summary>
    /// Returns 1 after a successful no-replace rename, 0 when the target name is taken, and -1 when
    /// the hook or the rename throws. Failures are attached to primary rather than thrown.
    /// </summary>
    private static int TryRename(
        int sourceDirectoryFd, string source, int targetDirectoryFd,
        string target, string relativePath, Exception primary, string operation)
    {
        try
        {
            RootedInboundMutation.NotifyBeforeMutation("cleanup-rename");
            if (RenameNoReplace(sourceDirectoryFd, source, targetDirectoryFd, target, relativePath))
                return 1;
            RootedInboundMutation.AttachCleanupFailure(
                primary, $"{operation} found occupied target name={target}");
            return 0;
        }
        catch (Exception cleanupException)
        {
            RootedInboundMutation.AttachCleanupFailure(
                primary, $"{operation} failed name={source}: {cleanupException.Message}");
            return -1;
        }
    }

    /// <summary>
    /// Replacing rename for the last-resort restore; returns 1 on success and -1 on any failure,
    /// never 0, because it does not fail on an occupied name.
    /// </summary>
    private static int TryReplace(
        int sourceDirectoryFd, string source, int targetDirectoryFd,
        string target, string relativePath, Exception primary, string operation)
    {
        try
        {
            RootedInboundMutation.NotifyBeforeMutation("cleanup-restore-replace");
            if (RenameAtReplace(
                sourceDirectoryFd, source, targetDirectoryFd, target) == 0)
                return 1;
            var error = Marshal.GetLastWin32Error();
            RootedInboundMutation.AttachCleanupFailure(
                primary, $"{operation} failed errno={error} name={source}");
        }
        catch (Exception cleanupException)
        {
            RootedInboundMutation.AttachCleanupFailure(
                primary, $"{operation} failed name={source}: {cleanupException.Message}");
        }
        return -1;
    }

    /// <summary>
    /// Returns true when the name was removed or was already absent. A throwing hook or any other
    /// errno returns false, with the failure attached to primary.
    /// </summary>
    private static bool TryUnlink(
        int directoryFd, string name, Exception primary, string operation)
    {
        try { RootedInboundMutation.NotifyBeforeMutation("cleanup-unlink"); }
        catch (Exception exception)
        {
            RootedInboundMutation.AttachCleanupFailure(
                primary, $"{operation} injection failed name={name}: {exception.Message}");
            return false;
        }
        if (UnlinkAt(directoryFd, name, 0) == 0) return true;
        var error = Marshal.GetLastWin32Error();
        if (error == ErrorNotFound) return true;
        RootedInboundMutation.AttachCleanupFailure(
            primary, $"{operation} failed errno={error} name={name}");
        return false;
    }

    /// <summary>
    /// Runs the profile checks around a read of the candidate: target authorization, the candidate
    /// content callback through a stream over the temp handle, the hook, the parent-directory
    /// policy, then target authorization again. The last check therefore sees any change made
    /// during the read or by the hook; every callback can throw to stop the commit.
    /// </summary>
    private static void AuthorizeProfileCandidate(
        ref DownloadTargetSnapshot snapshot, UnixDirectoryHandle root,
        UnixDirectoryHandle parent, SafeFileHandle tempHandle,
        RelativeInboundPath path)
    {
        snapshot.RequireProfileTargetAuthorization?.Invoke(
            new RootedPathIdentity(root.Identity.Canonical, parent.Identity.Canonical));
        if (snapshot.RequireProfileCandidateAuthorization is not null)
        {
            using var reader = new PositionedHandleReadStream(tempHandle);
            snapshot.RequireProfileCandidateAuthorization(reader);
        }
        RootedInboundMutation.NotifyBeforeMutation("after-profile-reader-authorization");
        snapshot.ProfileMutationPolicy?.RequireDirectory(root.Identity.Canonical,
            parent.Identity.Canonical,
            string.Join('/', path.Segments.Take(path.Segments.Count - 1)),
            path.Canonical);
        snapshot.RequireProfileTargetAuthorization?.Invoke(
            new RootedPathIdentity(root.Identity.Canonical, parent.Identity.Canonical));
    }

    /// <summary>
    /// Owns one directory descriptor and the identity read from it at construction; Dispose closes
    /// the descriptor.
    /// </summary>
    private sealed class UnixDirectoryHandle : IDisposable
    {
        public UnixDirectoryHandle(int fd)
        {
            Fd = fd;
            Identity = GetIdentity(fd);
        }

        public int Fd { get; }
        public UnixFileIdentity Identity { get; }

        public void Dispose() { if (Fd >= 0) Close(Fd); }
    }

    /// <summary>
    /// Opens the root by starting at / and opening each component with O_NOFOLLOW and O_DIRECTORY,
    /// so a symbolic link anywhere in the root path makes the open fail. When expectedIdentity is
    /// given, the canonical identity of the final directory must match it.
    /// </summary>
    private static UnixDirectoryHandle OpenRoot(
        string folderRoot, string relativePath, string? expectedIdentity = null)
    {
        // Example: on macOS, /tmp/sync becomes /private/tmp/sync, because /tmp is a symbolic link
        // there and would otherwise fail the no-follow walk.
        var fullRoot = NormalizeUnixRootPath(Path.GetFullPath(folderRoot));
        if (!Path.IsPathFullyQualified(fullRoot) || !fullRoot.StartsWith('/'))
            throw new UnsafeInboundMutationPathException(relativePath);
        var absolute = Open("/", UnixReadOnly | NoFollow | Directory, 0);
        if (absolute < 0)
            throw NativeFailure(relativePath);
        var current = new UnixDirectoryHandle(absolute);
        try
        {
            foreach (var part in fullRoot.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                var next = OpenAt(current.Fd, part, UnixReadOnly | NoFollow | Directory, 0);
                if (next < 0) throw NativeFailure(relativePath);
                // The previous directory is closed only after the next descriptor is wrapped, and
                // the current handle is disposed on any throw.
                var nextHandle = new UnixDirectoryHandle(next);
                current.Dispose();
                current = nextHandle;
            }
            if (!string.IsNullOrWhiteSpace(expectedIdentity)
                && !string.Equals(current.Identity.Canonical, expectedIdentity, StringComparison.Ordinal))
                throw new UnsafeInboundMutationPathException(relativePath);
            return current;
        }
        catch { current.Dispose(); throw; }
    }

    /// <summary>
    /// Close-on-exec is added to every open made through Open and OpenAt, so child processes do not
    /// inherit these descriptors.
    /// </summary>
    internal static int CloseOnExec => OperatingSystem.IsLinux()
        ? 0x80000 // O_CLOEXEC on Linux.
        : 0x1000000; // O_CLOEXEC on macOS.

    private static int Open(string path, int flags, int mode)
        => OpenNative(path, flags | CloseOnExec, mode);

    private static int OpenAt(int directoryFd, string path, int flags, int mode)
        => OpenAtNative(directoryFd, path, flags | CloseOnExec, mode);

    /// <summary>
    /// Walks components below root with O_NOFOLLOW and O_DIRECTORY, starting from a fresh
    /// descriptor for root's own directory so the caller's root handle stays open. Returns null
    /// only when a component is missing and createMissing is false; links, other errors and mount
    /// crossings throw.
    /// </summary>
    private static UnixDirectoryHandle? WalkDirectories(
        UnixDirectoryHandle root, IEnumerable<string> components,
        bool createMissing, string relativePath,
        InboundProfileMutationPolicy? profilePolicy = null,
        InboundQuarantineRequest? quarantine = null)
    {
        var current = new UnixDirectoryHandle(OpenAt(root.Fd, ".", UnixReadOnly | Directory, 0));
        if (current.Fd < 0) { current.Dispose(); throw NativeFailure(relativePath); }
        var openedRelative = "";
        VerifyOpenedDirectoryProfile(profilePolicy, root, current, openedRelative, relativePath);
        foreach (var component in components)
        {
            var created = false;
            var next = OpenAt(current.Fd, component, UnixReadOnly | NoFollow | Directory, 0);
            // Errno is read right after openat so no other call can overwrite it.
            if (next < 0 && Marshal.GetLastWin32Error() == ErrorNotFound)
            {
                if (!createMissing) { current.Dispose(); return null; }
                RootedInboundMutation.NotifyBeforeMutation("create-directory");
                VerifyOpenedDirectoryProfile(profilePolicy, root, current, openedRelative, relativePath);
                // Created directories get mode 0700. EEXIST is accepted because another process
                // may create the same name in between, and the reopen below then decides whether
                // it is a usable directory.
                if (MkdirAt(current.Fd, component, OwnerDirectory) == 0) created = true;
                else if (Marshal.GetLastWin32Error() != ErrorAlreadyExists)
                { current.Dispose(); throw NativeFailure(relativePath); }
                next = OpenAt(current.Fd, component, UnixReadOnly | NoFollow | Directory, 0);
            }
            if (next < 0) { current.Dispose(); throw NativeFailure(relativePath); }
            var identity = GetIdentity(next);
            // Each component must be on the root's mount (same device and mount id), so a mount
            // placed inside the tree is refused.
            if (!string.Equals(identity.MountDomain, root.Identity.MountDomain, StringComparison.Ordinal))
            {
                Close(next);
                current.Dispose();
                throw new UnsafeInboundMutationPathException(relativePath);
            }
            current.Dispose();
            current = new UnixDirectoryHandle(next);
            // Example: components a and b give openedRelative a and then a/b, which is passed to
            // the policy and to the quarantine marker.
            openedRelative = openedRelative.Length == 0
                ? component : $"{openedRelative}/{component}";
            VerifyOpenedDirectoryProfile(profilePolicy, root, current, openedRelative, relativePath);
            // Only directories this walk created are marked; the SafeFileHandle does not own the
            // descriptor, so disposing it leaves current open.
            if (created && quarantine is not null)
            {
                using var directory = new SafeFileHandle(current.Fd, ownsHandle: false);
                try
                { InboundQuarantineMarker.MarkCreatedDirectory(
                    quarantine, openedRelative, component, directory); }
                catch { current.Dispose(); throw; }
            }
        }
        return current;
    }

    // A descriptor exists only after the kernel has successfully opened
    // this object. Revalidating its opaque descriptor-derived path closes
    // the race in which a profile replacement causes an implicit mkdirat
    // to create a profile sibling before target-memory checks run.
    private static void VerifyOpenedDirectoryProfile(
        InboundProfileMutationPolicy? policy, UnixDirectoryHandle root,
        UnixDirectoryHandle current, string relative, string diagnosticPath)
    {
        try
        {
            policy?.RequireDirectory(root.Identity.Canonical, current.Identity.Canonical,
                relative, diagnosticPath);
        }
        catch { current.Dispose(); throw; }
    }

    /// <summary>
    /// Hashes the file named leaf in parentFd without following links; a missing or unopenable file
    /// counts as a local change. Returns uppercase hex SHA-256.
    /// </summary>
    private static async Task<string> HashAtAsync(
        int parentFd, string leaf, string relativePath, CancellationToken cancellationToken)
    {
        var fd = OpenAt(parentFd, leaf, UnixReadOnly | NoFollow, 0);
        if (fd < 0) throw new LocalFileChangedDuringDownloadException(relativePath);
        await using var stream = new FileStream(new SafeFileHandle(fd, true), FileAccess.Read, 81920,
            isAsync: false);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
    }

    /// <summary>
    /// Hashes through a dup of the descriptor, so disposing the stream closes only the copy. A dup
    /// shares the file offset, so setting Position to 0 also rewinds the original.
    /// </summary>
    private static async Task<string> HashHandleAsync(SafeFileHandle source, CancellationToken cancellationToken)
    {
        var duplicate = Dup(source.DangerousGetHandle().ToInt32());
        if (duplicate < 0) throw NativeFailure(string.Empty);
        await using var stream = new FileStream(
            new SafeFileHandle(duplicate, true), FileAccess.Read, 81920, isAsync: false);
        stream.Position = 0;
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
    }

    private static async Task<string> CopyIntoHandleAsync(
        string stagedPath, SafeFileHandle target, CancellationToken cancellationToken)
    {
        // Writes through a dup so the candidate handle stays open after the stream is disposed.
        // The shared offset means bytes go at the candidate's current position, which is 0 for a
        // newly created file.
        var duplicate = Dup(target.DangerousGetHandle().ToInt32());
        if (duplicate < 0) throw NativeFailure(string.Empty);
        await using var output = new FileStream(new SafeFileHandle(duplicate, true),
            FileAccess.Write, 81920, isAsync: false);
        await using var input = new FileStream(stagedPath, FileMode.Open, FileAccess.Read, FileShare.Read,
            81920, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // The hash covers exactly the bytes written, and Flush(true) asks the OS to push them to
        // disk before the caller hashes the candidate again.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        while (true)
        {
            var count = await input.ReadAsync(buffer, cancellationToken);
            if (count == 0) break;
            hash.AppendData(buffer.AsSpan(0, count));
            await output.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
        }
        await output.FlushAsync(cancellationToken);
        output.Flush(true);
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Throws unless leaf in parentFd has the same device and inode as the candidate handle and its
    /// content hash equals expectedHash; the mount id is not part of this comparison.
    /// </summary>
    private static async Task VerifyInstalledCandidateAsync(
        int parentFd, string leaf, SafeFileHandle candidate, string expectedHash,
        string relativePath, CancellationToken cancellationToken)
    {
        var candidateIdentity = GetIdentity(candidate.DangerousGetHandle().ToInt32());
        var fd = OpenAt(parentFd, leaf, UnixReadOnly | NoFollow, 0);
        if (fd < 0) throw new UnsafeInboundMutationPathException(relativePath);
        using var installed = new SafeFileHandle(fd, true);
        var installedIdentity = GetIdentity(fd);
        var installedHash = await HashHandleAsync(installed, cancellationToken);
        if (!string.Equals(candidateIdentity.ObjectIdentity, installedIdentity.ObjectIdentity,
            StringComparison.Ordinal) || !string.Equals(installedHash, expectedHash,
            StringComparison.OrdinalIgnoreCase))
            throw new UnsafeInboundMutationPathException(relativePath);
    }

    /// <summary>
    /// Opens the root again without an expected identity, then compares both root and parent
    /// canonical identities with the retained ones, so a root or parent replaced during the commit
    /// is reported as an unsafe path.
    /// </summary>
    private static void VerifyPathStillMaps(
        string folderRoot, RelativeInboundPath path,
        UnixFileIdentity retainedIdentity, UnixFileIdentity retainedParentIdentity)
    {
        using var root = OpenRoot(folderRoot, path.Canonical);
        if (!string.Equals(root.Identity.Canonical, retainedIdentity.Canonical, StringComparison.Ordinal))
            throw new UnsafeInboundMutationPathException(path.Canonical);
        using var parent = WalkDirectories(
            root, path.Segments.Take(path.Segments.Count - 1), false, path.Canonical)
            ?? throw new UnsafeInboundMutationPathException(path.Canonical);
        if (!string.Equals(parent.Identity.Canonical, retainedParentIdentity.Canonical, StringComparison.Ordinal))
            throw new UnsafeInboundMutationPathException(path.Canonical);
    }

    /// <summary>
    /// Same check for a directory path: the fully walked final directory, not a parent, must keep
    /// its identity.
    /// </summary>
    private static void VerifyDirectoryPathStillMaps(
        string folderRoot, RelativeInboundPath path,
        UnixFileIdentity retainedRootIdentity, UnixFileIdentity retainedDirectoryIdentity)
    {
        using var root = OpenRoot(folderRoot, path.Canonical);
        using var directory = WalkDirectories(
            root, path.Segments, false, path.Canonical)
            ?? throw new UnsafeInboundMutationPathException(path.Canonical);
        if (!string.Equals(root.Identity.Canonical, retainedRootIdentity.Canonical, StringComparison.Ordinal)
            || !string.Equals(directory.Identity.Canonical, retainedDirectoryIdentity.Canonical, StringComparison.Ordinal))
            throw new UnsafeInboundMutationPathException(path.Canonical);
    }

    /// <summary>
    /// ObjectIdentity is device and inode, MountDomain is device and mount id, and Canonical is all
    /// three, each as 16 uppercase hex digits. Example: device 0x803, inode 0x1A2B and mount 0x1D
    /// give Canonical 0000000000000803:0000000000001A2B:000000000000001D.
    /// </summary>
    private sealed record UnixFileIdentity(ulong Device, ulong Inode, ulong MountId)
    {
        public string ObjectIdentity => $"{Device:X16}:{Inode:X16}";
        public string MountDomain => $"{Device:X16}:{MountId:X16}";
        public string Canonical => $"{ObjectIdentity}:{MountId:X16}";
    }

    /// <summary>
    /// Reads device and inode from fstat, taking the device as 32 bits on macOS and as 64 bits
    /// elsewhere. On macOS the mount id is the device number; on Linux statx must supply the mount
    /// id or the call throws PlatformNotSupportedException.
    /// </summary>
    private static UnixFileIdentity GetIdentity(int fd)
    {
        var buffer = Marshal.AllocHGlobal(512);
        try
        {
            if (FStat(fd, buffer) != 0) throw NativeFailure(string.Empty);
            var device = OperatingSystem.IsMacOS()
                ? (uint)Marshal.ReadInt32(buffer)
                : unchecked((ulong)Marshal.ReadInt64(buffer));
            var inode = unchecked((ulong)Marshal.ReadInt64(buffer, 8));
            var mountId = device;
            if (OperatingSystem.IsLinux())
            {
                // The buffer is zeroed again so the statx result is not mixed with the fstat data.
                Marshal.Copy(new byte[256], 0, buffer, 256);
                if (StatX(fd, string.Empty, AtEmptyPath, StatxMountId, buffer) != 0)
                    throw new PlatformNotSupportedException(
                        "statx(STATX_MNT_ID) is required for rooted inbound mutation.");
                mountId = unchecked((ulong)Marshal.ReadInt64(buffer, 144));
            }
            return new UnixFileIdentity(device, inode, mountId);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Renames without replacing an existing target. Returns true on success and false when the
    /// target exists; other errors throw as classified I/O or unsafe-path exceptions.
    /// </summary>
    private static bool RenameNoReplace(
        int sourceDirectoryFd, string source, int targetDirectoryFd, string target,
        string relativePath)
    {
        var result = OperatingSystem.IsMacOS()
            ? RenameAtExclusiveMac(
                sourceDirectoryFd, source, targetDirectoryFd, target, MacRenameExclusive)
            : RenameAtNoReplaceLinux(
                sourceDirectoryFd, source, targetDirectoryFd, target, LinuxRenameNoReplace);
        if (result == 0) return true;
        var error = Marshal.GetLastWin32Error();
        if (error == ErrorAlreadyExistsLinux || error == ErrorAlreadyExistsMac) return false;
        // On Linux, these two error codes are taken to mean that renameat2 or its no-replace flag
        // is unavailable.
        if (!OperatingSystem.IsMacOS() && (error == 22 || error == 38))
            throw new PlatformNotSupportedException("renameat2(RENAME_NOREPLACE) is unavailable.");
        var classified = ClassifyOrdinaryIoErrno(error);
        throw classified is null
            ? new UnsafeInboundMutationPathException(relativePath, new Win32Exception(error))
            : new InboundMutationIOException(relativePath, classified, new Win32Exception(error));
    }

    /// <summary>
    /// On macOS, /var, /tmp, /etc and paths below them get a /private prefix; other paths, and
    /// every path on other systems, are returned unchanged. Example: /var matches, /variable does
    /// not.
    /// </summary>
    private static string NormalizeUnixRootPath(string fullRoot)
    {
        if (!OperatingSystem.IsMacOS()) return fullRoot;
        foreach (var firmlink in new[] { "/var", "/tmp", "/etc" })
            if (string.Equals(fullRoot, firmlink, StringComparison.Ordinal)
                || fullRoot.StartsWith(firmlink + "/", StringComparison.Ordinal))
                return "/private" + fullRoot;
        return fullRoot;
    }

    /// <summary>
    /// Flag and errno properties are chosen on each read from the running OS and, on Linux, from
    /// the architecture layout.
    /// </summary>
    private static int Create => OperatingSystem.IsLinux() ? LinuxCreate : MacCreate;
    private static int Exclusive => OperatingSystem.IsLinux() ? LinuxExclusive : MacExclusive;
    private static int NoFollow => OperatingSystem.IsLinux()
        ? (LinuxX86FlagLayout ? LinuxNoFollowX86 : LinuxNoFollowGeneric) : MacNoFollow;
    private static int Directory => OperatingSystem.IsLinux()
        ? (LinuxX86FlagLayout ? LinuxDirectoryX86 : LinuxDirectoryGeneric) : MacDirectory;
    private static int ErrorAlreadyExists => OperatingSystem.IsLinux()
        ? ErrorAlreadyExistsLinux : ErrorAlreadyExistsMac;

    /// <summary>
    /// Must be called right after the failing libc call, since it reads the last errno; classified
    /// errors become InboundMutationIOException, all others unsafe-path exceptions.
    /// </summary>
    private static Exception NativeFailure(string relativePath)
    {
        var error = Marshal.GetLastWin32Error();
        var classified = ClassifyOrdinaryIoErrno(error);
        return classified is null
            ? new UnsafeInboundMutationPathException(relativePath, new Win32Exception(error))
            : new InboundMutationIOException(relativePath, classified, new Win32Exception(error));
    }

    /// <summary>
    /// Maps errnos treated as ordinary I/O trouble to a reason label. Example: no space left gives
    /// disk-full, while not-a-directory gives null, which callers turn into an unsafe-path
    /// exception.
    /// </summary>
    private static string? ClassifyOrdinaryIoErrno(int errno)
    {
        if (errno == ErrorPermissionDenied || errno == ErrorOperationNotPermitted)
            return "permission-denied";
        if (errno == ErrorReadOnlyFileSystem)
            return "read-only-filesystem";
        if (errno == ErrorNoSpaceLeftOnDevice)
            return "disk-full";
        if (errno == (OperatingSystem.IsMacOS()
            ? ErrorDiskQuotaExceededMac : ErrorDiskQuotaExceededLinux))
            return "disk-quota-exceeded";
        if (errno == ErrorTooManyOpenFilesInProcess
            || errno == ErrorTooManyOpenFilesInSystem)
            return "too-many-open-files";
        // EIO is distinct from destructive host filesystem incidents
        // (ENOTDIR/EXDEV) and remains ordinary/retriable at this boundary.
        if (errno == ErrorInputOutput)
            return "io-error";
        if (errno == ErrorOutOfMemory)
            return "out-of-memory";
        return null;
    }
}
