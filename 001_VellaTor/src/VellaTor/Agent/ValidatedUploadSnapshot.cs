/*
 * Stages a verified copy of an uploaded object under a folder root and hands out snapshots that
 * read it back with per-segment hash checks. Large uploads can be kept in a shared static registry
 * keyed by source, hash and size, so later requests for the same content lease the staged copy
 * instead of building it again. All registry state (retained entries, active paths, sweep times)
 * is guarded by SweepGate. File I/O and caller callbacks run outside that lock, and entries are
 * unregistered under the lock before their files are deleted. ValidatedUploadSnapshotSet collects
 * the snapshots made for one batch and disposes them together.
 */
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Agent;

internal sealed partial class ValidatedUploadSnapshot : IDisposable
{
    private const int SegmentSize = 128 * 1024;
    private const int MaximumSegments = 1_048_576;

    /// <summary>
    /// AsyncLocal keeps each hook scoped to the async flow that set it, so a test's hook does not
    /// fire in other concurrent flows.
    /// </summary>
    private static readonly AsyncLocal<Action<byte[]>?> ScratchCleanupHook = new();
    internal static Action<byte[]>? ScratchCleanupForTesting
    {
        get => ScratchCleanupHook.Value;
        set => ScratchCleanupHook.Value = value;
    }
    private static readonly AsyncLocal<Action<string>?> BeforeClassificationHook = new();
    internal static Action<string>? BeforeClassificationForTesting
    {
        get => BeforeClassificationHook.Value;
        set => BeforeClassificationHook.Value = value;
    }
    private static readonly AsyncLocal<Action<string>?> AfterClassificationHook = new();
    internal static Action<string>? AfterClassificationForTesting
    {
        get => AfterClassificationHook.Value;
        set => AfterClassificationHook.Value = value;
    }
    /// <summary>
    /// These settings are read again on every call, so changes apply to later reuse decisions and
    /// not to entries already retained.
    /// </summary>
    internal static long ReuseMinimumBytes { get; set; } = 8L * 1024 * 1024;
    internal static TimeSpan ReuseIdleLimit { get; set; } = TimeSpan.FromMinutes(20);
    internal static int ReuseCapacity { get; set; } = 4;
    internal static long MaxRetainedBytes { get; set; } = 4L * 1024 * 1024 * 1024;
    internal static Func<string, long> FreeBytesProbe { get; set; } = VolumeFreeSpace.ReadAvailableFreeBytes;
    internal static Func<DateTimeOffset> ReuseClock { get; set; } = () => DateTimeOffset.UtcNow;
    private readonly record struct SourceStamp(
        string FileIdentity,
        long Length,
        DateTime LastWriteUtc,
        long? ChangeTime);
    private static readonly object SweepGate = new();
    /// <summary>
    /// Paths compare case-insensitively on Windows and macOS and ordinally elsewhere, so registry
    /// keys and root lookups follow the platform's usual file-name case rules.
    /// </summary>
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;
    /// <summary>
    /// Maps a full reuse key (source, uppercased hash, size) to its retained copy; a key holds at
    /// most one entry.
    /// </summary>
    private static readonly Dictionary<string, Retained> RetainedByKey =
        new(PathComparer);
    /// <summary>
    /// Paths of staged copies still in use; DeleteRetained removes a path from this set after its
    /// delete attempt, whether or not it succeeded.
    /// </summary>
    private static readonly HashSet<string> ActivePaths = new(PathComparer);
    private static readonly Dictionary<string, DateTimeOffset> LastSweepByRoot = new(PathComparer);
    private const int SweepFailureState_Unreported = 0;
    private const int SweepFailureState_Reported = 1;
    /// <summary>
    /// Changed only through Interlocked.Exchange, so just one thread sees the
    /// Unreported-to-Reported transition.
    /// </summary>
    private static int _sweepFailureReported = SweepFailureState_Unreported;
    /// <summary>
    /// One staged copy that can be leased again. Leases counts the snapshots currently handed out.
    /// Evicted is set once the entry leaves the registry, and no new lease is taken after that.
    /// </summary>
    sealed class Retained(
        string key,
        string sourceKey,
        string folderRoot,
        string relativePath,
        string path,
        long length,
        byte[][] segmentHashes,
        RootedPathIdentity identity,
        string fileIdentity,
        SourceStamp source,
        bool classified,
        string expectedHash,
        bool agentOwnedSource)
    {
        internal string ExpectedHash { get; } = expectedHash;
        internal bool AgentOwnedSource { get; } = agentOwnedSource;
        internal string Key { get; } = key;
        internal string SourceKey { get; } = sourceKey;
        internal string FolderRoot { get; } = folderRoot;
        internal string RelativePath { get; } = relativePath;
        internal string Path { get; } = path;
        internal long Length { get; } = length;
        internal byte[][] SegmentHashes { get; } = segmentHashes;
        internal RootedPathIdentity Identity { get; } = identity;
        internal string FileIdentity { get; } = fileIdentity;
        internal SourceStamp Source { get; } = source;
        internal int Leases;
        internal DateTimeOffset LastUsed;
        internal bool Evicted;
        internal bool Classified { get; } = classified;
    }

