namespace VellaTor.Agent;

/// <summary>
/// Plaintext sizes the relay refused to carry. A refused file is remembered locally so inventory
/// totals stop counting the folder's bytes that were never offered, while the refusal still
/// matches the file's length on disk.
/// </summary>
internal static class RelayUploadSizeRefusals
{
    /// <summary>
    /// The cap applies to Paths and Overflow separately, so up to twice this many refusals are
    /// held, plus probes.
    /// </summary>
    private const int Capacity = 4096;

    /// <summary>
    /// Paths are compared case-insensitively only on Windows, matching that file system. The same
    /// comparer is used for probe paths.
    /// </summary>
    private static StringComparer PathComparer() =>
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private readonly record struct Refusal(
        long PlaintextBytes, long WireBytes, long Limit, bool Unattributed, DateTimeOffset NotedAt);

    /// <summary>Guards the remembered refusals, the overflow set and the probes.</summary>
    private static readonly object Gate = new();

    private static readonly Dictionary<string, Refusal> Paths =
        new(PathComparer());

    /// <summary>Refusals that did not fit in <see cref="Paths"/>; still counted until promoted.</summary>
    private static readonly Dictionary<string, Refusal> Overflow =
        new(PathComparer());

    /// <summary>
    /// At most one probe per folder root: the smallest attributed refusal, taken out of
    /// <see cref="Paths"/> so it may be uploaded once more, and tied to the relay it was staked under.
    /// A newer refusal for the same path drops the probe.
    /// </summary>
    private static readonly Dictionary<string, Probe> Probes =
        new(PathComparer());

    /// <summary>How long a probe stays valid before another one may be staked for its folder.</summary>
    private static readonly TimeSpan ProbeLifetime = TimeSpan.FromMinutes(10);

    /// <summary>How long an unattributed refusal is remembered.</summary>
    private static readonly TimeSpan UnattributedLifetime = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Clock used to age unattributed refusals and probes. Tests replace it to pin the clock.
    /// </summary>
    internal static Func<DateTimeOffset> Clock = () => DateTimeOffset.UtcNow;

    private readonly record struct Probe(
        string FullPath, string RelativePath, long Bytes, DateTimeOffset StartedAt, string? Relay,
        Refusal Refused);

    /// <summary>
    /// Attributed refusals expire only when the ceiling strictly exceeds the reported limit. With a
    /// limit of 100 MB, a ceiling of 100 MB keeps the refusal and 101 MB outdates it. The default
    /// ceiling of 0 never outdates one.
    /// </summary>
    private static bool IsOutdated(Refusal noted, long currentCeiling, DateTimeOffset now) =>
        noted.Unattributed ? now - noted.NotedAt >= UnattributedLifetime : currentCeiling > noted.Limit;

    /// <summary>
    /// Records one refusal of a known size. Returns <c>false</c> when the same path already has the
    /// same plaintext size, wire size, limit and attribution (dedupe), so the caller does not react
    /// again to an unchanged refusal. When the refusal set is already at its bounded cap, the new
    /// entry goes to the overflow set (if that has room), <paramref name="overflow"/> is set and
    /// <c>false</c> is returned.
    /// </summary>
    internal static bool Note(string fullPath, long plaintextBytes, long wireBytes, long limit) =>
        Note(fullPath, plaintextBytes, wireBytes, limit, unattributed: false, out _);

    internal static bool Note(
        string fullPath, long plaintextBytes, long wireBytes, long limit, bool unattributed, out bool overflow)
    {
        overflow = false;
        // Normalising the path makes relative and absolute spellings of one file share a key.
        var full = Path.GetFullPath(fullPath);
        var now = Clock();
        lock (Gate)
        {
            if (Paths.TryGetValue(full, out var existing))
            {
                bool unchanged = existing.PlaintextBytes == plaintextBytes &&
                                 existing.WireBytes == wireBytes &&
                                 existing.Limit == limit &&
                                 existing.Unattributed == unattributed;
                // NotedAt is refreshed even when nothing changed, so a repeated identical
                // unattributed refusal restarts its ten-minute lifetime.
                Paths[full] = existing with { NotedAt = now };
                if (unchanged)
                    return false;
            }
            else if (Paths.Count >= Capacity)
            {
                overflow = true;
                // An existing overflow entry may always be updated, even at the cap. A new path is
                // dropped when both sets are full, yet overflow is still reported true.
                if (Overflow.Count < Capacity || Overflow.ContainsKey(full))
                {
                    Overflow[full] = new Refusal(plaintextBytes, wireBytes, limit, unattributed, now);
                    // A probe is a promotion candidate; one that overflows instead is forgotten with it.
                    DropProbeFor(full);
                }
                return false;
            }

            // Overflow is cleared first so the path is never held twice. The probe is dropped
            // because a newer refusal supersedes what it was testing.
            Overflow.Remove(full);
            DropProbeFor(full);
            Paths[full] = new Refusal(plaintextBytes, wireBytes, limit, unattributed, now);
            return true;
        }
    }

