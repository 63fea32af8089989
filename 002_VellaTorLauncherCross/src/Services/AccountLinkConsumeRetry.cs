using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A device-link SCAN arrives with the joining desktop's PREVIOUS account token
/// when that profile was signed into another relay origin.
/// The relay account guard binds the account event to the session's relay, so
/// presenting that token there is rejected at the handshake — the only honest
/// move is to retry ONCE without it and let the relay issue a token for its own
/// origin. Couples to the joining account's EXISTING device approval exactly as
/// a normal device-link scan does; it bypasses no device approval gate.
/// </summary>
internal static class AccountLinkConsumeRetry
{
    /// <summary>Telemetry fingerprint of the retried join notice.</summary>
    internal const string Fingerprint = "join-account-link-stale-bearer-retried";

    /// <summary>Runs <paramref name="consume"/> and, for an account-link with a
    /// refused stored token, retries once without it. The wire contract is
    /// unchanged: a stale token on a non-account-link join stays a user-visible
    /// outcome.</summary>
    internal static async Task<InviteResult<ConsumeInviteResponse>> ConsumeAsync(
        Func<string?, string?, Task<InviteResult<ConsumeInviteResponse>>> consume,
        bool accountLink,
        string? joiningUserId,
        string? accountAccessToken,
        Action? onRetriedWithoutSession = null)
    {
        ArgumentNullException.ThrowIfNull(consume);
        // The first attempt passes the user id first, then the token.
        var first = await consume(joiningUserId, accountAccessToken);
        // Retry only when all four hold: an account-link, a failure, an AuthRejected reason, and a
        // nonblank token was sent. In every other case a retry would resend the same request.
        if (!accountLink || first.IsSuccess
            || first.FailureReason != InviteFailureReason.AuthRejected
            || string.IsNullOrWhiteSpace(accountAccessToken))
            return first;
        // Preserves a signed-in profile's identity session on a transient retried
        // refusal (FM-CK-179): the caller clears it lazily on a persisting refusal.
        onRetriedWithoutSession?.Invoke();
        // Both the user id and the token are dropped. There is exactly one retry, and its result
        // is returned as is, even when it fails.
        var retried = await consume(null, null);
        // The notice is captured for both outcomes.
        Telemetry.CaptureNotice(
            "Device-link join: the relay refused this profile's stale session token; retried without it: "
            + (retried.IsSuccess ? "accepted" : retried.FailureReason.ToString()) + ".",
            "launcher-join",
            Fingerprint);
        return retried;
    }
}
