/*
 * Holds the result of one folder scan: the file, directory and unknown-subtree lists, traversal
 * telemetry, a filesystem generation, and optional lookup tables for file stats, marker presence,
 * enumerated directories and case-variant name collisions. The local-state snapshot sits behind a
 * Lazy, so it is built on the first State read, and derived snapshots share that same Lazy. Each
 * optional lookup returns a flag saying whether the snapshot can answer at all, so a false result
 * means "no data here", not "absent". WithCreatedMarkers and WithUnknownSubtree return new
 * instances and leave the current one unchanged.
 */
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

internal sealed class LocalFolderScanSnapshot
{
    private readonly Lazy<LocalStateScanSnapshot> _state;
    private readonly Dictionary<string, ScannedFileMetadata>? _fileStats;
    private readonly HashSet<string>? _presentMarkers;
    private readonly HashSet<string>? _enumeratedDirectories;
    private readonly Dictionary<string, Dictionary<string, string[]>>? _caseVariantCollisionsByDirectory;

    /// <summary>
    /// With an already built state, the Lazy just returns it; no lookup tables are supplied, so
    /// HasScannedMetadata is false and the marker and sibling lookups report that they cannot
    /// answer.
    /// </summary>
    public LocalFolderScanSnapshot(
        LocalStateScanSnapshot state,
        IReadOnlyList<string> files,
        IReadOnlyList<string> directories,
        IReadOnlyList<string> unknownSubtrees,
        ScanTraversalTelemetry traversal,
        long filesystemGeneration = 0)
        : this(new Lazy<LocalStateScanSnapshot>(() => state), files, directories, unknownSubtrees, traversal, filesystemGeneration, null, null, null, null)
    {
    }

    /// <summary>
    /// ExecutionAndPublication runs the factory at most once, even when State is read concurrently;
    /// if the factory throws, that exception is cached and rethrown on later reads.
    /// </summary>
    internal LocalFolderScanSnapshot(
        Func<LocalStateScanSnapshot> createStateSnapshot,
        IReadOnlyList<string> files,
        IReadOnlyList<string> directories,
        IReadOnlyList<string> unknownSubtrees,
        ScanTraversalTelemetry traversal,
        long filesystemGeneration = 0,
        Dictionary<string, ScannedFileMetadata>? fileStats = null,
        HashSet<string>? presentMarkers = null,
        HashSet<string>? enumeratedDirectories = null,
        Dictionary<string, Dictionary<string, string[]>>? caseVariantCollisionsByDirectory = null)
        : this(new Lazy<LocalStateScanSnapshot>(createStateSnapshot, LazyThreadSafetyMode.ExecutionAndPublication), files, directories, unknownSubtrees, traversal, filesystemGeneration, fileStats, presentMarkers, enumeratedDirectories, caseVariantCollisionsByDirectory)
    {
    }

    private LocalFolderScanSnapshot(
        Lazy<LocalStateScanSnapshot> state,
        IReadOnlyList<string> files,
        IReadOnlyList<string> directories,
        IReadOnlyList<string> unknownSubtrees,
        ScanTraversalTelemetry traversal,
        long filesystemGeneration,
        Dictionary<string, ScannedFileMetadata>? fileStats,
        HashSet<string>? presentMarkers,
        HashSet<string>? enumeratedDirectories,
        Dictionary<string, Dictionary<string, string[]>>? caseVariantCollisionsByDirectory)
    {
        _state = state;
        // ToArray copies the incoming lists, so later changes by the caller do not reach this
        // snapshot.
        Files = files.ToArray();
        Directories = directories.ToArray();
        UnknownSubtrees = unknownSubtrees.ToArray();
        Traversal = traversal;
        FilesystemGeneration = filesystemGeneration;
        // The dictionaries and sets are kept by reference, not copied, and derived snapshots share
        // them unless they replace them.
        _fileStats = fileStats;
        _presentMarkers = presentMarkers;
        _enumeratedDirectories = enumeratedDirectories;
        _caseVariantCollisionsByDirectory = caseVariantCollisionsByDirectory;
    }

    public LocalStateScanSnapshot State => _state.Value;

    public IReadOnlyList<string> Files { get; }

    public IReadOnlyList<string> Directories { get; }

    public IReadOnlyList<string> UnknownSubtrees { get; }

    public ScanTraversalTelemetry Traversal { get; }

    public long FilesystemGeneration { get; }