    /// <summary>
    /// True when the same path and size was already refused and the refusal is not outdated.
    /// <paramref name="currentCeiling"/> lets an attributed refusal re-admit the file once the
    /// ceiling has risen above the limit the relay reported at the time.
    /// </summary>
    internal static bool IsRefused(string fullPath, long plaintextBytes, long currentCeiling = 0L)
    {
        lock (Gate)
        {
            if (Overflow.TryGetValue(Path.GetFullPath(fullPath), out var overflowRefusal) &&
                overflowRefusal.PlaintextBytes == plaintextBytes &&
                !IsOutdated(overflowRefusal, currentCeiling, Clock()))
                return true;

            // Overflow is checked first because a path is held in only one of the two sets.
            return Paths.TryGetValue(Path.GetFullPath(fullPath), out var stored) &&
                   stored.PlaintextBytes == plaintextBytes &&
                   !IsOutdated(stored, currentCeiling, Clock());
        }
    }

    /// <summary>True when an attributed refusal is remembered for this path.</summary>
    internal static bool IsRelayAttributed(string fullPath)
    {
        var full = Path.GetFullPath(fullPath);
        lock (Gate)
            return Paths.TryGetValue(full, out var stored) && !stored.Unattributed ||
                   Overflow.TryGetValue(full, out var overflow) && !overflow.Unattributed;
    }

    /// <summary>Forgets any refusal remembered for the path.</summary>
    internal static void Clear(string fullPath)
    {
        var full = Path.GetFullPath(fullPath);
        lock (Gate)
        {
            Paths.Remove(full);
            Overflow.Remove(full);
        }
    }

    /// <summary>
    /// Re-stats remembered refusals under <paramref name="folderRoot"/>. Refusals for excluded or
    /// outdated paths, and for files whose length no longer matches, are forgotten; unreadable files
    /// keep their refusal. Overflow entries are then promoted while there is room, probes staked
    /// under another relay are dropped, and when <paramref name="probeDue"/> is set one new probe may
    /// be staked for the folder. Returns the number of cleared refusals plus any staked probe.
    /// <paramref name="forgotten"/> is told each cleared refusal's folder-relative path and size.
    /// </summary>
    internal static int RecheckFolder(
        string folderRoot,
        Func<string, bool>? isExcluded = null,
        long currentCeiling = 0L,
        bool probeDue = false,
        string? relayBaseUrl = null,
        Action<string, long>? forgotten = null)
    {
        var root = Path.GetFullPath(folderRoot);
        KeyValuePair<string, Refusal>[] attributed;
        KeyValuePair<string, Refusal>[] overflow;
        int cleared;
        DateTimeOffset now;
        lock (Gate)
        {
            // Paths is snapshotted under the lock so file I/O runs unlocked. Each removal below
            // counts only if the entry is still present.
            attributed = Paths
                .Where(pair => IsUnder(root, pair.Key))
                .ToArray();
            overflow = Overflow.Where(pair => IsUnder(root, pair.Key)).ToArray();
        }

        cleared = 0;
        now = Clock();

        foreach (var (path, refusal) in attributed)
        {
            var excluded = isExcluded?.Invoke(path) == true;
            if (excluded || IsOutdated(refusal, currentCeiling, now))
            {
                if (Forget(Paths, path, refusal))
                    cleared++;

                continue;
            }

            // A matching length or an unreadable file keeps the refusal. A missing file, or one of
            // a different length, clears it.
            if (LengthMatches(path, refusal.PlaintextBytes, out var unreadable) || unreadable)
                continue;

            if (Forget(Paths, path, refusal))
                cleared++;
        }

        foreach (var (path, refusal) in overflow)
        {
            // Overflow entries use the same rules as Paths: excluded, outdated, missing or resized
            // entries go, and unreadable ones stay.
            var dispensable = isExcluded?.Invoke(path) == true ||
                              IsOutdated(refusal, currentCeiling, now) ||
                              !(LengthMatches(path, refusal.PlaintextBytes, out var unreadable) || unreadable);
            if (!dispensable)
                continue;

            if (Forget(Overflow, path, refusal))
                cleared++;
        }

        lock (Gate)
        {
            // Promotion runs after the clearing passes so freed room is used at once. It moves
            // overflow entries for every folder, not just this root.
            PromoteOverflow();
            // Probes from another relay are removed before BeginProbe, so they cannot hold off a
            // new probe for this relay.
            DropProbesForOtherRelays(relayBaseUrl);
            if (probeDue)
                cleared += BeginProbe(root, now, relayBaseUrl);
        }

        return cleared;

        bool Forget(Dictionary<string, Refusal> set, string path, Refusal refusal)
        {
            bool removed;
            lock (Gate)
                removed = set.Remove(path);
            if (removed)
                forgotten?.Invoke(Path.GetRelativePath(root, path).Replace('\\', '/'), refusal.PlaintextBytes);
            return removed;
        }
    }

