namespace VellaTor.Core.FolderLifecycle;

public enum OwnerAttestedGrantDeliveryOutcome
{
    Promoted,
    FailedClosed,
}

/// <summary>The owner-signal consumer names under which each agent subsystem checkpoints its progress.</summary>
public static class OwnerSignalConsumerClaims
{
    public const string RemoteAccess = "remote-access";
}

/// <summary>
/// Delivers a grant only with the owner's attestation: the grant is appended to the owner's inbox
/// and promoted only once the owner confirmed the append. Anything else aborts and fails closed.
/// </summary>
public static class OwnerAttestedGrantDelivery
{
    public static async Task<OwnerAttestedGrantDeliveryOutcome> DeliverAsync(
        Func<Task<bool>> appendAndWait, Action promote, Func<ValueTask> abort, CancellationToken cancellationToken)
    {
        bool confirmed;
        try
        {
            confirmed = await appendAndWait();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TimeoutException
            or OperationCanceledException)
        {
            confirmed = false;
        }
        if (confirmed && !cancellationToken.IsCancellationRequested)
        {
            promote();
            return OwnerAttestedGrantDeliveryOutcome.Promoted;
        }
        await abort();
        return OwnerAttestedGrantDeliveryOutcome.FailedClosed;
    }
}
