/*
 * Each refresh resolves a bearer token, sends GET /me/contacts, retries with a renewed token when
 * the relay answers 401, then parses the body and maps it into a ContactFolderSnapshot for the
 * store. Wire values are mapped leniently: entries without ids are dropped, missing names fall
 * back to ids or e-mail, and unrecognized strings become Unknown. Concurrent refreshes share one
 * field, the cancellation source of the newest read, guarded by a lock. Any failure that is not a
 * cancellation records a short failure code in the store, such as "signed_out", "http_403",
 * "malformed" or "unreachable".
 */
using System.Net.Http.Json;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Reads the account's contacts and folder memberships (GET /me/contacts) into the contact/folder
/// snapshot store. A failed read keeps the last snapshot and marks the store stale; a newer read
/// cancels an older one still running.
/// </summary>
internal sealed class ContactFolderProjectionClient(
    ContactFolderSnapshotStore store,
    Func<string, Task<string>> resolveAccessToken,
    Func<string, TimeSpan, HttpClient> buildBearerClient,
    Func<string, string> resolveLocalPath,
    Action<string> log)
{
    /// <summary>
    /// Passed to the client builder for each attempt, so a read with two renewals can take up to
    /// three full timeouts.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    private readonly object _gate = new();
    /// <summary>
    /// Cancellation source of the newest running refresh; null when none is running.
    /// </summary>
    private CancellationTokenSource? _inFlight;

    /// <summary>Abandons the read under way (account switch, sign-out).</summary>
    public void CancelInFlight()
    {
        lock (_gate)
        {
            _inFlight?.Cancel();
            _inFlight = null;
        }
    }

    /// <summary>True when a snapshot was read and applied.</summary>
    public async Task<bool> RefreshAsync(string serverUrl)
    {
        // Each call gets its own source, so a newer call or CancelInFlight can cancel only this
        // read.
        var cancellation = new CancellationTokenSource();
        lock (_gate)
        {
            _inFlight?.Cancel();
            _inFlight = cancellation;
        }
        try
        {
            var token = await resolveAccessToken(serverUrl).ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(token))
            {
                store.MarkRefreshFailed("signed_out");
                return false;
            }
            async Task<HttpResponseMessage> ReadAsync(string bearer)
            {
                using var http = buildBearerClient(bearer, RequestTimeout);
                return await http.GetAsync(
                    RelayEndpointResolver.ResolveApiBaseUrl(serverUrl) + "/me/contacts", cancellation.Token).ConfigureAwait(true);
            }
            var response = await ReadAsync(token).ConfigureAwait(true);
            // A token the relay refuses (a relay may drop one before its stated expiry) is noted as
            // refused, and the contacts are read again with the renewed session; twice at most, as
            // a folder session taken over from its agent may be refused in turn and is then refreshed.
            for (var renewals = 0; response.StatusCode == System.Net.HttpStatusCode.Unauthorized && renewals < 2; renewals++)
            {
                // The refused token is reported before asking for a new one.
                AuthTokenService.NoteSessionRefusedByRelay(token);
                var renewed = await resolveAccessToken(serverUrl).ConfigureAwait(true);
                // Stops when renewal yields nothing or the same token; the 401 then stays the
                // response and is stored as "http_401".
                if (string.IsNullOrWhiteSpace(renewed) || renewed == token)
                    break;
                token = renewed;
                // The refused response is disposed before it is replaced; the final one is
                // disposed by the using below.
                response.Dispose();
                response = await ReadAsync(token).ConfigureAwait(true);
            }
            // Disposes the final response on every return and exception path.
            using var answer = response;
            if (!response.IsSuccessStatusCode)
            {
                log($"Contacts could not be loaded: HTTP {(int)response.StatusCode}.");
                store.MarkRefreshFailed("http_" + (int)response.StatusCode);
                return false;
            }
            // GetAsync buffers the body by default, so it is still readable after the client
            // inside ReadAsync is disposed.
            var wire = await response.Content.ReadFromJsonAsync<MeContactsSnapshotWire>(cancellation.Token).ConfigureAwait(true);
            if (wire is null)
            {
                store.MarkRefreshFailed("empty_body");
                return false;
            }
            return store.Apply(ToSnapshot(wire));
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only this call's own cancellation lands here, and the store is left untouched. An
            // HttpClient timeout is not one: its TaskCanceledException falls through and is stored
            // as "unreachable".
            return false;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            log($"Contacts could not be loaded: {ex.Message}");
            store.MarkRefreshFailed(ex is System.Text.Json.JsonException ? "malformed" : "unreachable");
            return false;
        }
        finally
        {
            lock (_gate)
            {
                // Cleared only if still ours; a newer refresh may already have put its own source
                // there.
                if (ReferenceEquals(_inFlight, cancellation)) _inFlight = null;
            }
            cancellation.Dispose();
        }
    }

    private ContactFolderSnapshot ToSnapshot(MeContactsSnapshotWire wire)
    {
        // An access with no membership status counts as active, while a folder overview with none
        // maps to Unknown.
        var accesses = (wire.ContactFolderAccesses ?? [])
            .Where(a => !string.IsNullOrWhiteSpace(a.ContactUserId) && !string.IsNullOrWhiteSpace(a.FolderId))
            .Select(a => new FolderPersonAccess(
                a.FolderId!, a.FolderDisplayName ?? a.FolderId!, a.ContactUserId!,
                Role(a.Role), State(a.MembershipStatus ?? "active"), a.IsFolderOwner, a.DisplayName, a.SourceInvitationId,
                Status(a.ContactStatus), a.RoleUpgradeRequested, a.SeatRefusedAtUtc))
            .ToArray();
        // Name falls back to e-mail, then user id. A contact's accesses are matched by exact user
        // id.
        var contacts = (wire.Contacts ?? [])
            .Where(c => !string.IsNullOrWhiteSpace(c.ContactUserId))
            .Select(c => new ContactListItem(
                c.ContactUserId!, c.DisplayName ?? c.Email ?? c.ContactUserId!, c.Nickname ?? string.Empty,
                Status(c.Status), Presence(c.Presence), c.Revision,
                accesses.Where(a => a.ContactUserId == c.ContactUserId).ToArray(),
                c.Email, c.ParticipantId, c.CanSendFiles, null, c.Presence?.LastSeenBucket))
            .ToArray();
        // When IsOwner is set, the role is forced to Owner whatever MyRole says.
        var folders = (wire.FolderOverviews ?? [])
            .Where(f => !string.IsNullOrWhiteSpace(f.FolderId))
            .Select(f => new FolderAccessItem(
                f.FolderId!, f.DisplayName ?? f.FolderId!, resolveLocalPath(f.FolderId!), f.OwnerUserId, f.OwnerDisplayName,
                f.IsOwner, f.EnabledOwnDeviceCount,
                accesses.Where(a => a.FolderId == f.FolderId).ToArray(),
                f.IsOwner ? FolderRole.Owner : Role(f.MyRole), State(f.MembershipStatus),
                f.RoleUpgradeRequested, f.SeatRefusedAtUtc))
            .ToArray();
        // A missing SharePresence flag counts as true.
        return new ContactFolderSnapshot(wire.SnapshotRevision, contacts, folders, wire.SharePresence ?? true);
    }

    /// <summary>
    /// Trimmed and case-insensitive: " Viewer " gives Reader, "sender" gives Editor, null or any
    /// other value gives Unknown.
    /// </summary>
    private static FolderRole Role(string? role) => role?.Trim().ToLowerInvariant() switch
    {
        "owner" => FolderRole.Owner,
        "admin" => FolderRole.Admin,
        "manager" => FolderRole.Manager,
        "editor" or "sender" => FolderRole.Editor,
        "viewer" or "reader" or "downloader" => FolderRole.Reader,
        _ => FolderRole.Unknown,
    };

    private static MembershipState State(string? status) => status?.Trim().ToLowerInvariant() switch
    {
        "active" => MembershipState.Active,
        "pending" => MembershipState.Pending,
        _ => MembershipState.Unknown,
    };

    private static ContactStatus Status(string? status) => status?.Trim().ToLowerInvariant() switch
    {
        "active" => ContactStatus.Active,
        "blocked" => ContactStatus.Blocked,
        "removed" => ContactStatus.Removed,
        _ => ContactStatus.Unknown,
    };

    /// <summary>
    /// No presence object or no state gives Hidden, while an unrecognized state such as "away"
    /// gives Unknown.
    /// </summary>
    private static ContactPresence Presence(ContactPresenceWire? presence) => presence?.State?.Trim().ToLowerInvariant() switch
    {
        null => ContactPresence.Hidden,
        "online" => ContactPresence.Online,
        "offline" => ContactPresence.Offline,
        _ => ContactPresence.Unknown,
    };
}
