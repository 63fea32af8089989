using System.Collections;
using System.Security.Cryptography;
using VellaTor.Core.Paths;

namespace VellaTor.Agent;

/// <summary>
/// The one door for file-system writes and reads under a synced folder on behalf of remote
/// changes: every operation is rooted at the folder and walks it without following links
/// (UnixRootedMutation), so a link planted in the folder cannot redirect a write outside it.
/// Identities (root, parent directory, file) pin what was observed so a later step can refuse a
/// swapped directory or file.
/// </summary>
internal static class RootedInboundMutation
{
    /// <summary>Where the service directory keeps payloads of recovery operations.</summary>
    public const string PayloadDirectory = "payload";

    /// <summary>Where validated upload snapshots are staged, below <see cref="PayloadDirectory"/>.</summary>
    public const string UploadSnapshotDirectory = "upload-snapshots";

    private const int MaxRollbackAttempts = 8;
    private const int MaxRecoveryLeafLength = 80;

    /// <summary>
    /// Called with a phase name just before each mutation step; tests use it to inject failures
    /// or races at exact points. Unset in production.
    /// </summary>
    public static Action<string>? MutationHook { get; set; }

    public static void NotifyBeforeMutation(string phase) => MutationHook?.Invoke(phase);

    /// <summary>Records a failed cleanup step on the exception that caused the rollback.</summary>
    public static void AttachCleanupFailure(Exception primary, string detail)
    {
        var failures = primary.Data["cleanup-failures"] as string;
        primary.Data["cleanup-failures"] = failures is null ? detail : failures + "; " + detail;
    }

    /// <summary>Records the state a rollback had to leave behind; the path needs a retry.</summary>
    public static void AttachBlockedState(Exception primary, string detail)
        => primary.Data["blocked-state"] = detail;

