using System.Buffers.Binary;
using System.Data.Common;
using System.Text;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;

namespace VellaTor.SyncClient.Agent.Sync;

/// <summary>
/// The fail-closed edge between an encrypted relay store and a plaintext
/// local root.
///
/// Whatever the destination already holds is the baseline — the files are
/// ordinary plaintext and they carry there already. The relay's first
/// COMPLETE manifest is the authority: the plaintext hashes of everything
/// that is live in the encrypted store become the boundary, and from that
/// moment the relay's plaintext may enter only by matching a boundary
/// member. The boundary file persists, so the decision survives restarts;
/// an upgraded client that has never seen the manifest seeds it from the
/// local state.db instead, because that is where the plaintexts already
/// live. If it cannot be read at all, fail closed.
/// </summary>
internal static class E2ePlaintextBoundary
{
    internal const string FileName = "e2e-plaintext-boundary";
    private const string Header = "tbpb1";

    /// <summary>
    /// The terminator line written once the boundary covers a complete
    /// manifest. A boundary whose admitted hashes carry the line is sealed;
    /// a boundary without it is still gathering and refuses everything, so
    /// a crash between the first admitted hashes and the terminator can
    /// never leave a mixed-source root that looks trustworthy.
    /// </summary>
    private const string SealedLine = "sealed";

    /// <summary>
    /// Guards Boundaries, the configured path and source, and every read or write of a Boundary's
    /// fields.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Boundary> Boundaries =
        new(StringComparer.Ordinal);
    private static string? _configuredPath;
    private static Func<IEnumerable<string>>? _localSyncedHashes;

    private static int _failClosedNoticeCount;

    /// <summary>How many fail-closed notices this process has reported.</summary>
    internal static int FailClosedNoticeCount => Volatile.Read(ref _failClosedNoticeCount);

    /// <summary>
    /// The epoch an unlatched folder reports. Epochs themselves come from
    /// one process-global counter, because a latch's connection epoch is
    /// process-global as well: a counter that restarted with every folder's
    /// latch could hand two coordinators of one folder the same epoch.
    /// </summary>
    internal const long UnlatchedEpoch = 0;

    /// <summary>
    /// The next connection epoch. Monotonic across the whole process, which
    /// is what makes "same epoch, same verdict" a safe lookup key. It can
    /// only wrap after more than 9.2e18 connections, a lifetime the agent
    /// does not have.
    /// </summary>
    private static long _epochCounter;

    /// <summary>
    /// Interlocked keeps epochs unique across threads. The first value is 1, so a real epoch never
    /// equals UnlatchedEpoch.
    /// </summary>
    private static long NextEpoch() => Interlocked.Increment(ref _epochCounter);

    /// <summary>
    /// 0/1 flags flipped by Interlocked.Exchange so each notice is captured at most once per
    /// process.
    /// </summary>
    private static int _persistFailureReported;
    private static int _loadFailureReported;
    private static int _localSeedFailureReported;

    internal static string PathFor(string folderRoot) =>
        Path.Combine(
            SyncPathSafety.ResolveServiceDirectoryPath(folderRoot),
            "state",
            FileName);

    /// <summary>Point the boundary at a folder root and give it a way to
    /// read this folder's own synced hashes, so a boundary can be built for
    /// an upgraded client from the plaintexts it already
    /// materialized.</summary>
    public static void Configure(
        string folderRoot,
        string folderId,
        Func<IEnumerable<string>> localSyncedHashes)
    {
        ArgumentNullException.ThrowIfNull(localSyncedHashes);
        // A blank root, blank id or "default-folder" leaves the previous configuration in place.
        if (string.IsNullOrWhiteSpace(folderRoot) || !IsRealFolder(folderId))
        {
            return;
        }

        lock (Gate)
        {
            // Stored as a full path so SeedFromLocal can compare it ordinally with GetOrBegin's
            // path.
            _configuredPath = Path.GetFullPath(PathFor(folderRoot));
            _localSyncedHashes = localSyncedHashes;
        }
    }

