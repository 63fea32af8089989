using VellaTor.Core.Crypto;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Completing a join whose cancellation lost to an approval: the approved device is confirmed on
// the relay, the request's proof is checked once, and the join then resumes as it does after a
// restart (CompleteJoinAfterCancellationApprovalWon).
public partial class MainWindow
{
    /// <summary>The device the approval registered for this join, and whether it was this device already.</summary>
    private readonly record struct ApprovedJoinDevice(string DeviceId, string OwnerUserId, bool RealmDeviceExisted);

    /// <summary>What the waiting join proves itself with; HasProof is false once it was taken.</summary>
    private readonly record struct WaitingForApprovalPollingProof(
        string? RequestId, string? PollingToken, string? SenderEphemeralPublicKey, string? SecurityCode)
    {
        public bool HasProof => !string.IsNullOrEmpty(RequestId) && !string.IsNullOrEmpty(PollingToken)
            && !string.IsNullOrEmpty(SenderEphemeralPublicKey) && !string.IsNullOrEmpty(SecurityCode);
    }

    /// <summary>One id per completion attempt, kept across clicks until the attempt is reset.</summary>
    private string? _waitingForApprovalDeviceProvisioningOperationId;

    /// <summary>The join request whose proof was already taken.</summary>
    private string? _waitingForApprovalProofTakenFor;

    private static string JoinDeviceUnavailableMessage => Loc.T("Main_JoinDeviceUnavailable");

    private PendingJoinRecord? CurrentPendingJoin() =>
        _volatilePendingJoin ?? PendingJoinStore.LoadForCancellation().Record;

    /// <summary>The device the relay registered when it approved the pending join; null when it cannot be confirmed.</summary>
    private async Task<ApprovedJoinDevice?> TryProvisionAuthenticatedRealmDeviceAsync(string? operationId)
    {
        _waitingForApprovalDeviceProvisioningOperationId = operationId ?? Guid.NewGuid().ToString("N");
        if (CurrentPendingJoin() is not { } pending) return null;
        var poll = await new InviteService(pending.ServerUrl, string.Empty, AppendLog)
            .PollJoinRequestAsync(pending.JoinRequestId, pending.PollToken);
        if (!poll.IsSuccess || poll.Value is not { Status: "approved", Device: { } device }
            || string.IsNullOrWhiteSpace(device.DeviceId) || string.IsNullOrWhiteSpace(device.UserId))
            return null;
        return new ApprovedJoinDevice(device.DeviceId, device.UserId, string.Equals(device.DeviceId, _deviceId, StringComparison.Ordinal));
    }

    private void ResetWaitingForApprovalDeviceProvisioningAttemptState()
    {
        _waitingForApprovalDeviceProvisioningOperationId = null;
        WaitingForApprovalCompleteJoinButton.IsEnabled = true;
    }

    /// <summary>The pending join's request, poll token and this device's key with its pairing code; taken once per request.</summary>
    private WaitingForApprovalPollingProof PopWaitingForApprovalPollingProof()
    {
        var pending = CurrentPendingJoin();
        if (pending is null || pending.JoinRequestId == _waitingForApprovalProofTakenFor) return default;
        _waitingForApprovalProofTakenFor = pending.JoinRequestId;
        var publicKey = TryGetOwnE2ePublicKey();
        return new WaitingForApprovalPollingProof(pending.JoinRequestId, pending.PollToken, publicKey,
            PairingFingerprint.TryFromPublicKeyBase64(publicKey));
    }

    /// <summary>Gives the unadopted device back to the relay; a failure is only logged.</summary>
    private async Task CancelUnadoptedWaitingForApprovalDeviceAsync(string deviceId, string ownerUserId)
    {
        if (CurrentPendingJoin() is not { } pending) return;
        var result = await new InviteService(pending.ServerUrl, string.Empty, AppendLog)
            .AbandonJoinDeviceAsync(pending.JoinRequestId, pending.PollToken, deviceId, ownerUserId);
        if (!result.IsSuccess) AppendLog("[join] The unadopted device could not be withdrawn: " + result.FailureReason);
    }

    /// <summary>
    /// Finishes the join once the proof still names the pending request, its code matches the key,
    /// and the relay still reports it approved for the same device; otherwise the user can retry.
    /// </summary>
    private async Task CompleteCancelledJoinWhenVerifiedAsync(string requestId, string pollingToken,
        string senderEphemeralPublicKey, string securityCode, bool cleanupUnadoptedDeviceOnFailure,
        ApprovedJoinDevice provisionedDevice)
    {
        WaitingForApprovalCompleteJoinButton.IsEnabled = false;
        var pending = CurrentPendingJoin();
        var verified = pending is not null
            && pending.JoinRequestId == requestId && pending.PollToken == pollingToken
            && PairingFingerprint.TryFromPublicKeyBase64(senderEphemeralPublicKey) == securityCode
            && await TryProvisionAuthenticatedRealmDeviceAsync(_waitingForApprovalDeviceProvisioningOperationId) is { } current
            && current.DeviceId == provisionedDevice.DeviceId && current.OwnerUserId == provisionedDevice.OwnerUserId;
        if (!verified)
        {
            ResetWaitingForApprovalDeviceProvisioningAttemptState();
            WaitingForApprovalStatusText.Text = Loc.T("Main_JoinCancelFailed");
            if (cleanupUnadoptedDeviceOnFailure && !provisionedDevice.RealmDeviceExisted)
                await CancelUnadoptedWaitingForApprovalDeviceAsync(provisionedDevice.DeviceId, provisionedDevice.OwnerUserId);
            return;
        }
        ResetWaitingForApprovalDeviceProvisioningAttemptState();
        CompleteJoinAfterCancellationApprovalWon();
    }
}
