using VellaTor.Core.Diagnostics;

namespace VellaTor.Agent.RemoteAccess;

/// <summary>
/// One renewal of the remote-connect session, serialized by the gate. A token another renewal
/// already replaced needs nothing; a token the relay refused stays refused; a network failure
/// and a failed refresh back off before the next attempt.
/// </summary>
internal sealed partial class RemoteSessionRenewer
{
    private static readonly TimeSpan NetworkBackoff = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan FailedRefreshBackoff = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan UnrenewableBackoff = TimeSpan.FromMinutes(5);

    public async Task<RemoteSessionRenewal> EnsureFreshAsync(string? rejectedToken, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var now = _clock();
            var path = _sessionPath();
            var session = _loadSession(path);
            if (session is null || string.IsNullOrWhiteSpace(session.AccessToken) || string.IsNullOrWhiteSpace(session.RefreshToken))
            {
                return RemoteSessionRenewal.Unrenewable;
            }

            // The caller names what the relay refused: the presented access token, or the device the
            // refused probe reported. Naming neither the current token nor this session's device
            // means another renewal already replaced it.
            if (rejectedToken is not null
                && !string.Equals(session.AccessToken, rejectedToken, StringComparison.Ordinal)
                && !string.Equals(session.DeviceId, rejectedToken, StringComparison.Ordinal))
            {
                return RemoteSessionRenewal.Unchanged;
            }

            if (string.Equals(_backoff.RefusedAccessToken, session.AccessToken, StringComparison.Ordinal))
            {
                return _backoff.RefusedOutcome;
            }

            if (now < _backoff.UnrenewableUntil)
            {
                return RemoteSessionRenewal.Unrenewable;
            }

            if (RefreshTokenKnownExpired(session, now))
            {
                // A launcher-owned session is renewed by a new sign-in there; any other cannot be.
                if (_launcherOwned) return RemoteSessionRenewal.Refused;
                _backoff.UnrenewableUntil = now + UnrenewableBackoff;
                return RemoteSessionRenewal.Unrenewable;
            }

            if (now < _backoff.NetworkUntil
                || (string.Equals(_backoff.FailedForcedToken, session.RefreshToken, StringComparison.Ordinal) && now < _backoff.FailedForcedUntil))
            {
                return RemoteSessionRenewal.Transient;
            }

            var attempt = await _refresh(path, session, cancellationToken);
            if (attempt.Renewed)
            {
                _backoff.RefusedAccessToken = null;
                _backoff.FailedForcedToken = null;
                _backoff.NetworkUntil = DateTimeOffset.MinValue;
                return RemoteSessionRenewal.Renewed;
            }

            if (IsRefusal(attempt.FailureStatusCode, attempt.FailureBody))
            {
                // Another process may have rotated the session while this refresh was refused.
                if (HasNewerSessionOnDisk(path, session, now))
                {
                    return RemoteSessionRenewal.Renewed;
                }

                _backoff.RefusedAccessToken = session.AccessToken;
                _backoff.RefusedOutcome = AuthRejectionClassifier.IsDeviceRevoked(attempt.FailureBody)
                    ? RemoteSessionRenewal.Revoked
                    : RemoteSessionRenewal.Refused;
                if (_reportRefusal)
                {
                    Telemetry.CaptureNotice(
                        $"remote-connect session renewal was refused by the relay ({_backoff.RefusedOutcome}).",
                        "remote-access",
                        new[] { "remote_connect_renewal_refused" });
                }
                return _backoff.RefusedOutcome;
            }

            if (attempt.FailureStatusCode is null)
            {
                _backoff.NetworkUntil = now + NetworkBackoff;
            }
            else
            {
                _backoff.FailedForcedToken = session.RefreshToken;
                _backoff.FailedForcedUntil = now + FailedRefreshBackoff;
            }

            return RemoteSessionRenewal.Transient;
        }
        finally
        {
            _gate.Release();
        }
    }
}
