using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Managed server folder (§8.1): enqueues an <c>add-folder</c> command on the relay for a
/// server-side device, then polls its result. The relay only transports + audits; the
/// <c>pelverel-agent</c> on that device stores the shared sync root and starts the
/// filesystem→engine bridge. No one-time storage key is ever emitted (§1/§5).
/// </summary>
/// <remarks>
/// Each request is capped by <see cref="RequestTimeout"/> so a dead/blackholed relay
/// fails fast instead of hanging the UI (a stuck Send button looked like a no-op). All
/// relay failures are logged with their cause — the host logger is last-words crash-only
/// and a swallowed exception is undebuggable.
///
/// Browse listing shares the command plane but tunnels back a result: the request is
/// enqueued via <see cref="BrowseListAsync"/> and polled until the agent answers or
/// 30 seconds pass.
/// </remarks>
public sealed class ServerFolderService {
    /// <summary>
    /// Per-request bound for every relay exchange (enqueue, one status poll).
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    private readonly string _serverUrl;
    private readonly Action<string> _log;

    public ServerFolderService(string serverUrl, Action<string> log) {
        // Trailing slashes are trimmed before resolving, so the "/devices/..." and "/browse/..."
        // paths appended later never get a double slash. A null URL becomes empty.
        _serverUrl = RelayEndpointResolver.ResolveApiBaseUrl((serverUrl ?? string.Empty).TrimEnd('/'));
        _log = log;
    }

    // SECURITY: every API hop carries the user's bearer token so the relay attributes
    // device rows and agent commands to the owner rather than "public control plane".
    private static HttpClient BearerClient(string accessToken) {
        HttpClient client = ClientVersionInfo.CreateGuardedClient();
        // The timeout bounds one exchange, not a whole poll loop. The browse and command loops
        // keep their own deadlines on top of it.
        client.Timeout = RequestTimeout; // fail fast rather than hang the UI on a dead relay
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return client;
    }

    /// <summary>List a directory (by virtual path) on a server agent. Needs network to the relay.</summary>
    public Task<RemoteBrowseResult> BrowseListAsync(string accessToken, string targetDeviceId, string virtualPath, CancellationToken ct = default) =>
        RunBrowseAsync(accessToken, targetDeviceId, virtualPath ?? string.Empty, "list", ct);

    /// <summary>Lists a remote folder (the add-server-folder dialog's browse).</summary>
    public Task<RemoteBrowseResult> BrowseAsync(string accessToken, string targetDeviceId, string virtualPath, CancellationToken ct = default) =>
        BrowseListAsync(accessToken, targetDeviceId, virtualPath, ct);

    /// <summary>A browse of the named kind ("list" when none is named).</summary>
    public Task<RemoteBrowseResult> BrowseAsync(string accessToken, string targetDeviceId, string virtualPath, string? uiProtocol, CancellationToken ct = default) =>
        RunBrowseAsync(accessToken, targetDeviceId, virtualPath ?? string.Empty, string.IsNullOrWhiteSpace(uiProtocol) ? "list" : uiProtocol, ct);

    /// <summary>Create a subfolder on a server agent under the given parent folder.</summary>
    public Task<RemoteBrowseResult> BrowseMkdirAsync(string accessToken, string targetDeviceId,
        string parentVirtualPath, string name, CancellationToken ct = default) {
        // Whitespace is trimmed first, then edge slashes, so " /Photos/ " becomes "Photos".
        // Slashes inside the name are kept.
        var cleanName = (name ?? string.Empty).Trim().Trim('/');
        var parent = (parentVirtualPath ?? string.Empty).Trim().Trim('/');
        // An empty parent is refused, so mkdir never targets the agent's root.
        if (string.IsNullOrEmpty(parent)) {
            return Task.FromResult(RemoteBrowseResult.Fail("Open a server folder first."));
        }
        if (string.IsNullOrEmpty(cleanName)) {
            return Task.FromResult(RemoteBrowseResult.Fail("Enter a name for the new folder."));
        }
        // For example, parent "Photos" and name "Trips" enqueue mkdir for "Photos/Trips".
        return RunBrowseAsync(accessToken, targetDeviceId, parent + "/" + cleanName, "mkdir", ct);
    }