    private readonly string _folderRoot;
    private readonly string _relativePath;
    private readonly long _length;
    private readonly byte[][] _segmentHashes;
    private readonly RootedPathIdentity _identity;
    private readonly string _fileIdentity;
    private readonly Retained? _retained;
    private string? _path;
    private bool _discard;

    private ValidatedUploadSnapshot(
        string folderRoot,
        string relativePath,
        string path,
        long length,
        byte[][] segmentHashes,
        RootedPathIdentity identity,
        string fileIdentity,
        Retained? retained = null)
    {
        _folderRoot = folderRoot;
        _relativePath = relativePath;
        _path = path;
        _length = length;
        _segmentHashes = segmentHashes;
        _identity = identity;
        _fileIdentity = fileIdentity;
        _retained = retained;
    }

    private ValidatedUploadSnapshot(Retained retained) : this(
        retained.FolderRoot,
        retained.RelativePath,
        retained.Path,
        retained.Length,
        retained.SegmentHashes,
        retained.Identity,
        retained.FileIdentity,
        retained)
    {
    }

    /// <summary>
    /// A null path marks the snapshot as disposed, so every use of Path after disposal throws
    /// ObjectDisposedException.
    /// </summary>
    internal string Path => _path ?? throw new ObjectDisposedException(nameof(ValidatedUploadSnapshot));
    internal long Length => _length;

    internal static ValidatedUploadSnapshot Create(
        string folderRoot,
        string objectPath,
        string expectedHash,
        long expectedSize,
        bool classifyProfilePayload = true,
        CancellationToken cancellationToken = default)
        => CreateCore(
            folderRoot, objectPath, expectedHash, expectedSize,
            classifyProfilePayload, cancellationToken, out _);

    internal Stream OpenRead()
    {
        // Reading Path only to throw if the snapshot has already been disposed.
        _ = Path;
        FileStream stream;
        try
        {
            // The file is reopened through the rooted identity captured when it was staged, so a
            // replaced path or root fails here and does not read something else.
            stream = RootedInboundMutation.OpenExistingFile(_folderRoot, _relativePath, _identity);
        }
        catch
        {
            // A staged copy that can no longer be opened is dropped from the registry so no later
            // request leases it.
            ForgetRetained();
            throw;
        }

        try
        {
            // Checking file identity and length here catches a file that was swapped or truncated
            // between staging and transmission.
            if (RootedInboundMutation.OpenFileIdentity(stream) != _fileIdentity ||
                stream.Length != _length)
            {
                throw new IOException("Queued upload snapshot length changed before transmission.");
            }

            // Each 128 KiB segment is checked against its stored hash during reading. Only
            // retained copies pass ForgetRetained, so a hash mismatch also takes them out of the
            // registry.
            return new SegmentVerifiedReadStream(
                stream, _length, _segmentHashes, SegmentSize, _retained is null ? null : ForgetRetained);
        }
        catch
        {
            stream.Dispose();
            ForgetRetained();
            throw;
        }
    }