    private static void PromoteOverflow()
    {
        foreach (var pair in Overflow.ToArray())
        {
            if (Paths.Count >= Capacity)
                break;

            Paths[pair.Key] = pair.Value;
            Overflow.Remove(pair.Key);
        }
    }

    /// <summary>
    /// Canonical relay identity for probe scoping: null is "ambient/compiled", trailing slashes and
    /// case are not identity.
    /// </summary>
    private static string? RelayKey(string? relayBaseUrl) =>
        string.IsNullOrWhiteSpace(relayBaseUrl) ? null : relayBaseUrl.Trim().TrimEnd('/').ToLowerInvariant();

    private static void DropProbeFor(string fullPath)
    {
        foreach (var probe in Probes.Where(pair => PathComparer().Equals(pair.Value.FullPath, fullPath)).ToArray())
            Probes.Remove(probe.Key);
    }

    /// <summary>
    /// A probe belongs to the relay it was staked under; switching relays makes every outstanding
    /// probe void.
    /// </summary>
    private static void DropProbesForOtherRelays(string? relayBaseUrl)
    {
        // A null or blank URL maps to a null key, so those probes survive only when the caller
        // also passes no relay.
        var relay = RelayKey(relayBaseUrl);
        foreach (var probe in Probes.Where(pair => pair.Value.Relay != relay).ToArray())
            Probes.Remove(probe.Key);
    }

    /// <summary>
    /// Turns the smallest attributed refusal under <paramref name="root"/> into a probe, unless a
    /// probe for the folder is still within its lifetime. Returns 1 when a probe was staked.
    /// </summary>
    private static int BeginProbe(string root, DateTimeOffset now, string? relayBaseUrl)
    {
        // While the folder's probe is younger than ProbeLifetime, no new probe is staked. When no
        // probe exists, the Remove below fails and current is never read.
        if (Probes.TryGetValue(root, out var current) && now - current.StartedAt < ProbeLifetime)
            return 0;

        // The previous probe has expired: remember its refusal again (in overflow when full)
        // unless the path was noted since.
        if (Probes.Remove(root) &&
            !Paths.ContainsKey(current.FullPath) && !Overflow.ContainsKey(current.FullPath))
        {
            // The restored refusal keeps its original NotedAt and limit. It is lost only when both
            // sets are at their cap.
            if (Paths.Count < Capacity)
                Paths[current.FullPath] = current.Refused;
            else if (Overflow.Count < Capacity)
                Overflow[current.FullPath] = current.Refused;
        }

        // Ties on size are broken by ordinal path, so the choice does not depend on dictionary
        // order. The nullable cast lets FirstOrDefault report "none" as null instead of a default
        // pair.
        var next = Paths
            .Where(pair => !pair.Value.Unattributed && IsUnder(root, pair.Key))
            .OrderBy(pair => pair.Value.PlaintextBytes)
            .ThenBy(pair => pair.Key, StringComparer.Ordinal)
            .Cast<KeyValuePair<string, Refusal>?>()
            .FirstOrDefault();
        if (next is not { } refusal)
            return 0;

        // Removing the entry makes IsRefused return false for this path, which lets the file be
        // offered again; WithheldUnder still counts it through Probes.
        Paths.Remove(refusal.Key);
        // The relative path uses forward slashes because IsProbe compares it ordinally against the
        // caller's folder-relative path.
        Probes[root] = new Probe(
            refusal.Key,
            Path.GetRelativePath(root, refusal.Key).Replace('\\', '/'),
            refusal.Value.PlaintextBytes,
            now,
            RelayKey(relayBaseUrl),
            refusal.Value);
        VellaTor.Core.Transfers.RelayTransferLimits.RearmProbe(relayBaseUrl);

        return 1;
    }