    /// <summary>
    /// Validate a rename request for a folder on a server agent. Remote rename is disabled,
    /// so a valid request is still refused with an explanation.
    /// </summary>
    public Task<RemoteBrowseResult> BrowseRenameAsync(string accessToken, string targetDeviceId,
        string virtualPath, string newName, CancellationToken ct = default) {
        var target = (virtualPath ?? string.Empty).Trim().Trim('/');
        var cleanName = (newName ?? string.Empty).Trim().Trim('/');

        // Input is checked before the refusal, so the user fixes empty or slashed names first. No
        // request reaches the relay, and a valid request still fails.
        if (string.IsNullOrEmpty(target)) {
            return Task.FromResult(RemoteBrowseResult.Fail("Pick a folder to rename."));
        }
        if (string.IsNullOrEmpty(cleanName)) {
            return Task.FromResult(RemoteBrowseResult.Fail("Enter a new name."));
        }
        if (cleanName.Contains('/') || cleanName.Contains('\\')) {
            return Task.FromResult(RemoteBrowseResult.Fail("A folder name can't contain a slash."));
        }
        return Task.FromResult(RemoteBrowseResult.Fail(
            "Remote rename is disabled because it could remove the original folder. "
            + "Create the new folder and copy files instead."));
    }

    /// <summary>
    /// Validate a delete request for a folder on a server agent. Remote delete is disabled,
    /// so a valid request is still refused with an explanation.
    /// </summary>
    public Task<RemoteBrowseResult> BrowseDeleteAsync(string accessToken, string targetDeviceId,
        string virtualPath, CancellationToken ct = default) {
        var target = (virtualPath ?? string.Empty).Trim().Trim('/');
        // Only an empty path gets a different message. Every call fails without contacting the
        // relay.
        if (string.IsNullOrEmpty(target))
            return Task.FromResult(RemoteBrowseResult.Fail("Pick a folder to delete."));
        return Task.FromResult(RemoteBrowseResult.Fail(
            "Remote delete is disabled until a reversible recovery-bin workflow is available."));
    }

