using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Trash;

namespace VellaTor.Agent;

/// <summary>
/// Reclaims <c>.vellator/objects</c> entries that no recorded <c>file_versions</c> row references any
/// more.
///
/// <para>Mark-and-sweep, not a per-object refcount: the caller supplies the set of live hashes, and
/// every object file on disk whose hash is not in that set and whose last write is older than the grace
/// period is deleted.</para>
/// </summary>
internal static class ObjectStoreGc
{
    /// <summary>Minimum age of an unreferenced object before it becomes eligible for sweeping.</summary>
    internal static readonly TimeSpan DefaultGrace = TimeSpan.FromHours(24);

    internal static readonly TimeSpan DefaultInterval = TimeSpan.FromHours(6);

    private const int HashLength = 64; // 32-byte SHA-256, hex-encoded (content_hash / chunk_hash)

    internal const string GraceHoursVariable = "VELLATOR_OBJECT_GC_GRACE_HOURS";
    internal const string IntervalHoursVariable = "VELLATOR_OBJECT_GC_INTERVAL_HOURS";

    /// <summary>One observed object file on disk, after best-effort filename parsing.</summary>
    internal readonly record struct ObjectFile(string Path, string Hash, long SizeBytes, DateTimeOffset LastWriteUtc);

    /// <summary>
    /// The sweep decision: which objects are eligible, and why the rest are kept. Pure (no filesystem or
    /// clock access) so the grace rules are testable in isolation.
    /// </summary>
    internal sealed record SweepPlan(
        IReadOnlyList<ObjectFile> Sweep,
        int KeptLive,
        int KeptWithinGrace)
    {
        /// <summary>
        /// This is the planned total. Sweep reports only the bytes of files it actually deleted.
        /// </summary>
        public long SweepBytes
            => Sweep.Sum(o => o.SizeBytes);
    }

    /// <summary>
    /// Outcome of one cycle, for the status log line and the sentry notice. Parse failures and
    /// unsweepable files are counted separately from the ordinary `kept` buckets.
    /// </summary>
    internal sealed record SweepResult(
        int Swept,
        long SweptBytes,
        int KeptLive,
        int KeptWithinGrace,
        int Unparsed,
        int Unremovable)
    {
        /// <summary>
        /// Sweep and RunOnce derive their short-circuit results from this all-zero value.
        /// </summary>
        public static SweepResult Empty { get; } = new(0, 0, 0, 0, 0, 0);
    }

    /// <summary>
    /// Decides which objects to reclaim. Objects whose hash is in <paramref name="liveHashes"/> are kept
    /// as live; objects written less than <paramref name="grace"/> before <paramref name="nowUtc"/> are
    /// kept as within grace; all others are sweep candidates, in enumeration order.
    /// </summary>
    internal static SweepPlan Plan(
        IEnumerable<ObjectFile> objects,
        IReadOnlySet<string> liveHashes,
        DateTimeOffset nowUtc,
        TimeSpan grace)
    {
        List<ObjectFile> sweep = [];
        var keptLive = 0;
        var keptWithinGrace = 0;

        foreach (var o in objects)
        {
            // Liveness is checked before age, so a referenced object is never swept however old it
            // is. The live set must hold upper-case hashes or use a case-insensitive comparer,
            // because parsed hashes are always upper-cased.
            if (liveHashes.Contains(o.Hash))
                keptLive++;
            else if (nowUtc - o.LastWriteUtc < grace)
                keptWithinGrace++;
            else
                sweep.Add(o);
        }

        return new(sweep, keptLive, keptWithinGrace);
    }

    /// <summary>
    /// Parses the content hash out of an object file name: a 64-hex-char name, optionally followed by
    /// "." and an extension. The hash is returned upper-cased.
    /// </summary>
    internal static bool TryParseObjectHash(string fileName, out string hash)
    {
        hash = string.Empty;

        // This length check must come before indexing position 64 below.
        if (fileName.Length < HashLength)
            return false;

        // Exact 64-char name, or 64-char prefix followed by "." + an arbitrary-length extension.
        if (fileName.Length > HashLength && fileName[HashLength] != '.')
            return false;

        for (var i = 0; i < HashLength; i++)
        {
            if (!Uri.IsHexDigit(fileName[i]))
                return false;
        }

        // Upper-casing makes names that differ only in hex letter case map to the same hash.
        hash = fileName[..HashLength].ToUpperInvariant();
        return true;
    }