    /// <summary>True while the folder is E2E and its boundary has not sealed
    /// yet — the coordinator's cue to request a complete manifest.</summary>
    public static bool NeedsFullManifest(string folderId, string folderRoot)
    {
        if (!IsLatched(folderId, folderRoot))
        {
            return false;
        }

        lock (Gate)
        {
            var boundary = GetOrBegin(folderId.Trim(), folderRoot);
            // A sealed boundary loaded from disk still asks for one complete manifest per process.
            // A fail-closed boundary reports sealed without that pending flag, so it requests
            // none.
            return !boundary.Sealed || boundary.StartupManifestPending;
        }
    }

    /// <summary>
    /// The connection epoch the boundary currently holds for this folder: 0
    /// before any latch.
    /// </summary>
    public static long VerdictEpoch(string folderId, string folderRoot)
    {
        if (!IsLatched(folderId, folderRoot))
        {
            return UnlatchedEpoch;
        }

        lock (Gate)
        {
            return GetOrBegin(folderId.Trim(), folderRoot).Epoch;
        }
    }

    /// <summary>True once the boundary covers a complete manifest.</summary>
    public static bool IsSealed(string folderId, string folderRoot)
    {
        if (!IsLatched(folderId, folderRoot))
        {
            return false;
        }

        lock (Gate)
        {
            return GetOrBegin(folderId.Trim(), folderRoot).Sealed;
        }
    }

    /// <summary>
    /// Feed one manifest batch's hashes into the gather buffer. Only a
    /// COMPLETE manifest (the relay's full, cursorless listing) may seal
    /// the boundary: a since_version diff lists changed paths, and
    /// admitting those as the boundary would quarantine an unchanged
    /// plaintext another peer was newer on. Incomplete pages gather
    /// without sealing. Idempotent and no-op for unlatched folders.
    /// </summary>
    public static void ObserveBatch(
        string folderId,
        string folderRoot,
        IEnumerable<string> hashes,
        bool fullManifest)
    {
        ArgumentNullException.ThrowIfNull(hashes);
        if (!IsLatched(folderId, folderRoot))
        {
            return;
        }

        lock (Gate)
        {
            var path = Path.GetFullPath(PathFor(folderRoot));
            var boundary = GetOrBegin(folderId.Trim(), folderRoot);
            // A complete manifest satisfies the pass still pending since
            // startup.
            if (fullManifest)
            {
                // This is cleared before the sealed/unavailable early return, so a complete
                // manifest satisfies the startup pass even when it cannot change the boundary.
                boundary.StartupManifestPending = false;
            }

            // A sealed boundary never grows from later batches.
            if (boundary.Sealed || boundary.Unavailable)
            {
                return;
            }

            foreach (var hash in hashes)
            {
                // Malformed hashes are dropped.
                if (ContentKey.TryParse(hash, out var key))
                {
                    boundary.Hashes.Add(key);
                }
            }

            if (!fullManifest)
            {
                return;
            }

            // Sealing mints a fresh epoch, so verdicts cached under the gathering epoch are
            // discarded. If persisting fails, the seal still holds in memory for this process.
            boundary.Sealed = true;
            boundary.Epoch = NextEpoch();
            Persist(path, boundary);
            Console.WriteLine(
                $"[sync][E2E] plaintext boundary sealed folder={boundary.FolderId} " +
                $"known_contents={boundary.Hashes.Count}");
        }
    }

    /// <summary>Classify one incoming manifest content (plaintext) hash.
    /// Unlatched folders always admit. Admitted remote-only content joins
    /// the boundary in the same call while it is still gathering, so the
    /// boundary never holds back what this client already materialized
    /// onto disk this cycle.</summary>
    public static PlaintextAdmission Admit(
        string folderId, string folderRoot, string plaintextHash) =>
        Admit(folderId, folderRoot, plaintextHash, out _);

