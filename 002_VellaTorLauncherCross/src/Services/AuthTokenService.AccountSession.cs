namespace VellaTor.Launcher.Cross.Services;

public sealed partial class AuthTokenService
{
    /// <summary>
    /// The stored session still belongs to the expected account (when one is given), was issued to
    /// <paramref name="deviceId"/>, and is valid for <paramref name="relay"/>.
    /// </summary>
    internal static bool PriorOwnerSessionMatches(
        AgentAuthSessionFile? session, string relay, string deviceId, string? expectedOwnerUserId = null)
        => session is not null
           && !string.IsNullOrWhiteSpace(session.OwnerUserId)
           && (expectedOwnerUserId is null || string.Equals(session.OwnerUserId.Trim(), expectedOwnerUserId.Trim(), StringComparison.Ordinal))
           && !string.IsNullOrWhiteSpace(deviceId)
           && string.Equals(session.DeviceId, deviceId, StringComparison.Ordinal)
           && VerifiedRelayAllowsRequest(session, relay);

    /// <summary>An account session with an owner and a token that is still valid or can still be refreshed.</summary>
    internal bool HasUsableAccountSession()
    {
        var session = ReadAccountSession();
        var now = DateTimeOffset.UtcNow;
        return session is not null
               && !string.IsNullOrWhiteSpace(session.OwnerUserId)
               && !string.IsNullOrWhiteSpace(session.AccessToken)
               && (session.AccessTokenExpiresAtUtc > now
                   || !string.IsNullOrWhiteSpace(session.RefreshToken) && session.RefreshTokenExpiresAtUtc > now);
    }

    /// <summary>The token that is cancelled when the current account's lifecycle ends; none when no lifecycle is wired.</summary>
    internal CancellationToken CaptureAccountLifecycleToken() => _captureLifecycleToken?.Invoke() ?? CancellationToken.None;
}
