using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Relay side of one batch route (own device or contact account).</summary>
internal interface IBatchTransferClient
{
    Task<BatchSendLimits> CheckEligibilityAsync(BatchSendOperationSnapshot operation, CancellationToken ct);
}

/// <summary>Local payload side of a batch: prepared, encrypted item files and their release.</summary>
internal interface IBatchPayloadProvider
{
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