    /// <summary>
    /// Waits before the next rollback attempt (100 ms, doubling, at most 2 s). After
    /// <see cref="MaxRollbackAttempts"/> attempts it gives up, returning false.
    /// </summary>
    public static async Task<bool> WaitForRollbackRetryAsync(Exception primary, string operation, int attempt)
    {
        if (attempt > MaxRollbackAttempts)
        {
            AttachCleanupFailure(primary, $"{operation} gave up after {MaxRollbackAttempts} attempts");
            return false;
        }
        await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(2000, 100 << Math.Max(0, attempt - 1))));
        return true;
    }

    /// <summary>A file name safe for a recovery entry: separators and control characters become
    /// '_', and the name is cut to a bounded length.</summary>
    public static string SanitizeRecoveryLeaf(string leaf)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(leaf.Select(c => c is '/' or '\\' || char.IsControl(c) || invalid.Contains(c) ? '_' : c).ToArray());
        if (safe is "" or "." or "..") safe = "_";
        return safe.Length <= MaxRecoveryLeafLength ? safe : safe[..MaxRecoveryLeafLength];
    }

    /// <summary>The full path of a candidate file beside the target (same parent directory).</summary>
    public static string CandidatePath(string folderRoot, RelativeInboundPath path, string candidateName)
        => Path.Combine([Path.GetFullPath(folderRoot), .. path.Segments.Take(path.Segments.Count - 1), candidateName]);

    /// <summary>The full path of a preserved original in the service directory's "replaced".</summary>
    public static string PreservedPath(string folderRoot, string preservedName)
        => Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(folderRoot), "replaced", preservedName);

    public static string CaptureRootIdentity(string folderRoot)
    {
        RequireUnix();
        return UnixRootedMutation.CaptureRootIdentity(folderRoot, string.Empty);
    }

    public static RootedPathIdentity CapturePathIdentity(string folderRoot, string relativePath, string? expectedRootIdentity = null)
    {
        RequireUnix();
        return UnixRootedMutation.CapturePathIdentity(folderRoot, RelativeInboundPath.Parse(relativePath), expectedRootIdentity);
    }

    /// <summary>Refuses when the path's root or parent directory is no longer the one captured.</summary>
    public static void ValidatePathIdentity(string folderRoot, string relativePath, RootedPathIdentity expected)
    {
        if (CapturePathIdentity(folderRoot, relativePath, expected.RootIdentity) != expected)
            throw new UnsafeInboundMutationPathException(relativePath);
    }

    public static string CaptureFileIdentity(string folderRoot, string relativePath, string expectedRootIdentity)
    {
        RequireUnix();
        return UnixRootedMutation.CaptureFileIdentity(folderRoot, RelativeInboundPath.Parse(relativePath), expectedRootIdentity);
    }

    public static string OpenFileIdentity(FileStream stream)
    {
        RequireUnix();
        return UnixRootedMutation.OpenFileIdentity(stream.SafeFileHandle);
    }

    public static long? TryReadChangeTime(FileStream stream)
        => OperatingSystem.IsWindows() ? null : UnixRootedMutation.ReadChangeTime(stream.SafeFileHandle);

    /// <summary>Opens an existing file for reading; FileNotFoundException when it is missing.</summary>
    public static FileStream OpenExistingFile(string folderRoot, string relativePath)
    {
        RequireUnix();
        return UnixRootedMutation.OpenExistingFile(folderRoot, RelativeInboundPath.Parse(relativePath), null!)
            ?? throw new FileNotFoundException("The file does not exist.", relativePath);
    }

    /// <summary>Opens an existing file whose root and parent are still the ones captured.</summary>
    public static FileStream OpenExistingFile(string folderRoot, string relativePath, RootedPathIdentity identity)
    {
        RequireUnix();
        return UnixRootedMutation.OpenExistingFile(folderRoot, RelativeInboundPath.Parse(relativePath), identity.RootIdentity, identity.ParentIdentity)
            ?? throw new FileNotFoundException("The file does not exist.", relativePath);
    }

    /// <summary>Opens a staged (agent-written) file for reading.</summary>
    public static FileStream OpenStagedFile(string folderRoot, string relativePath) => OpenExistingFile(folderRoot, relativePath);

    /// <summary>Opens or creates an owner-only partial file for writing; an existing one is
    /// reopened so a download can resume.</summary>
    public static FileStream OpenPartialFile(string folderRoot, string relativePath)
    {
        RequireUnix();
        return UnixRootedMutation.OpenPartialFile(folderRoot, RelativeInboundPath.Parse(relativePath));
    }

    /// <summary>Deletes a staged file; a missing file counts as deleted.</summary>
    public static void DeleteStagedFile(string folderRoot, string relativePath, string? expectedRootIdentity = null)
    {
        RequireUnix();
        UnixRootedMutation.DeleteStagedFile(folderRoot, RelativeInboundPath.Parse(relativePath), expectedRootIdentity);
    }

    public static void DeleteEmptyDirectory(string folderRoot, string relativePath, string? expectedRootIdentity = null)
    {
        RequireUnix();
        UnixRootedMutation.DeleteEmptyDirectory(folderRoot, RelativeInboundPath.Parse(relativePath), expectedRootIdentity);
    }

    /// <summary>Moves a file without replacing an existing target; false when the source is missing
    /// or the target name is taken.</summary>
    public static bool MoveFileNoReplace(
        string folderRoot, string sourceRelativePath, string targetRelativePath,
        string? expectedRootIdentity = null, InboundProfileMutationPolicy? profilePolicy = null)
    {
        RequireUnix();
        return UnixRootedMutation.MoveFileNoReplace(
            folderRoot, RelativeInboundPath.Parse(sourceRelativePath), RelativeInboundPath.Parse(targetRelativePath),
            expectedRootIdentity, profilePolicy);
    }

    /// <summary>
    /// Creates the directory and its missing parents inside the folder. With an expected identity
    /// the folder root must still be that directory.
    /// </summary>
    public static void EnsureDirectory(
        string folderRoot, string relativePath,
        InboundProfileMutationPolicy? profilePolicy = null,
        InboundQuarantineRequest? quarantine = null,
        string? expectedFileSystemIdentity = null)
    {
        RequireUnix();
        if (expectedFileSystemIdentity is not null
            && !string.Equals(CaptureRootIdentity(folderRoot), expectedFileSystemIdentity, StringComparison.Ordinal))
            throw new UnsafeInboundMutationPathException(relativePath);
        UnixRootedMutation.EnsureDirectory(folderRoot, RelativeInboundPath.Parse(relativePath), profilePolicy, quarantine);
    }

    /// <summary>Captures the target's current state: the root identity, and whether the file exists
    /// with the SHA-256 of its bytes.</summary>
    public static async Task<DownloadTargetSnapshot> CaptureAsync(string folderRoot, string relativePath, CancellationToken cancellationToken)
    {
        var path = RelativeInboundPath.Parse(relativePath);
        var rootIdentity = CaptureRootIdentity(folderRoot);
        RequireUnix();
        await using var stream = UnixRootedMutation.OpenExistingFile(folderRoot, path, rootIdentity);
        if (stream is null)
            return new DownloadTargetSnapshot(Path.GetFullPath(folderRoot), path.Canonical, rootIdentity, false, null);
        // The agent's own read, as FileContentHasher notes it: not a file open to report.
        FileOpenReporter.NoteAgentAccess(Path.Combine(folderRoot, path.Canonical));
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        return new DownloadTargetSnapshot(Path.GetFullPath(folderRoot), path.Canonical, rootIdentity, true, hash);
    }

    /// <summary>
    /// Copies a file from outside the folder to a new path inside it. The bytes are staged beside
    /// the target, checked against the expected SHA-256, then moved into place without replacing
    /// anything; a taken target name or a hash mismatch leaves no file behind.
    /// </summary>
    public static async Task CopyExternalFileToNewPathAsync(
        string folderRoot, string sourcePath, string targetRelativePath, string expectedHash, CancellationToken cancellationToken)
    {
        var target = RelativeInboundPath.Parse(targetRelativePath);
        var parent = string.Join('/', target.Segments.Take(target.Segments.Count - 1));
        if (parent.Length > 0) EnsureDirectory(folderRoot, parent);
        var candidate = (parent.Length > 0 ? parent + "/" : string.Empty) + $".vellator-copy-{Guid.NewGuid():N}";
        try
        {
            string hash;
            await using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true))
            await using (var output = OpenPartialFile(folderRoot, candidate))
            {
                output.SetLength(0);
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    sha.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
                await output.FlushAsync(cancellationToken);
                output.Flush(flushToDisk: true);
                hash = Convert.ToHexString(sha.GetHashAndReset());
            }
            if (!string.Equals(hash, expectedHash, StringComparison.OrdinalIgnoreCase))
                throw new IOException($"The copied bytes do not match the expected content: {target.Canonical}");
            NotifyBeforeMutation("install-copied-file");
            if (!MoveFileNoReplace(folderRoot, candidate, target.Canonical))
                throw new IOException($"The copy target already exists: {target.Canonical}");
        }
        finally
        {
            DeleteStagedFile(folderRoot, candidate);
        }
    }

    private static void RequireUnix()
    {
        if (OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Rooted inbound mutation is implemented for Linux and macOS only.");
    }
}