    internal void Discard() => _discard = true;

    // Uploads below ReuseMinimumBytes get a plain snapshot; larger ones may be retained and
    // leased again while both the source and the staged copy are unchanged.
    internal static ValidatedUploadSnapshot CreateReusable(
        string folderRoot,
        string objectPath,
        string expectedHash,
        long expectedSize,
        bool classifyProfilePayload = true,
        CancellationToken cancellationToken = default,
        bool requireUnchangedSource = true)
    {
        // Below the threshold (8 MiB by default) the cost of staging is small, so no registry
        // entry is made.
        if (expectedSize < ReuseMinimumBytes)
        {
            return Create(folderRoot, objectPath, expectedHash, expectedSize,
                classifyProfilePayload, cancellationToken);
        }
        cancellationToken.ThrowIfCancellationRequested();
        // The newline separates root and object path; SourcePathOf depends on this layout. For
        // root "/r", object "a/b", hash "ab" and size 9000000, the key is "/r\na/b\nAB\n9000000".
        var sourceKey = $"{folderRoot}\n{objectPath}";
        var key = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{sourceKey}\n{expectedHash.ToUpperInvariant()}\n{expectedSize}");
        var expired = new List<Retained>();
        Retained? reuse = null;
        lock (SweepGate)
        {
            // Expired idle entries are unregistered under the lock and deleted later, once the
            // lock is released.
            CollectIdle(expired);
            // An entry staged without classification only serves callers that also skip
            // classification; a classified entry serves both.
            if (RetainedByKey.TryGetValue(key, out var candidate) &&
                (candidate.Classified || !classifyProfilePayload))
            {
                reuse = candidate;
                // The lease is taken under the lock so no sweep or eviction can delete the file
                // between lookup and use.
                reuse.Leases++;
                reuse.LastUsed = ReuseClock();
            }
        }
        DeleteRetained(expired);
        if (reuse is not null)
        {
            // The change check opens files, so it runs outside the lock while the lease keeps the
            // entry alive.
            if (IsUnchanged(reuse, requireUnchangedSource))
            {
                return new ValidatedUploadSnapshot(reuse);
            }
            // The retained copy is no longer trusted: drop it, and delete it if no other lease holds it.
            bool lastHolder;
            lock (SweepGate)
            {
                reuse.Leases--;
                Unregister(reuse);
                // When other leases remain, the entry stays out of the registry but its file is
                // left for them to finish reading.
                lastHolder = reuse.Leases == 0;
            }
            if (lastHolder)
            {
                DeleteRetained([reuse]);
            }
        }
        var snapshot = CreateCore(
            folderRoot, objectPath, expectedHash, expectedSize,
            classifyProfilePayload, cancellationToken, out var sourceStamp);
        var retained = new Retained(
            key, sourceKey, folderRoot, snapshot._relativePath, snapshot.Path,
            snapshot._length, snapshot._segmentHashes, snapshot._identity,
            snapshot._fileIdentity, sourceStamp, classifyProfilePayload, expectedHash,
            !requireUnchangedSource)
        {
            Leases = 1,
            LastUsed = ReuseClock(),
        };
        // Ceiling computed before the lock: real disk I/O must never hold SweepGate.
        var freeBytes = FreeBytesProbe(folderRoot);
        // Negative free space counts as zero. Example: with 20 GiB free the ceiling is 2 GiB, the
        // smaller of the 4 GiB cap and 2 GiB, so a 3 GiB upload is not retained.
        var totalCeiling = Math.Min(MaxRetainedBytes, Math.Max(0L, freeBytes) / 10);
        var retain = expectedSize <= totalCeiling;
        var displaced = new List<Retained>();
        lock (SweepGate)
        {
            // Any earlier copy of the same source, for example one with a different hash or size,
            // is replaced so a source has at most one retained copy.
            foreach (var entry in RetainedByKey.Values.Where(r => PathComparer.Equals(r.SourceKey, sourceKey)).ToList())
            {
                Unregister(entry);
                displaced.Add(entry);
            }
            // Evict idle entries until both the count and the byte ceiling hold; if nothing is
            // idle, the snapshot is returned without being retained.
            while (retain &&
                (RetainedByKey.Count >= ReuseCapacity ||
                 RetainedByKey.Values.Sum(r => r.Length) + expectedSize > totalCeiling))
            {
                // The least recently used idle entry goes first; leased entries are never chosen.
                var idle = RetainedByKey.Values
                    .Where(r => r.Leases == 0)
                    .MinBy(r => r.LastUsed);
                if (idle is null)
                {
                    break;
                }
                Unregister(idle);
                displaced.Add(idle);
            }
            // The count and byte limits are rechecked because the loop stops early when no entry is idle.
            retain = retain && RetainedByKey.Count < ReuseCapacity &&
                RetainedByKey.Values.Sum(r => r.Length) + expectedSize <= totalCeiling;
            if (retain)
            {
                // The registry takes over the lease of 1 that the caller now holds.
                RetainedByKey[key] = retained;
            }
        }
        // Displaced entries that still have leases are only unregistered here, and their files
        // stay in place.
        DeleteRetained(displaced.Where(r => r.Leases == 0));
        if (!retain)
        {
            // The caller gets a plain snapshot with no registry entry behind it.
            return snapshot;
        }
        return new ValidatedUploadSnapshot(retained);
    }

