using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

// The key request itself, over the relay's join requests: made from this device's own session,
// resumed (approved requests carry a key set grant), and withdrawn when no longer needed.
internal sealed partial class OwnDeviceKeyApprovalRequest
{
    private readonly InviteService _invites;
    private readonly string _owner;
    private readonly string _joinRequestId;
    private readonly string _device;
    private readonly string _e2eKey;
    private readonly string _humanAccessToken;
    private readonly string? _grantPublicKey;
    private readonly MacOwnKeyBinding? _macKeyBinding;

    /// <summary>One stored request of this device, checked with the user's own session.</summary>
    public OwnDeviceKeyApprovalRequest(InviteService invites, string owner, string joinRequestId, string device, string e2eKey,
        string humanAccessToken, string? grantPublicKey, MacOwnKeyBinding? macKeyBinding)
    {
        _invites = invites;
        _owner = owner;
        _joinRequestId = joinRequestId;
        _device = device;
        _e2eKey = e2eKey;
        _humanAccessToken = humanAccessToken;
        _grantPublicKey = grantPublicKey;
        _macKeyBinding = macKeyBinding;
    }

    internal sealed record CreateResult(bool Succeeded, string? ErrorCode, string? JoinRequestId, bool Reused);

    internal sealed record CreateFailure(string FailDetail, string NoticeMessage, string NoticeFingerprint, string? FailureToastKey);

    internal enum PendingCheck
    {
        /// <summary>The relay still holds the request open for this device and key.</summary>
        Pending,
        /// <summary>The request is decided, withdrawn, gone, or not this device's.</summary>
        NotPending,
        /// <summary>The state could not be read.</summary>
        Inconclusive,
    }

    internal enum WithdrawResult
    {
        Withdrawn,
        NotPending,
        Retired,
        Inconclusive,
        Failed,
    }