    private async Task<RemoteBrowseResult> RunBrowseAsync(string accessToken, string targetDeviceId,
        string virtualPath, string kind, CancellationToken ct, string? newName = null) {
        try {
            using HttpClient client = BearerClient(accessToken);
            HttpResponseMessage enqueue = await client.PostAsJsonAsync(
                $"{_serverUrl}/devices/{Uri.EscapeDataString(targetDeviceId)}/browse",
                new { path = virtualPath ?? string.Empty, kind, newName }, ct);
            if (!enqueue.IsSuccessStatusCode) {
                string? body;
                // A body that can't be read becomes empty, so the user still gets a status-based
                // message.
                try {
                    body = await enqueue.Content.ReadAsStringAsync(ct);
                } catch (Exception error) when (error is HttpRequestException or IOException) {
                    body = string.Empty;
                }
                string? reasonCode = BrowseRefusalReasonCode(body);
                // Only the status and reason code are logged, never the body.
                _log($"[server-folder] browse enqueue failed: HTTP {(int)enqueue.StatusCode} reason={reasonCode ?? "none"}");
                return RemoteBrowseResult.Fail(BrowseRefusalMessage((int)enqueue.StatusCode, reasonCode));
            }
            using JsonDocument enq = JsonDocument.Parse(await enqueue.Content.ReadAsStringAsync(ct));
            string? requestId = enq.RootElement.TryGetProperty("requestId", out JsonElement rid) ? rid.GetString() : null;
            if (string.IsNullOrWhiteSpace(requestId)) {
                return RemoteBrowseResult.Fail("The server did not return a browse request id.");
            }

            // This 30 s deadline is separate from the 15 s per-request timeout. A poll started
            // just before the deadline can run past it.
            DateTimeOffset deadline = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(30);
            while (DateTimeOffset.UtcNow < deadline) {
                // Waiting before the first poll gives the agent time to answer. At 300 ms, a
                // browse makes at most about 100 status requests.
                await Task.Delay(300, ct);
                HttpResponseMessage status = await client.GetAsync($"{_serverUrl}/browse/{Uri.EscapeDataString(requestId)}", ct);
                // A non-success status is treated as "not ready yet" and retried until the
                // deadline.
                if (!status.IsSuccessStatusCode) {
                    continue;
                }
                using JsonDocument doc = JsonDocument.Parse(await status.Content.ReadAsStringAsync(ct));
                // A missing "status" property throws, and the outer catch turns that into a failed
                // browse.
                if (doc.RootElement.GetProperty("status").GetString() != "done") {
                    continue;
                }
                // A result without "ok" counts as a failure, just like ok=false.
                if (!doc.RootElement.TryGetProperty("ok", out JsonElement ok) || !ok.GetBoolean()) {
                    string? error = doc.RootElement.TryGetProperty("error", out JsonElement errEl) ? errEl.GetString() : null;
                    // An agent older than this build can't serve rename/delete/mkdir: it answers
                    // only with "Unsupported browse kind". The kind rides back in the result/log.
                    if (error != null && error.StartsWith("Unsupported browse kind", StringComparison.OrdinalIgnoreCase)) {
                        Telemetry.CaptureNotice($"Server agent too old for browse kind '{kind}' (client {ClientVersionInfo.Version}) — update the agent.", "server-folder", "browse-agent-too-old", kind);
                        return RemoteBrowseResult.Fail(OldAgentMessage(kind));
                    }
                    // This fallback is used when the agent reports failure without error text.
                    return RemoteBrowseResult.Fail(error ?? "The server agent could not list that folder.");
                }
                var entries = new System.Collections.Generic.List<RemoteBrowseEntry>();
                // A missing or non-array "entries" still yields success with an empty list, which
                // is what mkdir gets.
                if (doc.RootElement.TryGetProperty("entries", out JsonElement entriesEl)
                    && entriesEl.ValueKind == JsonValueKind.Array) {
                    foreach (JsonElement e in entriesEl.EnumerateArray()) {
                        entries.Add(new RemoteBrowseEntry(
                            e.TryGetProperty("name", out JsonElement n) ? n.GetString() ?? string.Empty : string.Empty,
                            e.TryGetProperty("path", out JsonElement p) ? p.GetString() ?? string.Empty : string.Empty,
                            e.TryGetProperty("isDirectory", out JsonElement d) && d.GetBoolean()));
                    }
                }
                return new RemoteBrowseResult(true, null, entries);
            }
            return RemoteBrowseResult.Fail("Timed out waiting for the server agent (is it online?).");
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
            throw;
        } catch (Exception error) {
            _log("[server-folder] browse error: " + error.GetType().Name + ": " + error.Message);
            return RemoteBrowseResult.Fail(error.Message);
        }
    }

