using System.Text.Json;
using VellaTor.Agent;
using VellaTor.Core.Paths;

/// <summary>
/// Reading and matching the auth-session files the launcher and sibling agents share. Reads here
/// are quiet: a missing, refused or unparsable file reads as no session (the loud read with
/// telemetry is ReadAuthSessionFromDisk).
/// </summary>
internal partial class Program
{
    private static readonly JsonSerializerOptions AuthSessionJson = new() { PropertyNameCaseInsensitive = true };

    internal static AgentAuthSession? ReadAuthSessionFile(string authSessionPath)
    {
        try
        {
            return FolderSessionPathSafety.TryReadTextFile(authSessionPath, out var json)
                ? JsonSerializer.Deserialize<AgentAuthSession>(json, AuthSessionJson)
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal static AgentAuthSession? TryReadAuthSession(string? authSessionPath)
        => string.IsNullOrWhiteSpace(authSessionPath) ? null : ReadAuthSessionFile(authSessionPath);

    /// <summary>The session's owning user (the account user id when no owner is recorded).</summary>
    internal static bool TryGetUserId(AgentAuthSession? session, out string? userId)
    {
        userId = !string.IsNullOrWhiteSpace(session?.OwnerUserId) ? session.OwnerUserId : session?.UserId;
        return !string.IsNullOrWhiteSpace(userId);
    }

    /// <summary>Same owner and same device; tokens and expiries may differ (a rotation).</summary>
    internal static bool AuthSessionMatchesOwnerAndDevice(AgentAuthSession? candidate, AgentAuthSession source)
        => candidate is not null
           && string.Equals(candidate.OwnerUserId, source.OwnerUserId, StringComparison.Ordinal)
           && string.Equals(candidate.DeviceId, source.DeviceId, StringComparison.Ordinal);

    /// <summary>Every field equal (expiries included), and issued by the configured relay when one
    /// is given.</summary>
    internal static bool IsExactAuthSession(AgentAuthSession? current, AgentAuthSession session, string? serverUrl = null)
        => current is not null
           && current == session
           && (string.IsNullOrWhiteSpace(serverUrl) || SessionMatchesConfiguredRelayEndpoint(current, serverUrl));

    /// <summary>
    /// The write step of session persistence: writes the session where no materialization is
    /// pending, then reads it back. True only when the file now holds exactly this session.
    /// </summary>
    internal static bool MatchesPersistedAuthSession(string authSessionPath, AgentAuthSession session)
        => WriteAuthSessionSafelyIfNoMaterialization(authSessionPath, session)
           && ReadAuthSessionFile(authSessionPath) == session;

    /// <summary>A startup status line for the operator and the launcher.</summary>
    internal static void Announce(string message) => AppConsoleRenderer.WriteStatus(message);
}
