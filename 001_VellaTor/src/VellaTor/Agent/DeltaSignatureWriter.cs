using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;

namespace VellaTor.Agent;

/// <summary>
/// Signature persistence and share-tolerant access: generating a file's
/// signature snapshot never blocks other writers of the source file, and
/// contention is retried briefly before the save is given up.
/// </summary>
internal static class DeltaSignatureWriter
{
    // Shared by the change-event and periodic-scan paths. Guarded by the gate
    // lock because the two paths run on different threads.
    private static readonly object LockNoticeGate = new();
    private static DateTime _lastLockNotice = DateTime.MinValue;
    private static int _lockSkipsSinceNotice;

    /// <summary>
    /// Must keep matching the temp names built in Save. The required ".tmp" suffix means a finished
    /// signature file never matches.
    /// </summary>
    private static readonly Regex StaleTempName = new("^.+\\.sig\\.[0-9a-f]{32}\\.tmp$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Read-only share-everything stream for signature generation.
    /// </summary>
    internal static FileStream OpenForRead(string sigPath) =>
        new(sigPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);

    // Root for a folder's on-disk signatures.
    internal static string FolderSignaturesRoot(string folderRoot) =>
        Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(folderRoot), "signatures");

    /// <summary>
    /// Deletes <c>*.sig.&lt;32 hex&gt;.tmp</c> files older than <paramref name="olderThan"/> under
    /// the given roots. Only ever matches temporary files (never a <c>.sig</c>). Links are
    /// not followed. Returns the number deleted. Best-effort: I/O errors are swallowed.
    /// </summary>
    internal static int SweepStaleTemps(IEnumerable<string> signatureRoots, TimeSpan olderThan) =>
        signatureRoots.Distinct(StringComparer.Ordinal).Sum(root => SweepStaleTemps(root, olderThan));

    private static bool IsLink(FileSystemInfo info) => info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.LinkTarget != null;