    /// <summary>
    /// As <see cref="Admit(string, string, string)"/>, additionally
    /// reporting the connection epoch the verdict was computed under.
    /// The coordinator stamps its remote-classification cache with
    /// that epoch so a verdict outlives exactly its boundary: growing
    /// the pending gather set admits content the earlier verdict had
    /// refused, and keeping that verdict would wedge a file that
    /// already holds the right bytes.
    /// </summary>
    public static PlaintextAdmission Admit(
        string folderId,
        string folderRoot,
        string plaintextHash,
        out long epoch)
    {
        epoch = UnlatchedEpoch;
        if (!IsLatched(folderId, folderRoot))
        {
            return PlaintextAdmission.Unlatched;
        }

        // Parsing happens outside the lock. Only set access needs Gate.
        var key = ContentKey.TryParse(plaintextHash, out var parsedKey);
        lock (Gate)
        {
            var boundary = GetOrBegin(folderId.Trim(), folderRoot);
            epoch = boundary.Epoch;
            // While gathering, every hash is admitted and joins the set. Unparseable hashes are
            // admitted but not recorded.
            if (!boundary.Sealed)
            {
                if (key)
                {
                    boundary.Hashes.Add(parsedKey);
                }

                return PlaintextAdmission.AdmittedBeforeSeal;
            }

            // Once sealed, an unparseable hash can never match and is refused.
            return key && boundary.Hashes.Contains(parsedKey)
                ? PlaintextAdmission.AdmittedMember
                : PlaintextAdmission.Refused;
        }
    }

    /// <summary>Plaintext hashes of the live materializable records in a
    /// manifest (shortfall rule applies — deleted-after-created is not
    /// live; service files and place markers do not count, nor do paths
    /// the caller excludes locally).</summary>
    internal static IEnumerable<string> SeedHashes(
        IEnumerable<ServerFileRecord> records,
        Func<string, bool>? isLocallyExcluded = null)
    {
        return ManifestShortfall.LatestPerPath(
                records,
                r => r.RelativePath,
                r => r.Version)
            .Where(IsMaterializableContent)
            .Where(r => isLocallyExcluded?.Invoke(r.RelativePath) != true)
            .Select(r => r.LogicalContentHash ?? r.ContentHash);
    }

    /// <summary>The wire hash and plaintext hash of a materializable record,
    /// joined by '|'; null when the record is not materializable or has no
    /// wire hash.</summary>
    internal static string? HoldContentHash(ServerFileRecord record)
    {
        if (!IsMaterializableContent(record)
            || string.IsNullOrWhiteSpace(record.WireContentHash))
        {
            return null;
        }

        // A record with wire hash W and plaintext hash P yields "W|P".
        return record.WireContentHash + "|" + (record.LogicalContentHash ?? record.ContentHash);
    }

    private static bool IsMaterializableContent(ServerFileRecord record) =>
        !record.IsDeleted
        && record.Operation != FileOperation.Delete
        && string.IsNullOrEmpty(record.RenamedToRelativePath)
        && !string.IsNullOrWhiteSpace(record.RelativePath)
        && !IsServiceOrMarkerPath(record.RelativePath);