    /// <summary>
    /// True when <paramref name="relativePath"/> with exactly <paramref name="plaintextBytes"/> is
    /// the folder's current, unexpired probe.
    /// </summary>
    internal static bool IsProbe(string? folderRoot, string relativePath, long plaintextBytes)
    {
        if (string.IsNullOrEmpty(folderRoot))
            return false;

        lock (Gate)
        {
            return Probes.TryGetValue(Path.GetFullPath(folderRoot), out var probe) &&
                   probe.Bytes == plaintextBytes &&
                   string.Equals(probe.RelativePath, relativePath, StringComparison.Ordinal) &&
                   Clock() - probe.StartedAt < ProbeLifetime;
        }
    }

    /// <summary>
    /// A probe the relay stored retires the probe and forgets the learned relay limits that
    /// suppressed it. Returns <c>false</c> for anything that is not the folder's current probe, or
    /// when the probe was staked under another relay.
    /// </summary>
    internal static bool NoteUploadSucceeded(
        string? folderRoot, string relativePath, long plaintextBytes, string? relayBaseUrl)
    {
        var canForget = IsProbe(folderRoot, relativePath, plaintextBytes);
        if (!canForget)
            return false;

        lock (Gate)
        {
            // IsProbe ran under a separate lock acquisition. The probe is looked up again here
            // before its relay is compared.
            if (Probes.TryGetValue(Path.GetFullPath(folderRoot!), out var current) &&
                current.Relay != RelayKey(relayBaseUrl))
            {
                // The probe was staked under another relay: its answer proves nothing about this one.
                Probes.Remove(Path.GetFullPath(folderRoot!));
                return false;
            }

            Probes.Remove(Path.GetFullPath(folderRoot!));
        }

        // Learned limits are forgotten only after the probe is retired, and outside the lock.
        VellaTor.Core.Transfers.RelayTransferLimits.ForgetLearned(relayBaseUrl);
        RelayUploadLimitDiscovery.Forget(relayBaseUrl);
        return true;
    }

    private static bool LengthMatches(string path, long expected, out bool unreadable)
    {
        unreadable = false;
        try
        {
            // A directory at the path, or no file at all, returns false without marking the path
            // unreadable. This clears the refusal.
            return File.Exists(path) && new FileInfo(path).Length == expected;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The length cannot be read; callers keep the refusal rather than treat the file as gone.
            unreadable = true;
            return false;
        }
    }

    /// <summary>
    /// Folder-relative paths of the remembered refusals, the smallest limit behind the attributed
    /// ones (0 when there are none), and the unattributed paths separately. Empty when clean.
    /// </summary>
    internal static (
        IReadOnlyList<string> Paths,
        long MinimumLimit,
        IReadOnlyList<string> UnattributedPaths) ForFolder(string folderRoot)
    {
        var root = Path.GetFullPath(folderRoot);
        lock (Gate)
        {
            var matches = Paths
                .Where(pair => IsUnder(root, pair.Key))
                .ToArray();
            var attributed = matches
                .Where(pair => !pair.Value.Unattributed)
                .ToArray();
            return (
                Paths: matches
                    .Select(pair => Path.GetRelativePath(root, pair.Key).Replace('\\', '/'))
                    .Order(StringComparer.Ordinal)
                    .ToArray(),
                MinimumLimit: attributed.Length == 0 ? 0L : attributed.Min(pair => pair.Value.Limit),
                UnattributedPaths: matches
                    .Where(pair => pair.Value.Unattributed)
                    .Select(pair => Path.GetRelativePath(root, pair.Key).Replace('\\', '/'))
                    .Order(StringComparer.Ordinal)
                    .ToArray());
        }
    }

