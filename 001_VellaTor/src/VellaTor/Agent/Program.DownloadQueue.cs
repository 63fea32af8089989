using System.Collections.Concurrent;

namespace VellaTor.Agent;

/// <summary>
/// Upload-queue entries held back after a refusal, and the publication of a folder marker
/// reservation.
/// </summary>
internal partial class Program
{
    /// <summary>Operation ids of queue entries that stay queued but are held for a backoff retry,
    /// with the time they were held.</summary>
    private static readonly ConcurrentDictionary<string, DateTimeOffset> DurableEntriesInFlight = new(StringComparer.Ordinal);

    private static void MarkDurableEntryInFlight(DurableUploadQueueEntry entry, bool inFlight)
    {
        if (inFlight)
        {
            DurableEntriesInFlight[entry.OperationId] = DateTimeOffset.UtcNow;
        }
        else
        {
            DurableEntriesInFlight.TryRemove(entry.OperationId, out _);
        }
    }

    /// <summary>Publishes a folder's marker through the ordinary upload path.</summary>
    private static Task ResurfaceMarkerReservationAsync(
        string markerPath,
        string rootFolder,
        string serverUrl,
        HttpClient httpClient,
        LocalStateStore stateStore,
        Dictionary<string, string> knownHashes,
        Dictionary<string, DateTimeOffset> suppressUntilUtc,
        object gate,
        PathLockRegistry pathLocks,
        IReadOnlySet<string> excludePatterns,
        DurableUploadQueueStore uploadQueue,
        string objectsRoot,
        long maxUploadBytes,
        int retryCount,
        TimeSpan retryBaseDelay,
        LocalMutationAuthorizationObservation authorizationObservation,
        CancellationToken cancellationToken)
        => global::Program.HandleWatcherChangeAsync(markerPath, rootFolder, serverUrl, httpClient, stateStore, knownHashes, suppressUntilUtc,
            gate, pathLocks, excludePatterns, uploadQueue, objectsRoot, maxUploadBytes, retryCount, retryBaseDelay, authorizationObservation,
            cancellationToken);
}