    private static bool IsServiceOrMarkerPath(string relativePath)
    {
        // "\.vellator\x" and "/.vellator/x" both normalize to ".vellator/x".
        var normalized = relativePath.Replace('\\', '/').TrimStart('/');
        return SyncPathSafety.IsServiceRelativePath(normalized)
            || normalized.StartsWith(".vellator/", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals(".vellator.dir", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith("/.vellator.dir", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRealFolder(string folderId) =>
        !string.IsNullOrWhiteSpace(folderId)
        && !string.Equals(folderId.Trim(), "default-folder", StringComparison.Ordinal);

    private static bool IsLatched(string folderId, string folderRoot) =>
        IsRealFolder(folderId)
        && !string.IsNullOrWhiteSpace(folderRoot)
        && E2ePolicyState.IsLatched(folderId, folderRoot);

    private static Boundary GetOrBegin(string folderId, string folderRoot)
    {
        // The cache is keyed by full file path, so a changed folder id at the same root replaces
        // the entry. A fail-closed entry is reused only until its retry tick.
        var path = Path.GetFullPath(PathFor(folderRoot));
        // A cached current-id boundary stands, unless it failed closed and
        // its retry time has come.
        if (Boundaries.TryGetValue(path, out var existing)
            && string.Equals(existing.FolderId, folderId, StringComparison.Ordinal)
            && (!existing.Unavailable || Environment.TickCount64 < existing.RetryAtTick))
        {
            return existing;
        }

        // An unreadable file fails closed instead of reseeding. A file stamped with another folder
        // id counts as absent, so the current id reseeds from local state rather than inheriting
        // that file's hashes and seal.
        var boundary = Load(path, folderId, out var loaded) switch
        {
            LoadOutcome.Loaded => loaded!,
            // A real, current-id boundary file is there but will not read
            // (truncated, permissions, disk fault). An unreadable file must
            // not be mistaken for an absent one: reseeding could re-seal
            // the very plaintext the file was in the middle of writing.
            // Fail closed until the next cycle can read it.
            LoadOutcome.Unloadable => ReportFailClosed(
                folderId,
                ref _loadFailureReported,
                "its plaintext boundary file exists but could not be read",
                "e2e-plaintext-boundary-load-failed"),
            _ => SeedFromLocal(path, folderId),
        };
        // A retry that fails again — or a reseed that hits a transient
        // state.db fault — must not renew the epoch: mint only for a
        // boundary that did not already know it could not read the folder.
        if (existing is not null
            && existing.Unavailable
            && boundary.Unavailable
            && string.Equals(existing.FolderId, folderId, StringComparison.Ordinal))
        {
            boundary.Epoch = existing.Epoch;
        }

        Boundaries[path] = boundary;
        return boundary;
    }

    /// <summary>Build a boundary from this folder's own synced hashes.
    /// Without a configured source for this path the boundary starts
    /// empty; a source that cannot be read fails closed.</summary>
    private static Boundary SeedFromLocal(string path, string folderId)
    {
        var boundary = new Boundary(folderId);
        // Only the root passed to the latest Configure call seeds from local hashes. Any other
        // root starts with an empty, unsealed boundary.
        if (!string.Equals(path, _configuredPath, StringComparison.Ordinal)
            || _localSyncedHashes is not { } localSyncedHashes)
        {
            return boundary;
        }

        try
        {
            // The source is enumerated inside the try, so faults raised while iterating also fail
            // closed. Other exception types propagate out of GetOrBegin.
            foreach (var hash in localSyncedHashes())
            {
                if (ContentKey.TryParse(hash, out var key))
                {
                    boundary.Hashes.Add(key);
                }
            }
        }
        catch (Exception ex) when (
            ex is DbException or IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            return ReportFailClosed(
                folderId,
                ref _localSeedFailureReported,
                $"its local synced hashes could not be read ({ex.GetType().Name})",
                "e2e-plaintext-boundary-local-seed-failed");
        }

        return boundary;
    }

    private static Boundary ReportFailClosed(
        string folderId,
        ref int reported,
        string cause,
        string fingerprint)
    {
        Console.WriteLine(
            $"[sync][E2E] plaintext boundary unavailable folder={folderId}: " +
            $"{cause}; plaintext refused");
        // The console line repeats on every failure. Telemetry and the notice count fire only the
        // first time per cause in this process.
        if (Interlocked.Exchange(ref reported, 1) == 0)
        {
            Interlocked.Increment(ref _failClosedNoticeCount);
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                $"Folder {folderId} is end-to-end encrypted but {cause}; " +
                "unencrypted downloads are refused until it can be read, " +
                "and it is not re-sealed from the relay.",
                "agent-sync",
                fingerprint);
        }

        return Boundary.FailClosed(folderId);
    }

    private static LoadOutcome Load(string path, string folderId, out Boundary? boundary)
    {
        boundary = null;
        // A file that is present but will not read is unloadable, never
        // absent.
        if (!FolderSessionPathSafety.TryReadTextFile(path, out var contents))
        {
            // A failed read on a present path is unloadable. Only a path with nothing there at all
            // is absent.
            return IsPresent(path) ? LoadOutcome.Unloadable : LoadOutcome.Absent;
        }

        using var reader = new StringReader(contents);
        // The split is limited to two parts and trims entries. "tbpb1 f1\r" yields ["tbpb1",
        // "f1"], and a header with no id yields one part, which is unloadable.
        var firstLine = reader.ReadLine()?.Split(' ', 2, StringSplitOptions.TrimEntries);
        // A foreign or pre-tbpb1 layout is an unreadable boundary from this
        // client's point of view: never a reason to silently re-seal local
        // plaintext as the new truth.
        if (firstLine is not { Length: 2 } || firstLine[0] != Header)
        {
            return LoadOutcome.Unloadable;
        }

        // A boundary another folder id left behind is treated as absent, so
        // the new id re-seeds instead of inheriting its hashes and seal.
        if (!string.Equals(firstLine[1], folderId, StringComparison.Ordinal))
        {
            return LoadOutcome.Absent;
        }

        var loaded = new Boundary(folderId);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            // The terminator is recognised on any line. Lines that are neither the terminator nor
            // a 64-hex hash are skipped.
            if (string.Equals(line.Trim(), SealedLine, StringComparison.Ordinal))
            {
                loaded.Sealed = true;
            }
            else if (ContentKey.TryParse(line, out var key))
            {
                loaded.Hashes.Add(key);
            }
        }

        // Without the terminator the gather may have stopped mid-manifest,
        // and the unsealed state must poison nothing.
        if (!loaded.Sealed)
        {
            return LoadOutcome.Unloadable;
        }

        // A boundary read back from disk must see one complete manifest this process before
        // NeedsFullManifest reports false.
        loaded.StartupManifestPending = true;
        boundary = loaded;
        return LoadOutcome.Loaded;
    }

    /// <summary>Whether a boundary file's header names this folder (false on
    /// any shape the reader would not load).</summary>
    internal static bool FileNamesFolder(string path, string folderId)
    {
        if (!FolderSessionPathSafety.TryReadTextFile(path, out var contents))
        {
            return false;
        }

        // Only the header line is checked. TrimEntries drops a trailing '\r' from CRLF files.
        var newline = contents.IndexOf('\n');
        var firstLine = (newline < 0 ? contents : contents[..newline])
            .Split(' ', 2, StringSplitOptions.TrimEntries);
        if (firstLine is not { Length: 2 } || firstLine[0] != Header)
        {
            return false;
        }

        return string.Equals(firstLine[1], folderId, StringComparison.Ordinal);
    }

    internal static bool IsPresent(string path)
    {
        var directory = Path.GetDirectoryName(path);
        // A directory at the path, or a dataless placeholder for the file or its directory, counts
        // as present. A read failure there is therefore unloadable, not absent.
        return File.Exists(path)
            || Directory.Exists(path)
            || MacFileMaterialization.IsDataless(path)
            || (directory is not null && MacFileMaterialization.IsDataless(directory));
    }

    private static void Persist(string path, Boundary boundary)
    {
        // 64 hex chars plus a newline per hash, and 32 for the header. For 1000 hashes that is
        // 65,032 chars.
        var builder = new StringBuilder(32 + (boundary.Hashes.Count * 65));
        builder.Append(Header).Append(' ').Append(boundary.FolderId).Append('\n');
        foreach (var key in boundary.Hashes)
        {
            // Written as uppercase hex. TryParse accepts either case.
            builder.Append(key).Append('\n');
        }

        // The terminator goes last, so a file cut short before it loads as unloadable.
        builder.Append(SealedLine).Append('\n');
        // The notice is sent on the first persist failure only. After later failures, nothing is
        // reported.
        if (FolderSessionPathSafety.TryWriteAtomicFile(path, builder.ToString())
            || Interlocked.Exchange(ref _persistFailureReported, 1) != 0)
        {
            return;
        }

        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
            $"Folder {boundary.FolderId} is end-to-end encrypted but its plaintext " +
            "boundary could not be persisted; it holds for this process and is " +
            "re-seeded from the relay's manifest after a restart.",
            "agent-sync",
            "e2e-plaintext-boundary-persist-failed");
    }

    internal static void ResetForTests()
    {
        lock (Gate)
        {
            Boundaries.Clear();
            _configuredPath = null;
            _localSyncedHashes = null;
        }

        Interlocked.Exchange(ref _persistFailureReported, 0);
        Interlocked.Exchange(ref _loadFailureReported, 0);
        Interlocked.Exchange(ref _localSeedFailureReported, 0);
        // The epoch counter and notice count are not reset.
        UnavailableRetryInterval = TimeSpan.FromSeconds(30);
    }

    private enum LoadOutcome
    {
        Absent,
        Loaded,
        Unloadable,
    }

    internal static TimeSpan UnavailableRetryInterval { get; set; } =
        TimeSpan.FromSeconds(30);

    private sealed class Boundary
    {
        public Boundary(string folderId)
        {
            FolderId = folderId;
            Hashes = new HashSet<ContentKey>();
            Epoch = NextEpoch();
        }

        public string FolderId { get; }

        public HashSet<ContentKey> Hashes { get; }

        public bool Sealed { get; set; }

        /// <summary>
        /// Init-only: only FailClosed sets these.
        /// </summary>
        public bool Unavailable { get; private init; }

        public long RetryAtTick { get; private init; }

        public long Epoch { get; set; }

        public bool StartupManifestPending { get; set; }

        /// <summary>
        /// Sealed with an empty hash set, so Admit refuses every hash and ObserveBatch never
        /// gathers. With the default interval, RetryAtTick is now + 30000 ms, after which
        /// GetOrBegin tries loading again.
        /// </summary>
        public static Boundary FailClosed(string folderId) =>
            new(folderId)
            {
                Sealed = true,
                Unavailable = true,
                RetryAtTick = Environment.TickCount64 +
                    (long)UnavailableRetryInterval.TotalMilliseconds,
            };
    }

    /// <summary>A 256-bit content hash held as four big-endian words
    /// rather than as its 64-char hex text.</summary>
    internal readonly record struct ContentKey(
        ulong A,
        ulong B,
        ulong C,
        ulong D)
    {
        public static bool TryParse(string? hex, out ContentKey key)
        {
            key = default;
            if (hex is null)
            {
                return false;
            }

            var trimmed = hex.Trim();
            // Exactly 64 chars (32 bytes) are required. FromHexString still rejects non-hex
            // characters.
            if (trimmed.Length != 64)
            {
                return false;
            }

            byte[] bytes;
            try
            {
                bytes = Convert.FromHexString(trimmed);
            }
            catch (FormatException)
            {
                return false;
            }

            // Big-endian words keep ToString's output in the same byte order as the parsed hex.
            key = new ContentKey(
                BinaryPrimitives.ReadUInt64BigEndian(bytes),
                BinaryPrimitives.ReadUInt64BigEndian(bytes.AsSpan(8)),
                BinaryPrimitives.ReadUInt64BigEndian(bytes.AsSpan(16)),
                BinaryPrimitives.ReadUInt64BigEndian(bytes.AsSpan(24)));
            return true;
        }

        public override string ToString() =>
            $"{A:X16}{B:X16}{C:X16}{D:X16}";
    }
}