    /// <summary>
    /// Enumerates object files under <paramref name="objectsRoot"/>, parsing the content hash back out
    /// of the file name. Unparseable names and unreadable files are skipped and counted on
    /// <paramref name="unparsed"/>, never deleted: refusing to guess is deliberate, since a misparse
    /// would risk deleting a live object.
    /// </summary>
    internal static List<ObjectFile> Enumerate(string objectsRoot, out int unparsed)
    {
        unparsed = 0;
        List<ObjectFile> found = [];

        if (!Directory.Exists(objectsRoot))
            return found;

        IEnumerable<string> files;
        try
        {
            // Enumeration is lazy, so errors raised while iterating surface in the loop below,
            // outside this catch, and reach the handler in RunOnce.
            files = Directory.EnumerateFiles(objectsRoot, "*", SearchOption.AllDirectories);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unreadable root yields no objects and zero unparsed, so Sweep reports an empty
            // result.
            return found;
        }

        foreach (var path in files)
        {
            if (!TryParseObjectHash(Path.GetFileName(path), out var hash))
            {
                unparsed++;
                continue;
            }

            try
            {
                // Reads LastWriteTimeUtc from the same FileInfo instance that established Length and
                // Exists.
                var fileInfo = new FileInfo(path);
                // A file removed between enumeration and this check is skipped without being
                // counted as unparsed.
                if (!fileInfo.Exists)
                    continue;

                found.Add(new(path, hash, fileInfo.Length, fileInfo.LastWriteTimeUtc));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                unparsed++;
            }
        }

        return found;
    }

    /// <summary>
    /// One full mark-and-sweep pass. Eligibility always requires a modification time at least
    /// <paramref name="grace"/> old.
    /// </summary>
    internal static SweepResult Sweep(
        string objectsRoot,
        IReadOnlySet<string> liveHashes,
        DateTimeOffset nowUtc,
        TimeSpan grace)
    {
        var objects = Enumerate(objectsRoot, out var unparsed);
        if (objects.Count == 0)
            return SweepResult.Empty with { Unparsed = unparsed };

        var plan = Plan(objects, liveHashes, nowUtc, grace);
        var swept = 0;
        long sweptBytes = 0;
        var unremovable = 0;
        // The set removes duplicate parents, so a shard emptied by several deletes is checked only
        // once.
        HashSet<string> touchedDirectories = new(StringComparer.Ordinal);

        foreach (var obj in plan.Sweep)
        {
            try
            {
                LocalTrashStore.DeleteLink(obj.Path, logError: null);
                // Counts and bytes grow only after the delete returns without throwing. A failed
                // delete is counted as unremovable instead.
                swept++;
                sweptBytes += obj.SizeBytes;

                // Remember the parent directory so it can be pruned if the delete left it empty.
                var parent = Path.GetDirectoryName(obj.Path);
                if (!string.IsNullOrEmpty(parent))
                    touchedDirectories.Add(parent);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                unremovable++;
            }
        }

        // Pruning runs after all deletes, so a directory is checked only once every sweep in it
        // has been attempted.
        RemoveEmptyShardDirectories(objectsRoot, touchedDirectories);

        return new(swept, sweptBytes, plan.KeptLive, plan.KeptWithinGrace, unparsed, unremovable);
    }

