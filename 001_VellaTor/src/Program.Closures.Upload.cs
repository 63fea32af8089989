using System.Collections.Concurrent;
using VellaTor.Agent;
using VellaTor.Core.NetworkFallback;
using VellaTor.Core.Sync;

internal partial class Program
{
    /// <summary>Shared state of the parallel chunk workers of one upload session (the RunChunkWorkerAsync loop).</summary>
    private sealed partial class ParallelChunkWorkers
    {
        public ChunkedUploadSession chunkedSession;
        public CancellationTokenSource uploadCts;
        public ConcurrentQueue<int> chunkQueue;
        public SemaphoreSlim streamSlots;
        public int workerCount;
        public readonly object streamGate = new();
        public readonly object outcomeGate = new();
        public int streamsOwed;
        public int streamsWithheld;
        public int ackedChunks;
        public int ackStreak;
        public long lastRefusalTick = long.MinValue;
        public int ackedChunksAtLastRefusal;
        public Dictionary<int, int> ackedChunksAtChunkRefusal = new();
        public bool abortCycle;
        public Exception? propagate;
    }

    /// <summary>One chunked upload session: its session closure and the per-chunk send.</summary>
    private sealed class ChunkedUploadSession
    {
        public UploadSessionState sessionState;
        public TimeSpan retryBaseDelay;
        /// <summary>Sends one chunk of the session.</summary>
        public Func<int, CancellationToken, Task> uploadChunk;
        private readonly ConcurrentDictionary<int, int> refusals = new();

        internal Task SendChunk(int chunkIndex, CancellationToken cancellationToken) => uploadChunk(chunkIndex, cancellationToken);

        /// <summary>Back-off before a refused chunk is retried: it grows with that chunk's refusals.</summary>
        internal TimeSpan RefusalRetryDelay(int chunkIndex, TspuStagingRefusedException refusal)
            => ComputeRetryDelay(retryBaseDelay, refusals.AddOrUpdate(chunkIndex, 1, (_, count) => count + 1));
    }

    /// <summary>The staging closure of one scanned file whose fingerprint ScannedFileEntry records.</summary>
    private sealed class ScannedFileStaging
    {
        public string filePath;
        public string serverUrl;
        public HttpClient httpClient;
        public LocalStateStore stateStore;
        public Dictionary<string, string> knownHashes;
        public object gate;
        public int? fingerprintVerificationEpoch;
        public List<string>? verifiedFingerprintPaths;
    }

    sealed partial class ScannedFileEntry
    {
        public ScannedFileStaging fileStaging;
        public LocalStateEntry currentState;
        public string relativePath;
    }

    sealed partial class UploadDrainState
    {
        /// <summary>Uploads one large entry on its own, outside the batch, under the drain's scope and authorization.</summary>
        internal Task<ServerFileRecord?> UploadLargeEntryAsync(DurableUploadQueueEntry entry)
            => UploadRelativePathAttemptAsync(drain.serverUrl, drain.httpClient, drain.uploadQueue, drain.stateStore, entry, ResolveEntryPath(entry, drain.rootFolder),
                drain.retryCount, drain.retryBaseDelay, drain.cancellationToken, null, drain.rootFolder,
                drain.conflictRecoveryScope, drain.currentMutationAuthorization);
    }
}