    /// <summary>Options for counting withheld files: an exclusion test, the current ceiling used to
    /// drop outdated refusals, and an optional lookup (<paramref name="WithheldOf"/>) that replaces
    /// the counted file and byte totals for a withheld path and size.</summary>
    internal sealed record WithheldScope(
        Func<string, bool>? IsExcluded = null,
        long CurrentCeiling = 0L,
        Func<string, long, SyncableInventory>? WithheldOf = null);

    internal static SyncableInventory WithheldUnder(string folderRoot, WithheldScope? scope = null)
    {
        var root = Path.GetFullPath(folderRoot);
        var counted = new List<(string Path, long Bytes)>();
        var now = Clock();
        lock (Gate)
        {
            // A path is never in both sets: Note removes the overflow copy before writing Paths,
            // overflow only takes paths absent from Paths, and promotion moves rather than copies.
            // So concatenating them counts each refusal once.
            foreach (var pair in Paths.Concat(Overflow))
            {
                if (!pair.Value.Unattributed && IsUnder(root, pair.Key))
                {
                    if (!IsOutdated(pair.Value, scope?.CurrentCeiling ?? 0L, now))
                        counted.Add((pair.Key, pair.Value.PlaintextBytes));
                }
            }

            // The probe's refusal was taken out of Paths when it was staked, so it is added back
            // here. Otherwise its bytes would reappear in the shareable totals while the retry is
            // pending.
            if (Probes.TryGetValue(root, out var probe) && IsUnder(root, probe.FullPath))
                counted.Add((probe.FullPath, probe.Bytes));
        }

        int fileCount = 0;
        long totalBytes = 0;
        foreach (var (path, bytes) in counted)
        {
            if (scope?.IsExcluded?.Invoke(path) == true)
                continue;

            // Unreadable files stay withheld, matching RecheckFolder, which keeps their refusals.
            var matches = LengthMatches(path, bytes, out var unreadable) ||
                          unreadable;

            if (matches)
            {
                var wanted = scope?.WithheldOf?.Invoke(path, bytes) ??
                             new SyncableInventory(1, Math.Max(0L, bytes));
                fileCount += wanted.FileCount;
                totalBytes += wanted.TotalBytes;
            }
        }

        return new SyncableInventory(fileCount, totalBytes);
    }

    /// <summary>Scanned disk totals minus the withheld files and bytes, floored at zero.</summary>
    internal static SyncableInventory Shareable(
        int scannedFiles, long scannedBytes, string folderRoot, WithheldScope? scope = null)
    {
        var withheld = WithheldUnder(folderRoot, scope);
        // Example: 10 scanned files and 500 bytes, minus 2 withheld files and 120 bytes, gives 8
        // files and 380 bytes. Withholding more than was scanned gives 0.
        return new SyncableInventory(
            Math.Max(0, scannedFiles - withheld.FileCount),
            Math.Max(0L, scannedBytes - withheld.TotalBytes));
    }

    internal static int OverflowCountFor(string folderRoot)
    {
        var root = Path.GetFullPath(folderRoot);
        lock (Gate)
            return Overflow.Keys.Count(key => IsUnder(root, key));
    }

    /// <summary>
    /// The clock is restored too, so a pinned test clock does not leak into later tests.
    /// </summary>
    internal static void ResetForTesting()
    {
        lock (Gate)
        {
            Paths.Clear();
            Overflow.Clear();
            Probes.Clear();
        }

        Clock = () => DateTimeOffset.UtcNow;
    }

    internal static void ResetForTesting(string folderRoot)
    {
        var root = Path.GetFullPath(folderRoot);
        lock (Gate)
        {
            foreach (var path in Paths.Keys.Where(key => IsUnder(root, key)).ToArray())
                Paths.Remove(path);

            foreach (var path in Overflow.Keys.Where(key => IsUnder(root, key)).ToArray())
                Overflow.Remove(path);

            Probes.Remove(root);
        }
    }

    private static bool IsUnder(string root, string path)
    {
        var relative = Path.GetRelativePath(root, path);
        // The root itself and anything resolving outside it do not count as under it. A rooted
        // relative result means another volume.
        return relative != "." &&
               !relative.StartsWith("..", StringComparison.Ordinal) &&
               !Path.IsPathRooted(relative);
    }
}