    /// <summary>
    /// Removes shard directories that this pass emptied, climbing at most two levels and never removing
    /// <paramref name="objectsRoot"/> itself. Plain <c>Directory.Delete</c> (the non-recursive
    /// overload), so a directory that gained a child between the <c>Any()</c> check and the delete call
    /// surfaces an <c>IOException</c> instead of silently removing the whole subtree.
    /// </summary>
    private static void RemoveEmptyShardDirectories(string objectsRoot, IEnumerable<string> directories)
    {
        var rootFull = Path.GetFullPath(objectsRoot);

        foreach (var directory in directories)
        {
            // Objects are sharded two directory levels deep, so climb at most two levels.
            var candidate = directory;
            for (var depth = 0; depth < 2; depth++)
            {
                // Full paths are compared, so a relative or absolute form of the root still stops
                // the climb.
                if (string.IsNullOrEmpty(candidate) || string.Equals(Path.GetFullPath(candidate), rootFull, StringComparison.Ordinal))
                    break;

                try
                {
                    if (Directory.EnumerateFileSystemEntries(candidate).Any())
                        break;

                    Directory.Delete(candidate);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    break;
                }

                // The second pass checks the grandparent. A null parent becomes empty and ends the
                // climb.
                candidate = Path.GetDirectoryName(candidate) ?? string.Empty;
            }
        }
    }

    /// <summary>
    /// Background loop: a cancellation-aware initial delay so a shutting-down agent exits before
    /// sweeping, then one <see cref="RunOnce"/> pass per interval until cancelled.
    /// </summary>
    internal static async Task RunLoopAsync(
        string objectsRoot,
        Func<IReadOnlySet<string>> liveHashes,
        TimeSpan initialDelay,
        TimeSpan interval,
        TimeSpan grace,
        Action<string> log,
        CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(initialDelay, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!cancellationToken.IsCancellationRequested)
        {
            RunOnce(objectsRoot, liveHashes, grace, log, cancellationToken);

            try
            {
                await Task.Delay(interval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// A cycle's ledger read or filesystem enumeration can throw; the object cache is never fatal, so
    /// swallow and report rather than propagate. An exception that is just the agent shutting down
    /// mid-cycle (`ObjectDisposed`/`OperationCanceled`, or the token already cancelled) is not reported
    /// at all.
    /// </summary>
    internal static SweepResult RunOnce(
        string objectsRoot,
        Func<IReadOnlySet<string>> liveHashes,
        TimeSpan grace,
        Action<string> log,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The live set is taken before enumeration. An object written after this snapshot is
            // not in it, but its recent write time keeps it within grace.
            var live = liveHashes();
            var result = Sweep(objectsRoot, live, DateTimeOffset.UtcNow, grace);

            log($"[sync][GC] objects swept={result.Swept} reclaimed={FormatBytes(result.SweptBytes)} " +
                $"kept_live={result.KeptLive} kept_grace={result.KeptWithinGrace} " +
                $"unparsed={result.Unparsed} unremovable={result.Unremovable} live_hashes={live.Count}");

            if (result.Unremovable > 0)
            {
                Telemetry.CaptureNotice(
                    $"object cache sweep could not remove {result.Unremovable} stale object(s); " +
                    $"the local .vellator/objects cache will keep growing on this device",
                    "agent.object-gc",
                    ["object-gc-unremovable"]);
            }

            return result;
        }
        catch (Exception exception)
        {
            // The token check also covers exceptions of other types thrown while the agent is
            // stopping.
            var shuttingDown = cancellationToken.IsCancellationRequested
                || exception is ObjectDisposedException or OperationCanceledException;
            if (shuttingDown)
                return SweepResult.Empty;

            Telemetry.CaptureError(
                "Object cache sweep did not complete; the local .vellator/objects cache will keep " +
                "growing without bound on this device.",
                exception);
            return SweepResult.Empty;
        }
    }

    /// <summary>
    /// Units are powers of 1024. For example, 1536 gives "1.5 KB", 1048576 gives "1 MB", and 1023
    /// gives "1023 B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024L * 1024)
            return bytes < 1024 ? $"{bytes} B" : $"{bytes / 1024d:0.##} KB";
        if (bytes < 1024L * 1024 * 1024)
            return $"{bytes / 1024d / 1024:0.##} MB";
        return $"{bytes / 1024d / 1024 / 1024:0.##} GB";
    }
}