    /// <summary>
    /// Both conditions must hold: a single enumeration error makes the scan incomplete even when no
    /// subtree was recorded as unknown.
    /// </summary>
    public bool IsComplete => UnknownSubtrees.Count == 0 && Traversal.EnumerationErrors == 0;

    internal bool HasScannedMetadata => _fileStats is not null;

    /// <summary>
    /// Returns false both when no stats were collected and when the path has no entry;
    /// HasScannedMetadata tells these cases apart.
    /// </summary>
    internal bool TryGetFileStat(string filePath, out ScannedFileMetadata stat)
    {
        if (_fileStats is not null && _fileStats.TryGetValue(filePath, out stat))
        {
            return true;
        }
        stat = default;
        return false;
    }

    /// <summary>
    /// The return value says whether marker presence is known, and exists carries the answer;
    /// without a marker set it returns false and exists is not a real "missing".
    /// </summary>
    internal bool HasMarkerFile(string markerPath, out bool exists)
    {
        if (_presentMarkers is not null)
        {
            exists = _presentMarkers.Contains(markerPath);
            return true;
        }
        exists = false;
        return false;
    }

    /// <summary>
    /// Returns false when the directory was not enumerated, since its listing is unknown; it
    /// returns true with an empty list when the directory is known but no collision bucket matches
    /// the name's NameIdentity key.
    /// </summary>
    internal bool TryListCaseVariantSiblings(string directory, string name, out IReadOnlyCollection<string> siblings)
    {
        if (_enumeratedDirectories is null || !_enumeratedDirectories.Contains(directory))
        {
            siblings = Array.Empty<string>();
            return false;
        }
        if (_caseVariantCollisionsByDirectory is not null &&
            _caseVariantCollisionsByDirectory.TryGetValue(directory, out var bucket) &&
            bucket.TryGetValue(CaseVariantCollision.NameIdentity(name), out var names))
        {
            siblings = names;
            return true;
        }
        siblings = Array.Empty<string>();
        return true;
    }

    // Fold this pass's marker-file creations into the snapshot (Files,
    // marker presence, marker-directory enumeration as incomplete). The returned snapshot is
    // a new lazy view (state not materialized).
    public LocalFolderScanSnapshot WithCreatedMarkers(IEnumerable<string> markerPaths)
    {
        // The input is materialized once, so it is enumerated only a single time across the Concat
        // and both loops below.
        var materialized = markerPaths as IReadOnlyCollection<string> ?? markerPaths.ToArray();
        if (materialized.Count == 0)
        {
            // With no markers the same instance is returned unchanged.
            return this;
        }

        // Existing files keep their order and the new markers follow; ordinal Distinct drops any
        // marker path that was already listed.
        var files = Files.Concat(materialized).Distinct(StringComparer.Ordinal).ToArray();

        HashSet<string>? markers = null;
        if (_presentMarkers is not null)
        {
            // The copy keeps the original comparer, so membership rules match the source set,
            // which stays untouched.
            markers = new HashSet<string>(_presentMarkers, _presentMarkers.Comparer);
            foreach (var path in materialized)
            {
                markers.Add(path);
            }
        }

        HashSet<string>? enumerated = null;
        if (_enumeratedDirectories is not null)
        {
            enumerated = new HashSet<string>(_enumeratedDirectories, _enumeratedDirectories.Comparer);
            foreach (var path in materialized)
            {
                // A directory that just gained a marker no longer matches its scanned listing, so
                // it is dropped from the enumerated set; for "a/b/m", "a/b" is removed and sibling
                // lookups there return false. A root-level path yields an empty directory and is
                // skipped.
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                {
                    enumerated.Remove(dir);
                }
            }
        }

        // Passing the same _state Lazy lets a state that is already materialized be reused without
        // rebuilding it.
        return new LocalFolderScanSnapshot(
            _state,
            files,
            Directories,
            UnknownSubtrees,
            Traversal,
            FilesystemGeneration,
            _fileStats,
            markers,
            enumerated,
            _caseVariantCollisionsByDirectory);
    }

    public LocalFolderScanSnapshot WithUnknownSubtree(string path)
    {
        // Adding any path makes IsComplete false; an ordinal duplicate is dropped, but a new
        // instance is still returned.
        return new LocalFolderScanSnapshot(
            _state,
            Files,
            Directories,
            UnknownSubtrees.Append(path).Distinct(StringComparer.Ordinal).ToArray(),
            Traversal,
            FilesystemGeneration,
            _fileStats,
            _presentMarkers,
            _enumeratedDirectories,
            _caseVariantCollisionsByDirectory);
    }
}
