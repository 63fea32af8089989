using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using VellaTor.Agent;

/// <summary>
/// Session plumbing of the download side: the bearer header, the shared session-file lock, the
/// origin check of managed rows, fan-out of a session to sibling folders, and the manifest
/// identity of a server record.
/// </summary>
internal partial class Program
{
    /// <summary>
    /// Per relay, owner and device: the access-token expiry of the session that last replaced a
    /// known source. A replacement never moves the floor back.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Server, string Owner, string Device), DateTimeOffset> SessionValidationFloors = new();

    internal static void ApplyBearerToken(HttpClient httpClient, string? accessToken)
        => httpClient.DefaultRequestHeaders.Authorization = string.IsNullOrWhiteSpace(accessToken)
            ? null
            : new AuthenticationHeaderValue("Bearer", accessToken);

    /// <summary>The lock every writer of the shared session file takes (the commit lock).</summary>
    internal static Task<IDisposable> AcquireAuthSessionFileLockAsync(CancellationToken cancellationToken, string? lockPathOverride)
        => AcquireSessionCommitLockAsync(cancellationToken, lockPathOverride);

    /// <summary>Same scheme, host and port; either URL blank or relative is no match.</summary>
    internal static bool IsSameOrigin(string? left, string? right)
        => Uri.TryCreate(left, UriKind.Absolute, out var a)
           && Uri.TryCreate(right, UriKind.Absolute, out var b)
           && Uri.Compare(a, b, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;

    /// <summary>A complete session (every identity field and both tokens) issued by this relay.</summary>
    internal static bool IsExactAuthSession(AgentAuthSession session, string serverUrl)
        => SessionMatchesConfiguredRelayEndpoint(session, serverUrl);

    /// <summary>
    /// Persists a freshly registered session under the session-file lock, refusing (Conflict) when
    /// another owner or device took the file meanwhile; an identical save already there is kept.
    /// </summary>
    internal static async Task<AgentAuthSession> PersistRegisteredAuthSessionAsync(
        string authSessionPath,
        AgentAuthSession registered,
        AgentAuthSession? expectedSource,
        CancellationToken cancellationToken,
        string? lockPathOverride)
        => await PersistAuthSessionWithOwnershipRecheckAsync(authSessionPath, registered, expectedSource, cancellationToken, lockPathOverride)
           ?? registered;

    /// <summary>
    /// Copies the session held in memory to the other active folders that share its origin, owner
    /// and device. Nothing is written when the primary file meanwhile holds another session (its
    /// writer fans that one out), nor for a session older than one that already replaced it.
    /// </summary>
    internal static async Task FanOutSessionToActiveRootsAsync(string authSessionPath, AgentAuthSession session, CancellationToken cancellationToken)
    {
        using (await AcquireSessionCommitLockAsync(cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var onDisk = ReadAuthSessionFile(authSessionPath);
            if ((onDisk is not null && onDisk != session)
                || (SessionValidationFloors.TryGetValue(SessionFloorKey(session), out var floor) && session.AccessTokenExpiresAtUtc < floor))
            {
                return;
            }

            FanOutSessionToActiveRootsCore(authSessionPath, session, onDisk ?? session);
        }
    }

    /// <summary>Writes the primary file, then the managed and active-folder copies that belong to
    /// the source's owner and device. The caller holds the session-file lock.</summary>
    internal static void FanOutSessionToActiveRootsCore(string authSessionPath, AgentAuthSession session, AgentAuthSession? sourceSession)
        => PersistAuthSessionOwned(authSessionPath, session, sourceSession);

    internal static void StoreSessionValidationSequenceFloor(AgentAuthSession replacement, AgentAuthSession source)
    {
        if (!AuthSessionMatchesOwnerAndDevice(replacement, source))
        {
            return;
        }

        SessionValidationFloors.AddOrUpdate(
            SessionFloorKey(replacement),
            replacement.AccessTokenExpiresAtUtc,
            (_, floor) => floor > replacement.AccessTokenExpiresAtUtc ? floor : replacement.AccessTokenExpiresAtUtc);
    }

    private static (string Server, string Owner, string Device) SessionFloorKey(AgentAuthSession session)
        => (session.ServerUrl ?? string.Empty, session.OwnerUserId ?? string.Empty, session.DeviceId);

    /// <summary>
    /// SHA-256 (lower-case hex) over the fields that make one manifest version of a record: any
    /// change of path, version, content, size, deletion or rename yields another value.
    /// </summary>
    internal static string ManifestSha256(ServerFileRecord item)
    {
        var canonical = string.Join('\u001F',
            item.Id,
            item.RelativePath,
            item.Version.ToString(CultureInfo.InvariantCulture),
            item.ContentHash,
            item.Size.ToString(CultureInfo.InvariantCulture),
            item.LogicalContentHash ?? string.Empty,
            item.LogicalSizeBytes?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            item.WireContentHash ?? string.Empty,
            item.WireSizeBytes?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            item.IsDeleted ? "1" : "0",
            item.RenamedToRelativePath ?? string.Empty);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }
}