    /// <summary>
    /// Whether the relay still holds this request open for this device and key. The nonce must be
    /// a fresh one; a Mac key binding, when given, must name this owner and device. Blocks on the
    /// relay read, so it runs off the UI thread (its caller follows a ConfigureAwait(false) await).
    /// </summary>
    public PendingCheck AssessPending(string nonce)
    {
        if (string.IsNullOrWhiteSpace(nonce)) return PendingCheck.Inconclusive;
        if (_macKeyBinding is { } binding
            && (!string.Equals(binding.AccountId, _owner, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(binding.DeviceId, _device, StringComparison.Ordinal)))
            return PendingCheck.NotPending;
        var own = _invites.GetOwnKeyRequestAsync(_joinRequestId, _humanAccessToken, nonce: nonce).GetAwaiter().GetResult();
        if (!own.IsSuccess)
            return own.ReasonCode == "join_request_not_found" ? PendingCheck.NotPending : PendingCheck.Inconclusive;
        var key = _grantPublicKey ?? _e2eKey;
        return own.Value is { Status: "pending" } request
               && string.Equals(request.DeviceId, _device, StringComparison.Ordinal)
               && string.Equals(request.E2ePublicKey, key, StringComparison.Ordinal)
            ? PendingCheck.Pending
            : PendingCheck.NotPending;
    }

    /// <summary>
    /// Withdraws a request this device no longer needs while holding the key gate: only a request
    /// the check shows pending is denied.
    /// </summary>
    public static async Task<WithdrawResult> WithdrawAsync(
        Func<CancellationToken, Task<PendingCheck>> assess,
        Func<CancellationToken, Task<bool>> deny,
        OwnDeviceKeyOperationGate gate,
        CancellationToken cancellationToken,
        Func<bool> stillCurrent)
    {
        var result = WithdrawResult.Inconclusive;
        var ran = await gate.TryRunAsync(async () =>
        {
            if (!stillCurrent()) { result = WithdrawResult.Retired; return; }
            var check = await assess(cancellationToken).ConfigureAwait(false);
            if (!stillCurrent()) { result = WithdrawResult.Retired; return; }
            if (check != PendingCheck.Pending)
            {
                result = check == PendingCheck.NotPending ? WithdrawResult.NotPending : WithdrawResult.Inconclusive;
                return;
            }
            result = await deny(cancellationToken).ConfigureAwait(false) ? WithdrawResult.Withdrawn : WithdrawResult.Failed;
            if (result == WithdrawResult.Withdrawn) gate.CloseCode();
        }).ConfigureAwait(false);
        // Another key operation holds the gate: nothing was decided.
        return ran ? result : WithdrawResult.Inconclusive;
    }

    /// <summary>
    /// This device's open key request for its key, else (when allowed) a new one. Without
    /// permission to create and none open: "no_pending_request".
    /// </summary>
    public static async Task<CreateResult> FindOrCreateAsync(
        InviteService invites, string token, string folderId, string device, string deviceName, string platform, string e2eKey,
        CancellationToken cancellationToken, bool mayCreate, Action<CancellationToken> checkContext)
    {
        var pending = await invites.ListPendingJoinRequestsAsync(token, cancellationToken).ConfigureAwait(false);
        checkContext(cancellationToken);
        if (pending.IsSuccess && pending.Value?.Requests.FirstOrDefault(r => r.BearerBound == true
                && string.Equals(r.JoiningDeviceId, device, StringComparison.Ordinal)
                && string.Equals(r.JoiningE2ePublicKey, e2eKey, StringComparison.Ordinal)) is { } open)
            return new(true, null, NormalizeRequestId(open.JoinRequestId) ?? open.JoinRequestId, true);
        if (!mayCreate) return new(false, "no_pending_request", null, false);
        var created = await invites.CreateKeyRequestAsync(token, folderId, device, deviceName, platform, e2eKey, cancellationToken)
            .ConfigureAwait(false);
        checkContext(cancellationToken);
        return created.IsSuccess && created.Value is { } value
            ? new(true, null, NormalizeRequestId(value.JoinRequestId) ?? value.JoinRequestId, value.Reused)
            : new(false, BoundedCode(created.ReasonCode ?? created.FailureReason.ToString()), null, false);
    }

    /// <summary>
    /// Where a stored request stands: still pending; approved with a grant whose code must be
    /// confirmed (or already was); gone when denied, withdrawn, unknown or approved without a grant.
    /// </summary>
    public static async Task<ResumeOutcome> ResumeAsync(ContactClipboardCoordinator coordinator, InviteService invites, string token,
        OwnDeviceKeyRequestRecord record, CancellationToken cancellationToken)
    {
        var own = await invites.GetOwnKeyRequestAsync(record.JoinRequestId, token, cancellationToken).ConfigureAwait(false);
        if (!own.IsSuccess)
            return own.ReasonCode == "join_request_not_found"
                ? new(ResumeState.Gone, own.ReasonCode)
                : new(ResumeState.Unresolved, BoundedCode(own.ReasonCode ?? own.FailureReason.ToString()));
        switch (own.Value?.Status)
        {
            case "pending":
                return new(ResumeState.Pending, null);
            case "approved" when Guid.TryParse(record.JoinRequestId, out var id):
                var grant = await coordinator.InspectJoiningDeviceGrantAsync(id, record.E2ePublicKey, cancellationToken).ConfigureAwait(false);
                if (grant.Status == ContactClipboardDeviceGrantStatus.ConfirmationRequired && grant.SecurityCode is { } code)
                    return new(ResumeState.ConfirmationRequired, null, code, grant.ConfirmationRecorded);
                return grant.ErrorCode == "grant_not_found"
                    ? new(ResumeState.Gone, "approved_without_grant")
                    : new(ResumeState.Unresolved, BoundedCode(grant.ErrorCode));
            default:
                return new(ResumeState.Gone, BoundedCode(own.Value?.Status));
        }
    }

    /// <summary>
    /// Withdraws this device's other open key requests: those under its device id other than the
    /// live one, whatever key they carry (so a retired id goes too). Each result is handed to
    /// <paramref name="onWithdrawn"/>; the retired id is logged when it was among them.
    /// </summary>
    public static async Task WithdrawStaleAsync(InviteService invites, string token, string device, string e2eKey, string liveRequestId,
        string? retiredRequestId, CancellationToken cancellationToken, Action<CancellationToken> checkContext,
        Action<InviteResult<bool>> onWithdrawn)
    {
        var pending = await invites.ListPendingJoinRequestsAsync(token, cancellationToken).ConfigureAwait(false);
        checkContext(cancellationToken);
        if (!pending.IsSuccess || pending.Value is null) return;
        var stale = pending.Value.Requests
            .Where(r => r.BearerBound == true && string.Equals(r.JoiningDeviceId, device, StringComparison.Ordinal)
                && !SameRequestId(r.JoinRequestId, liveRequestId))
            .Select(r => (Id: r.JoinRequestId, Key: r.JoiningE2ePublicKey))
            .ToList();
        foreach (var (id, key) in stale)
        {
            var withdrawn = await invites.WithdrawOwnKeyRequestAsync(id, device, token, cancellationToken).ConfigureAwait(false);
            if (SameRequestId(id, retiredRequestId))
                VellaTor.Launcher.Cross.Diagnostics.DiagLog.Step("CONTACT-CLIPBOARD", $"retired key request withdrawn ok={withdrawn.IsSuccess} otherKey={!string.Equals(key, e2eKey, StringComparison.Ordinal)}");
            checkContext(cancellationToken);
            onWithdrawn(withdrawn);
        }
    }

    /// <summary>How a failed create is logged, reported and (for a user's press) told.</summary>
    public static CreateFailure DescribeCreateFailure(string? errorCode, FailureRecheckResult recheck, bool fromUserAction)
    {
        var code = BoundedCode(errorCode);
        var recheckCode = BoundedCode(recheck.Code);
        return new(
            $"create failed code={code} recheck={recheck.Result} recheckCode={recheckCode}",
            $"This device's key request could not be created (code={code}, recheck={recheck.Result}).",
            "own-device-key-request-create-failed-" + code,
            fromUserAction ? "OwnDeviceKey_RequestFailed" : null);
    }
}