    internal static int SweepStaleTemps(string signaturesRoot, TimeSpan olderThan)
    {
        var removed = 0;

        try
        {
            var root = new DirectoryInfo(signaturesRoot);

            // A root that is itself a link is not swept at all.
            if (!root.Exists || IsLink(root))
                return 0;

            var cutoff = DateTime.UtcNow - olderThan;
            var pending = new Stack<DirectoryInfo>();
            pending.Push(root);

            while (pending.Count > 0)
            {
                var directory = pending.Pop();

                IEnumerable<FileSystemInfo> entries;

                try
                {
                    // ToList forces the listing here, so enumeration errors hit these handlers and
                    // deletions in the loop cannot disturb the listing. An unreadable directory is
                    // skipped.
                    entries = directory.EnumerateFileSystemInfos().ToList();
                }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }

                foreach (var entry in entries)
                {
                    try
                    {
                        // Links are neither descended into nor deleted, so the sweep never reaches
                        // outside the root.
                        if (IsLink(entry)) continue;

                        if (entry is DirectoryInfo subdirectory) { pending.Push(subdirectory); continue; }

                        // A temp still being written has a recent write time, so it survives as
                        // long as olderThan exceeds a save's duration. An olderThan of zero makes
                        // in-progress temps eligible too.
                        if (StaleTempName.IsMatch(entry.Name) && entry.LastWriteTimeUtc < cutoff)
                        {
                            entry.Delete();
                            removed++;
                        }
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        return removed;
    }

    // Only a vanished file or directory counts as the expected race; a sharing
    // violation is not treated as expected.
    internal static bool IsExpectedRace(Exception ex) =>
        ex is FileNotFoundException or DirectoryNotFoundException;

    /// <summary>
    /// The one-line reason a signature was not persisted, shared by both delta
    /// sites (change-event + periodic scan).
    /// </summary>
    internal static string DescribeSaveFailure(Exception ex, string escapedRelativePath) =>
        // Logs the exception type only, never ex.Message.
        $"[sync][DELTA] Signature not saved ({ex.GetType().Name}; next change uploads in full) file={escapedRelativePath}";

    /// <summary>
    /// Sanitized single-line message: kind + the scrubbed, bounded exception message.
    /// </summary>
    internal static string DescribeCaptureMessage(Exception ex)
    {
        // Line breaks are flattened so the message stays on one line.
        var message = Telemetry.ScrubText(ex.Message).Replace('\r', ' ').Replace('\n', ' ').Trim();

        // Bounded to 200 characters.
        if (message.Length > 200)
            message = message[..200];

        return $"delta signature save failed: {ex.GetType().Name}: {message}";
    }

    /// <summary>
    /// True only for an OS sharing or lock violation, where retrying is worthwhile.
    /// Deliberately not a broad <see cref="IOException"/> check: other I/O failures
    /// from <see cref="Save"/> are not retried.
    /// </summary>
    internal static bool IsSharingViolation(Exception ex) =>
        ex is IOException and not FileNotFoundException and not DirectoryNotFoundException
        && (OperatingSystem.IsWindows() && ex.HResult is -2147024864 or -2147024863 // HRESULT 0x80070020/0x80070021 (ERROR_SHARING_VIOLATION/ERROR_LOCK_VIOLATION)
         || ex.Message.Contains("used by another process", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Saves the signature, retrying a sharing violation up to
    /// <paramref name="maxAttempts"/> times with a linearly growing delay.
    /// </summary>
    internal static void SaveWithRetry(string filePath, string sigPath,
        int maxAttempts = 3, int delayMs = 100)
    {
        // The filter lets the final attempt's exception propagate. A maxAttempts of 1 or less
        // means a single try with no retry.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                Save(filePath, sigPath);
                break;
            }
            catch (Exception ex) when (attempt < maxAttempts && IsSharingViolation(ex))
            {
                // With the defaults this sleeps 100 ms, then 200 ms, and the third failure is
                // thrown.
                Thread.Sleep(delayMs * attempt);
            }
        }
    }

    /// <inheritdoc cref="SaveWithRetry"/>
    internal static Task SaveWithRetryAsync(string filePath, string sigPath,
        int maxAttempts = 3, int delayMs = 100, CancellationToken cancellationToken = default) =>
        // Asynchronous variant: delays without blocking the calling thread.
        SaveWithRetryAsync(filePath, sigPath, Save,
            (ms, ct) => Task.Delay(ms, ct), maxAttempts, delayMs, cancellationToken);

    /// <summary>
    /// This is the same loop as SaveWithRetry, with the save and the delay supplied by the caller.
    /// </summary>
    internal static async Task SaveWithRetryAsync(string filePath, string sigPath,
        Action<string, string> saveAction, Func<int, CancellationToken, Task> delayAsync,
        int maxAttempts = 3, int delayMs = 100, CancellationToken cancellationToken = default)
    {
        for (var attempt = 1; ; attempt++)
        {
            // Checked before every attempt, including the first. A cancel during the delay
            // surfaces from delayAsync.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                saveAction(filePath, sigPath);
                break;
            }
            catch (Exception ex) when (attempt < maxAttempts && IsSharingViolation(ex))
            {
                await delayAsync(delayMs * attempt, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Removes a stale on-disk signature. Best-effort.
    /// </summary>
    internal static void DropStale(string sigPath)
    {
        // A missing file does not throw here.
        try { File.Delete(sigPath); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// True when this lock skip should be reported — one report per window
    /// (default 10 minutes), shared by both delta paths. <paramref name="skips"/>
    /// carries the skips counted since the last report (including this one) when
    /// true, otherwise 0.
    /// </summary>
    internal static bool ShouldReportLockSkip(out int skips, TimeSpan? window = null)
    {
        lock (LockNoticeGate)
        {
            // Counted inside the gate: callers run on different threads.
            _lockSkipsSinceNotice++;

            var now = DateTime.UtcNow;

            // MinValue makes the first call after start or reset always report. For example, with
            // a 10-minute window and skips at 0, 3, 7 and 11 minutes, the first reports 1 and the
            // 11-minute skip reports 3.
            if (now - _lastLockNotice < (window ?? TimeSpan.FromMinutes(10)))
            {
                // Suppressed skips stay counted for the next report.
                skips = 0;
                return false;
            }

            _lastLockNotice = now;
            skips = _lockSkipsSinceNotice;
            _lockSkipsSinceNotice = 0;
            return true;
        }
    }

    // Test-visible reset of the lock-notice window.
    internal static void ResetLockNoticeGateForTests()
    {
        lock (LockNoticeGate)
        {
            _lastLockNotice = DateTime.MinValue;
            _lockSkipsSinceNotice = 0;
        }
    }

    /// <summary>
    /// Generates a signature of <paramref name="filePath"/> and persists it atomically.
    /// </summary>
    internal static void Save(string filePath, string sigPath)
    {
        var dir = Path.GetDirectoryName(sigPath);

        // GetDirectoryName yields null for a root and empty for a bare file name. In those cases
        // nothing is created. A synced folder removed meanwhile is not brought back.
        if (!string.IsNullOrWhiteSpace(dir))
            SyncRootGuard.CreateDirectoryForDb(sigPath);

        // The name must stay sigPath + ".sig"-style suffix + "." + 32 lowercase hex digits +
        // ".tmp", since format "N" gives exactly that and StaleTempName only sweeps names of this
        // shape.
        var tmpPath = sigPath + "." + Guid.NewGuid().ToString("N") + ".tmp";

        try
        {
            // The source is opened share-everything so other writers are not blocked.
            using (var sourceStream = OpenForRead(filePath))
            using (var tmpStream = new FileStream(tmpPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                new FastRsync.Signature.SignatureBuilder(
                        FastRsync.Core.SupportedAlgorithms.Hashing.XxHash3(),
                        FastRsync.Core.SupportedAlgorithms.Checksum.Adler32RollingV3())
                    .Build(sourceStream, new FastRsync.Signature.SignatureWriter(tmpStream));
            }

            // Runs only after both streams are closed, because moving the temp while its
            // FileShare.None handle is open would fail. Any failure before this point leaves the
            // previous signature untouched.
            File.Move(tmpPath, sigPath, overwrite: true);
        }
        catch
        {
            // Cleanup errors are swallowed so the original exception is the one rethrown. A temp
            // left behind is later removed by SweepStaleTemps.
            try { File.Delete(tmpPath); } catch { }
            throw;
        }
    }
}