    internal static bool HasRetained
    {
        get
        {
            lock (SweepGate)
            {
                return RetainedByKey.Count > 0;
            }
        }
    }

    internal static int ReapRetained(
        Func<string, string, bool> isQueued,
        string? onlyUnderRoot = null,
        DateTimeOffset? now = null)
    {
        var doomed = new List<Retained>();
        var candidates = new List<Retained>();
        lock (SweepGate)
        {
            // Entries whose last use is older than ReuseIdleLimit (20 minutes by default) and that
            // have no lease are reaped without further checks.
            var cutoff = (now ?? ReuseClock()) - ReuseIdleLimit;
            bool InScope(Retained r) => onlyUnderRoot is null ||
                PathComparer.Equals(r.FolderRoot, onlyUnderRoot);
            foreach (var idle in RetainedByKey.Values
                .Where(r => r.Leases == 0 && r.LastUsed < cutoff && InScope(r))
                .ToList())
            {
                Unregister(idle);
                doomed.Add(idle);
            }
            // The remaining idle entries are only candidates; whether they are still needed is
            // decided after the lock is released.
            candidates = RetainedByKey.Values.Where(r => r.Leases == 0 && InScope(r)).ToList();
        }
        // The queue callback and file probes run outside SweepGate.
        var terminal = candidates
            .Where(idle => idle.AgentOwnedSource
                ? !File.Exists(SourcePathOf(idle))
                : (isQueued is not null && !isQueued(SourcePathOf(idle), idle.ExpectedHash)))
            .ToList();
        lock (SweepGate)
        {
            // The lease and eviction state is checked again because another thread may have leased
            // or removed the entry while the lock was released.
            foreach (var idle in terminal.Where(r => r.Leases == 0 && !r.Evicted))
            {
                Unregister(idle);
                doomed.Add(idle);
            }
        }
        DeleteRetained(doomed);
        // Counts every entry unregistered by this call, including any whose file delete failed
        // quietly.
        return doomed.Count;
    }

    internal static void ForgetRetainedForTesting(string folderRoot)
    {
        List<Retained> expired;
        lock (SweepGate)
        {
            expired = [.. RetainedByKey.Values.Where(r => PathComparer.Equals(r.FolderRoot, folderRoot))];
            foreach (var retained in expired)
            {
                Unregister(retained);
            }
        }
        // Entries that still hold leases lose their registry slot but keep their files.
        DeleteRetained(expired.Where(r => r.Leases == 0));
    }

