using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Relay side of one batch route (own device or contact account).</summary>
internal interface IBatchTransferClient
{
    Task<BatchSendLimits> CheckEligibilityAsync(BatchSendOperationSnapshot operation, CancellationToken ct);
    Task<ManualBatchRecoveryLookup?> LookupAsync(BatchSendOperationSnapshot operation, CancellationToken ct);
    Task<string> CreateAsync(BatchSendOperationSnapshot operation, CancellationToken ct);
    Task<string?> UploadAsync(BatchSendOperationSnapshot operation, BatchSendItem item, IProgress<UploadByteProgress>? progress, CancellationToken ct);
    Task CommitAsync(BatchSendOperationSnapshot operation, CancellationToken ct);
    Task RecallAsync(BatchSendOperationSnapshot operation, CancellationToken ct);
    Task CancelAsync(BatchSendOperationSnapshot operation, CancellationToken ct);
}

/// <summary>Local payload side of a batch: prepared, encrypted item files and their release.</summary>
internal interface IBatchPayloadProvider
{
    /// <summary>Fingerprints and encrypts the items into staged payloads, checkpointing each step; ends in phase Prepared.</summary>
    Task<BatchSendOperationSnapshot> PrepareAsync(BatchSendOperationSnapshot operation, string? note, BatchSendLimits limits,
        Func<BatchSendOperationSnapshot, BatchSendOperationSnapshot> checkpoint, CancellationToken ct);
    bool CanReleaseExpired(BatchSendOperationSnapshot operation, DateTimeOffset now);
    Task ReleaseAsync(BatchSendOperationSnapshot operation, CancellationToken ct);
    Task SweepExpiredAsync(CancellationToken ct);
}

/// <summary>
/// What one batch run works with: the route's client, the payload provider and the lease check,
/// all built for one operation. Disposing ends the run's lifetime (executor and operation lease).
/// </summary>
internal sealed class BatchSendRuntime(IBatchTransferClient client, IBatchPayloadProvider payload, Action<CancellationToken> check, IDisposable lifetime) : IDisposable
{
    public IBatchTransferClient Client { get; } = client;
    public IBatchPayloadProvider Payload { get; } = payload;
    public Action<CancellationToken> Check { get; } = check;

    public void Dispose() => lifetime.Dispose();
}
