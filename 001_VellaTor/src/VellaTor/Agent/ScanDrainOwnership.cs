using System.Collections.Concurrent;

namespace VellaTor.Agent;

/// <summary>
/// The upload-queue operations the current scan cycle minted. Only those may complete through
/// the scan-drain path, which writes local state without invalidating the cycle's scan snapshot.
/// </summary>
internal sealed class ScanDrainOwnership
{
    private readonly ConcurrentDictionary<(string OperationId, string RelativePath, string ContentHash), byte> _owned = new();

    public void Register(string? operationId, string relativePath, string contentHash)
    {
        if (!string.IsNullOrEmpty(operationId))
            _owned[(operationId, relativePath, contentHash)] = 0;
    }

    public bool Owns(DurableUploadQueueEntry entry)
        => _owned.ContainsKey((entry.OperationId, entry.RelativePath, entry.ContentHash));
}