    private void ForgetRetained()
    {
        if (_retained is null)
        {
            return;
        }
        lock (SweepGate)
        {
            // Only the registry slot is removed; the staged file stays because this snapshot may
            // still be reading it.
            Unregister(_retained);
        }
    }

    private static bool IsUnchanged(Retained retained, bool requireUnchangedSource)
    {
        try
        {
            // For agent-owned sources this step is skipped, so only the staged copy itself is
            // checked.
            if (requireUnchangedSource)
            {
                using var source = RootedInboundMutation.OpenExistingFile(
                    retained.FolderRoot,
                    System.IO.Path.GetRelativePath(retained.FolderRoot, SourcePathOf(retained)));
                // The record struct compares identity, length, last write time and change time. A
                // difference in any one of them, including a change time that becomes unavailable,
                // counts as a change.
                if (CaptureSourceStamp(source) != retained.Source)
                {
                    return false;
                }
            }
            using var snapshot = RootedInboundMutation.OpenExistingFile(
                retained.FolderRoot,
                retained.RelativePath,
                retained.Identity);
            return RootedInboundMutation.OpenFileIdentity(snapshot) == retained.FileIdentity &&
                snapshot.Length == retained.Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    private static string SourcePathOf(Retained retained)
    {
        // Cuts the root plus the one newline separator from the source key. For key "/r\na/b" and
        // root "/r" this gives "a/b".
        var sourceRelative = retained.SourceKey[(retained.FolderRoot.Length + 1)..];
        return sourceRelative;
    }

    private static SourceStamp CaptureSourceStamp(FileStream source)
        => new(
            RootedInboundMutation.OpenFileIdentity(source),
            source.Length,
            File.GetLastWriteTimeUtc(source.SafeFileHandle),
            RootedInboundMutation.TryReadChangeTime(source));

    private static void Unregister(Retained retained)
    {
        // Evicted is set even when the dictionary entry is gone already, so later checks treat
        // this instance as out of the registry.
        retained.Evicted = true;
        // The entry is removed only when the key still maps to this same instance, so removing a
        // stale entry never drops a newer one under the same key.
        if (RetainedByKey.TryGetValue(retained.Key, out var current) && ReferenceEquals(current, retained))
        {
            RetainedByKey.Remove(retained.Key);
        }
    }

    /// <summary>
    /// The caller must hold SweepGate; this method only unregisters and leaves deleting to
    /// DeleteRetained.
    /// </summary>
    private static void CollectIdle(List<Retained> expired)
    {
        var cutoff = ReuseClock() - ReuseIdleLimit;
        foreach (var idle in RetainedByKey.Values
            .Where(r => r.Leases == 0 && r.LastUsed < cutoff)
            .ToList())
        {
            Unregister(idle);
            expired.Add(idle);
        }
    }

    private static void DeleteRetained(IEnumerable<Retained> retained)
    {
        foreach (var item in retained)
        {
            try
            {
                // Deleting through the root identity only removes the file while it still sits
                // under the same root.
                RootedInboundMutation.DeleteStagedFile(item.FolderRoot, item.RelativePath, item.Identity.RootIdentity);
            }
            // A vanished or already-renamed file is the desired end state.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
            finally
            {
                lock (SweepGate)
                {
                    ActivePaths.Remove(item.Path);
                }
            }
        }
    }

    /// <summary>
    /// With reuseAgentOwnedSource set, the copy may be retained without checking the source again;
    /// AgentOwnedSource then makes reaping depend on whether the source file exists.
    /// </summary>
    internal static ValidatedUploadSnapshot? TryCreate(
        string folderRoot,
        string objectPath,
        string expectedHash,
        long expectedSize,
        bool classifyProfilePayload = true,
        CancellationToken cancellationToken = default,
        bool reuseAgentOwnedSource = false)
    {
        try
        {
            return reuseAgentOwnedSource
                ? CreateReusable(folderRoot, objectPath, expectedHash, expectedSize,
                    classifyProfilePayload, cancellationToken, requireUnchangedSource: false)
                : Create(folderRoot, objectPath, expectedHash, expectedSize,
                    classifyProfilePayload, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // One unreadable or changed object must not fail the whole batch.
            return null;
        }
    }

    /// <summary>
    /// Sweeps stale staging copies under <c>folderRoot</c> at most once per hour, removing those
    /// older than 24 hours.
    /// </summary>
    private static void SweepStaleIfDue(string folderRoot)
    {
        var now = DateTimeOffset.UtcNow;
        lock (SweepGate)
        {
            // The timestamp is written before the sweep runs, so concurrent callers for the same
            // root skip it and are not blocked while it deletes files.
            if (LastSweepByRoot.TryGetValue(folderRoot, out var last) && now - last < TimeSpan.FromHours(1))
            {
                return;
            }
            LastSweepByRoot[folderRoot] = now;
        }
        SweepOlderThan(folderRoot, now, TimeSpan.FromHours(24));
    }

    /// <summary>
    /// Startup sweep: removes every staging copy under the root regardless of age.
    /// </summary>
    internal static int SweepOrphansAtStartup(string folderRoot)
        => SweepOlderThan(folderRoot, DateTimeOffset.UtcNow, TimeSpan.Zero);

    /// <summary>
    /// Puts the flag back to Unreported so the next sweep failure is reported again.
    /// </summary>
    internal static void ResetSweepReportedForTesting()
        => Interlocked.Exchange(ref _sweepFailureReported, SweepFailureState_Unreported);

    // Reported once until reset: one console line and one telemetry notice.
    private static void ReportSweepFailure(int count)
    {
        // Exchange returns the earlier state, so only the first caller after a reset goes on to
        // report.
        if (Interlocked.Exchange(ref _sweepFailureReported, SweepFailureState_Reported)
            != SweepFailureState_Unreported)
        {
            return;
        }
        Console.WriteLine(
            $"[sync][UPLOAD-SNAPSHOT] Orphaned upload snapshots could not be cleaned up; files={count}");
        Telemetry.CaptureNotice(
            $"Orphaned upload snapshots under {RootedInboundMutation.PayloadDirectory}/{RootedInboundMutation.UploadSnapshotDirectory} could not be deleted ({count} file(s) in one sweep).",
            "agent-sync",
            "sync-upload-snapshot-sweep-failed");
    }
}

/// <summary>
/// Owns the snapshots created for one batch and disposes them together.
/// </summary>
internal sealed class ValidatedUploadSnapshotSet : IDisposable
{
    /// <summary>
    /// Holds only snapshots that were actually created; failed objects return null and are not
    /// added.
    /// </summary>
    private readonly List<ValidatedUploadSnapshot> _snapshots = [];

    internal ValidatedUploadSnapshot? TryCreate(
        string folderRoot,
        string objectPath,
        string expectedHash,
        long expectedSize,
        bool classifyProfilePayload = true,
        CancellationToken cancellationToken = default,
        bool reuseAgentOwnedSource = false)
    {
        var snapshot = ValidatedUploadSnapshot.TryCreate(
            folderRoot, objectPath, expectedHash, expectedSize, classifyProfilePayload, cancellationToken,
            reuseAgentOwnedSource);
        if (snapshot is not null)
        {
            _snapshots.Add(snapshot);
        }
        return snapshot;
    }

    public void Dispose()
    {
        // Each snapshot decides on its own what disposal does with its staged copy; the set only
        // makes sure every one is disposed.
        foreach (var snapshot in _snapshots)
        {
            snapshot.Dispose();
        }
        // Clearing the list makes a second Dispose call a no-op.
        _snapshots.Clear();
    }

}
