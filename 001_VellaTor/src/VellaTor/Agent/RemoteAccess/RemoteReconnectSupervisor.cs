/*
 * Holds the renewer's shared state: its gate, its backoff, and delegates for the session path,
 * loading a session from disk and refreshing it, plus a clock. It also has helpers that classify a
 * failed refresh and check whether disk now holds a different usable session. RemoteRefreshAttempt
 * carries one refresh outcome: whether it renewed, or the failing HTTP status and body.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Agent.Lan;
namespace VellaTor.Agent.RemoteAccess;

internal readonly record struct RemoteRefreshAttempt(
    bool Renewed,
    HttpStatusCode? FailureStatusCode,
    string? FailureBody);

internal sealed partial class RemoteSessionRenewer
{
    private readonly SemaphoreSlim _gate;
    private readonly RemoteConnectRenewalBackoff _backoff;
    private readonly Func<string> _sessionPath;
    private readonly Func<string, AgentAuthSession?> _loadSession;
    private readonly Func<string, AgentAuthSession, CancellationToken, Task<RemoteRefreshAttempt>> _refresh;
    private readonly bool _launcherOwned;
    private readonly bool _reportRefusal;
    private readonly Func<DateTimeOffset> _clock;

    public RemoteSessionRenewer(
        SemaphoreSlim gate,
        RemoteConnectRenewalBackoff backoff,
        Func<string> sessionPath,
        Func<string, AgentAuthSession?> loadSession,
        Func<string, AgentAuthSession, CancellationToken, Task<RemoteRefreshAttempt>> refresh,
        bool launcherOwned,
        Func<DateTimeOffset>? clock = null,
        bool reportRefusal = true)
    {
        _gate = gate;
        _backoff = backoff;
        _sessionPath = sessionPath;
        _loadSession = loadSession;
        _refresh = refresh;
        _launcherOwned = launcherOwned;
        // Defaults to the current UTC time. Passing a clock lets the expiry checks run against a
        // fixed instant.
        _clock = clock ?? (static () => DateTimeOffset.UtcNow);
        _reportRefusal = reportRefusal;
    }

    /// <summary>
    /// A null status never counts as a refusal, even when the body reports a revoked device. With a
    /// status, either a relay refusal or a revoked-device body qualifies.
    /// </summary>
    internal static bool IsRefusal(HttpStatusCode? status, string? body)
        => status is { } code
            && (RelayRefreshAnswer.IsRelayRefusal(code, null, body)
                || AuthRejectionClassifier.IsDeviceRevoked(body));

    /// <summary>
    /// Reloads the session from disk on every call. Returns true only when the disk session has a
    /// non-blank access token that differs ordinally from the refused one, has a non-blank refresh
    /// token, and that refresh token is not known to be expired.
    /// </summary>
    private bool HasNewerSessionOnDisk(string path, AgentAuthSession refusedSession, DateTimeOffset now)
    {
        var disk = _loadSession(path);
        return disk is not null
            && !string.Equals(disk.AccessToken, refusedSession.AccessToken, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(disk.AccessToken)
            && !string.IsNullOrWhiteSpace(disk.RefreshToken)
            && !RefreshTokenKnownExpired(disk, now);
    }

    /// <summary>
    /// DateTimeOffset.MinValue means the expiry is unknown and counts as not expired. Otherwise an
    /// expiry equal to now already counts as expired.
    /// </summary>
    private static bool RefreshTokenKnownExpired(AgentAuthSession session, DateTimeOffset now)
        => session.RefreshTokenExpiresAtUtc > DateTimeOffset.MinValue
            && session.RefreshTokenExpiresAtUtc <= now;
}