    /// <summary>
    /// The stable machine reason from an HTTP 403 refusal body, null when absent. The relay
    /// sends the reason in the body (PeerApi.cs remote_browse_*); using it replaces guesswork.
    /// </summary>
    internal static string? BrowseRefusalReasonCode(string? body) {
        // An empty body gives null, which leads to the generic HTTP-status message.
        if (string.IsNullOrWhiteSpace(body)) {
            return null;
        }
        try {
            using JsonDocument doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) {
                return null;
            }
            // "reasonCode" wins over "code". A non-string value is skipped, not converted.
            foreach (var name in new[] { "reasonCode", "code" }) {
                if (doc.RootElement.TryGetProperty(name, out JsonElement reason) && reason.ValueKind == JsonValueKind.String) {
                    return reason.GetString();
                }
            }
        } catch (JsonException) {
        }
        return null;
    }

    /// <summary>
    /// The status is only used in the fallback. For example, 500 with no known code gives "Server
    /// refused the browse request (HTTP 500)."
    /// </summary>
    internal static string BrowseRefusalMessage(int status, string? reasonCode) {
        return reasonCode switch {
            "remote_browse_mkdir_own_device_only"
                => "Folders can only be created on a server agent signed in to your own account.",
            "device_access_denied"
                => "This server agent is signed in to a different account. Sign it in to your account and try again.",
            "target_device_revoked"
                => "This server agent was removed from your account. Enroll it again to use it.",
            "target_device_not_found"
                => "The relay doesn't know this server agent. Enroll it again and try again.",
            "remote_browse_requires_pro"
                => "Browsing a server agent requires the Pro plan.",
            // P1-4: the device's connection rejected too many simultaneous requests —
            // retry once the in-flight ones finish, don't dump the user
            // to the Server Storage section for what is a transient condition.
            "browse_rate_limited"
                => "Too many browse requests are still running. Wait a moment and try again.",
            // P1.3 update debt migration: an older relay/agent does not understand directional capabilities.
            "agent_update_required"
                => "The owner's device must update Pelverel before this folder can be browsed.",
            _ => $"Server refused the browse request (HTTP {status}).",
        };
    }

    private static string OldAgentMessage(string kind) {
        // Any other kind, including "list", falls back to the generic "do this".
        string action = kind switch {
            "delete" => "delete folders",
            "rename" => "rename folders",
            "mkdir" => "create folders",
            _ => "do this",
        };
        return $"This server agent is running an older version that can't {action} yet. "
            + $"Update the server agent to {ClientVersionInfo.Version} or newer, then try again.";
    }

    /// <summary>Enqueue `add-folder` and return the command id, or null on failure.</summary>
    public async Task<string?> EnqueueAddFolderAsync(
        string accessToken,
        string targetDeviceId,
        string inviteId,
        string inviteSecret,
        string virtualPath,
        string folderId,
        string? wrapSecret = null,
        CancellationToken ct = default) {
        try {
            using HttpClient client = BearerClient(accessToken);
            // syncBackup is always true here. A null wrapSecret is still sent as a null field.
            var payload = new { inviteId, inviteSecret, virtualPath, folderId, syncBackup = true, wrapSecret };
            HttpResponseMessage response = await client.PostAsJsonAsync(
                $"{_serverUrl}/devices/{Uri.EscapeDataString(targetDeviceId)}/agent-commands",
                new { kind = "add-folder", payload }, ct);
            if (!response.IsSuccessStatusCode) {
                // Only the status code is logged, so the invite secret and the body never reach
                // the log.
                _log($"[server-folder] enqueue add-folder failed: HTTP {(int)response.StatusCode}");
                return null;
            }
            using JsonDocument doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // A reply without commandId returns null, the same as a failure, so callers can't tell
            // the two apart.
            return doc.RootElement.TryGetProperty("commandId", out JsonElement cid)
                ? cid.GetString()
                : null;
        } catch (Exception error) {
            // This catch also takes cancellation, so a cancelled enqueue returns null instead of
            // throwing.
            _log("[server-folder] enqueue error: " + error.GetType().Name + ": " + error.Message);
            return null;
        }
    }

    /// <summary>Poll an agent command until the agent acks it or the timeout elapses.</summary>
    public async Task<AgentCommandResult> PollCommandAsync(
        string accessToken,
        string commandId,
        TimeSpan timeout,
        CancellationToken ct = default) {
        DateTimeOffset deadline = DateTimeOffset.UtcNow + timeout;
        // If no poll succeeds before the deadline, the caller gets not-ok with status "unknown".
        // Otherwise it gets the last status seen, such as a pending one.
        AgentCommandResult last = new(false, "unknown", null, null);
        using HttpClient client = BearerClient(accessToken);
        // A zero or negative timeout skips polling and returns "unknown" at once. Unlike browse,
        // the first poll is sent immediately.
        while (DateTimeOffset.UtcNow < deadline) {
            try {
                HttpResponseMessage response = await client.GetAsync($"{_serverUrl}/agent-commands/{Uri.EscapeDataString(commandId)}", ct);
                if (response.IsSuccessStatusCode) {
                    using JsonDocument doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                    // A missing "status" property throws and is logged as a poll error, and the
                    // loop keeps going. A null value reads as "unknown".
                    string status = doc.RootElement.GetProperty("status").GetString() ?? "unknown";
                    string? errorCode = doc.RootElement.TryGetProperty("errorCode", out JsonElement ec) ? ec.GetString() : null;
                    string? error = doc.RootElement.TryGetProperty("error", out JsonElement e) ? e.GetString() : null;
                    // Only "completed" counts as success. "failed" is terminal but not ok.
                    last = new AgentCommandResult(status == "completed", status, errorCode, error);
                    // Any other status keeps polling.
                    if (status is "completed" or "failed") {
                        return last;
                    }
                }
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                throw;
            } catch (Exception error) {
                _log("[server-folder] poll error: " + error.GetType().Name + ": " + error.Message);
            }
            // The 500 ms delay also runs after an error, so a failing relay is retried at the same
            // pace until the deadline.
            await Task.Delay(500, ct);
        }
        return last;
    }
}
