/// <summary>
/// Counters of one folder traversal: what was visited, excluded and pruned, and how many
/// directories could not be read. A traversal with enumeration errors is incomplete, so deletes
/// are not inferred from it. Reasons are counted per reason; the first excluded file names are kept
/// as a sample for the scan summary.
/// </summary>
internal sealed class ScanTraversalTelemetry
{
    private readonly Dictionary<string, int> _excludedByReason = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _prunedByReason = new(StringComparer.Ordinal);
    private readonly List<string> _excludedSample = [];
    private const int ExcludedSampleLimit = 20;

    public int VisitedFiles { get; set; }
    public int ExcludedFiles { get; set; }
    public int PrunedDirectories { get; set; }
    public int EnumerationErrors { get; set; }
    public int SyncableFiles { get; set; }

    public IReadOnlyDictionary<string, int> ExcludedByReason => _excludedByReason;
    public IReadOnlyDictionary<string, int> PrunedByReason => _prunedByReason;
    public IReadOnlyList<string> ExcludedSample => _excludedSample;

    public void AddExcluded(string reason, string fileName)
    {
        _excludedByReason[reason] = _excludedByReason.GetValueOrDefault(reason) + 1;
        if (_excludedSample.Count < ExcludedSampleLimit) _excludedSample.Add(fileName);
    }

    public void AddPruned(string reason)
        => _prunedByReason[reason] = _prunedByReason.GetValueOrDefault(reason) + 1;
}
