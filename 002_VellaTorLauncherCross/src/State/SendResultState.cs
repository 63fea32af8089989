using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.State;

/// <summary>Who submitted a send: account, device and the session generation it was submitted in.</summary>
public sealed record SendOperationPrincipal(string UserId, string DeviceId, long SessionGeneration);

/// <summary>One submitted send: its client id, who submitted it, what it does and, once known, its relay id.</summary>
public sealed record SendOperationSnapshot(
    string ClientOperationId,
    SendOperationPrincipal Principal,
    SendOperation Operation,
    string? RemoteId,
    SendShareLinkLookupRoute? ShareLinkRoute)
{
    public static SendOperationSnapshot Create(
        string clientOperationId,
        SendOperationPrincipal principal,
        SendOperation operation,
        string? remoteId,
        SendShareLinkLookupRoute? shareLinkRoute)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientOperationId);
        ArgumentNullException.ThrowIfNull(principal);
        ArgumentNullException.ThrowIfNull(operation);
        return new(clientOperationId, principal, operation, remoteId, shareLinkRoute);
    }
}

/// <summary>What the transfer machinery reported about a send: whose operation, its new stage, relay id and error.</summary>
public sealed record SendObservation(
    string OperationId,
    string OwnerUserId,
    string SenderDeviceId,
    long ExecutionGeneration,
    SendObservationKind Kind,
    string? RemoteId,
    string? ErrorCode);

/// <summary>Where the composer's foreground send stands.</summary>
public sealed record SendResultState(SendOperationSnapshot Snapshot, SendResultStatus Status, string? ErrorCode = null)
{
    /// <summary>
    /// The foreground is done with the send: it reached an outcome, failed, was stopped or its outcome
    /// can no longer be followed here. Uploading through waiting for the recipient are not terminal.
    /// </summary>
    public bool IsTerminal => Status is not (SendResultStatus.Uploading or SendResultStatus.Publishing
        or SendResultStatus.Reconciling or SendResultStatus.WaitingForDevice or SendResultStatus.WaitingForAccept);

    public static SendResultState Uploading(SendOperationSnapshot snapshot) => new(snapshot, SendResultStatus.Uploading);
}

/// <summary>Applies an observation to the foreground send.</summary>
public static class SendOperationReducer
{
    /// <summary>
    /// An observation of another operation, account or device, or one arriving after the send
    /// became terminal, changes nothing. Otherwise the status follows the observed kind, a relay id is
    /// kept once known, and the error is the observed one.
    /// </summary>
    public static SendResultState Reduce(SendResultState state, SendObservation observation)
    {
        var snapshot = state.Snapshot;
        if (state.IsTerminal
            || !string.Equals(observation.OperationId, snapshot.ClientOperationId, StringComparison.Ordinal)
            || !string.Equals(observation.OwnerUserId, snapshot.Principal.UserId, StringComparison.Ordinal)
            || !string.Equals(observation.SenderDeviceId, snapshot.Principal.DeviceId, StringComparison.Ordinal))
        {
            return state;
        }
        var status = observation.Kind switch
        {
            SendObservationKind.RetryableFailure => SendResultStatus.FailedRetryable,
            SendObservationKind.TerminalFailure => SendResultStatus.FailedTerminal,
            var kind => (SendResultStatus)(int)kind,
        };
        return new SendResultState(
            observation.RemoteId is null || snapshot.RemoteId is not null ? snapshot : snapshot with { RemoteId = observation.RemoteId },
            status,
            observation.ErrorCode);
    }
}
