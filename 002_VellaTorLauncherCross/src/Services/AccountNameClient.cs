using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading.Tasks;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services
{
    /// <summary>
    /// The outcome of a server-side name or contact-settings change, classified so the
    /// UI can report it without re-parsing strings.
    /// </summary>
    public sealed record NameChangeResult(
        NameChangeOutcome Outcome,
        int StatusCode = 0,
        string? FailureReason = null)
    {
        /// <summary>The common success case, pre-built.</summary>
        public static NameChangeResult Success { get; } =
            new(NameChangeOutcome.Ok);

        /// <summary>
        /// Every outcome other than Ok, including AccountSessionUnavailable, counts as a failure.
        /// </summary>
        public bool IsSuccess => Outcome == NameChangeOutcome.Ok;
    }

    /// <summary>
    /// Ships a profile display name, device names and contact settings to the mailbox
    /// server over account-scoped requests (<c>PUT /me/*</c> and friends). Device renames
    /// fall back to a legacy admin client when no account session can be resolved.
    /// </summary>
    public sealed class AccountNameClient
    {
        // How long a rename / contact-settings request may take. An explicit value, not
        // HttpClient.Timeout's 100s default, so a server that accepts the connection and
        // then stalls does not keep the call open for over a minute.
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(8);

        // At most this many characters of a rejection body are kept for logs.
        internal const int MaxLoggedReasonLength = 200;

        // Resolves the account session at send time (a delegate rather than a token
        // string), so a request always authenticates with the current session.
        private readonly Func<Task<string?>> _resolveAccountAccessToken;
        /// <summary>
        /// Takes the account token and the request timeout and returns a client; callers dispose
        /// what it returns.
        /// </summary>
        private readonly Func<string, TimeSpan, HttpClient> _buildAccountClient;
        private readonly Func<HttpClient>? _buildLegacyAdminClient;
        private readonly Action<string>? _log;

        /// <summary>
        /// Mints a fresh account session after a request was rejected with 401; the
        /// request is then retried once with it. <c>null</c> disables the retry.
        /// </summary>
        private readonly Func<Task<string?>>? _refreshAccountAccessToken;

        public AccountNameClient(
            Func<Task<string?>> resolveAccountAccessToken,
            Func<string, TimeSpan, HttpClient> buildAccountClient,
            Func<HttpClient>? buildLegacyAdminClient = null,
            Action<string>? log = null,
            Func<Task<string?>>? refreshAccountAccessToken = null)
        {
            // Only the resolver and the client factory are required. The legacy client, log sink
            // and refresh are optional and are null-checked at each use.
            _resolveAccountAccessToken = resolveAccountAccessToken
                ?? throw new ArgumentNullException(nameof(resolveAccountAccessToken));
            _buildAccountClient = buildAccountClient
                ?? throw new ArgumentNullException(nameof(buildAccountClient));
            _buildLegacyAdminClient = buildLegacyAdminClient;
            _log = log;
            _refreshAccountAccessToken = refreshAccountAccessToken;
        }

        /// <summary>
        /// Sends <c>PUT /me/name</c> authenticated with the signed-in account session.
        /// </summary>
        /// <param name="serverUrl">Mailbox base URL (e.g. <c>https://host</c> or <c>http://host:port</c>).</param>
        /// <param name="name">Display name. Must not be empty.</param>
        public async Task<NameChangeResult> RenameProfileAsync(string serverUrl, string name)
        {
            // Null is treated as empty. Name checks run before URL validation, so a bad name is
            // reported even when the URL is also invalid.
            var trimmed = (name ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                return new NameChangeResult(NameChangeOutcome.NameRequired);
            }

            // The 50-character limit applies to the trimmed name, so surrounding whitespace does
            // not count.
            if (trimmed.Length > 50)
            {
                return new NameChangeResult(NameChangeOutcome.NameTooLong);
            }

            if (!TryNormalizeServerUrl(serverUrl, out var baseUrl))
            {
                return new NameChangeResult(NameChangeOutcome.InvalidServerUrl);
            }

            return await SendAccountScopedAsync(
                baseUrl + "/me/name", "PUT /me/name", new SetDisplayNameRequest(trimmed));
        }

        // Contact settings ride the same account-scoped transport as the display-name
        // rename above: the account session is resolved at send time.

        /// <summary>Sends <c>PUT /me/contacts/presence-visibility</c> with the shared
        /// presence switch.</summary>
        public async Task<NameChangeResult> SetPresenceVisibilityAsync(
            string serverUrl, bool sharePresence)
        {
            if (!TryNormalizeServerUrl(serverUrl, out var baseUrl))
            {
                return new NameChangeResult(NameChangeOutcome.InvalidServerUrl);
            }

            return await SendAccountScopedAsync(
                baseUrl + "/me/contacts/presence-visibility",
                "PUT /me/contacts/presence-visibility",
                new SetPresenceVisibilityRequest(sharePresence));
        }

        /// <summary>Sends <c>PUT /me/contacts/{id}/nickname</c>. An empty nickname is
        /// sent as-is; an over-long one is refused locally without a round-trip.</summary>
        public async Task<NameChangeResult> SetContactNicknameAsync(
            string serverUrl, string contactUserId, string nickname)
        {
            var targetId = (contactUserId ?? string.Empty).Trim();
            if (targetId.Length == 0)
            {
                return new NameChangeResult(NameChangeOutcome.TargetMissing);
            }

            // There is no NameRequired check here, so an empty nickname passes. Null is treated as
            // empty.
            var trimmed = (nickname ?? string.Empty).Trim();
            if (trimmed.Length > 50)
            {
                return new NameChangeResult(NameChangeOutcome.NameTooLong);
            }

            if (!TryNormalizeServerUrl(serverUrl, out var baseUrl))
            {
                return new NameChangeResult(NameChangeOutcome.InvalidServerUrl);
            }

            return await SendAccountScopedAsync(
                baseUrl + "/me/contacts/" + Uri.EscapeDataString(targetId) + "/nickname",
                "PUT /me/contacts/{id}/nickname",
                new SetContactNicknameRequest(trimmed));
        }

        /// <summary>Removes a contact with
        /// <c>DELETE /me/contacts/{contactUserId}</c>, authenticated with the account
        /// session resolved at send time.</summary>
        public async Task<NameChangeResult> RemoveContactAsync(string serverUrl, string contactUserId)
        {
            var contactId = (contactUserId ?? string.Empty).Trim();
            if (contactId.Length == 0)
            {
                return new NameChangeResult(NameChangeOutcome.TargetMissing);
            }

            if (!TryNormalizeServerUrl(serverUrl, out var baseUrl))
            {
                return new NameChangeResult(NameChangeOutcome.InvalidServerUrl);
            }

            // Logs and telemetry use the route template, not the real URL, so contact ids never
            // reach fingerprints.
            const string endpoint = "DELETE /me/contacts/{contactUserId}";
            var accountToken = await ResolveAccountTokenAsync(endpoint);
            if (string.IsNullOrWhiteSpace(accountToken))
            {
                return AccountSessionUnavailable(endpoint);
            }

            // A fresh client is built per call around this token and disposed when the method
            // returns.
            using var client = _buildAccountClient(accountToken, RequestTimeout);
            return await SendDeleteAsync(
                client,
                baseUrl + "/me/contacts/" + Uri.EscapeDataString(contactId),
                endpoint,
                ContactRemoveFailure,
                accountToken);
        }

        /// <summary>Blocks or unblocks a contact via
        /// <c>POST /me/contacts/{contactUserId}/block</c> /
        /// <c>DELETE /me/contacts/{contactUserId}/block</c>.</summary>
        public async Task<NameChangeResult> SetContactBlockedAsync(
            string serverUrl, string contactUserId, bool blocked)
        {
            var contactId = (contactUserId ?? string.Empty).Trim();
            if (contactId.Length == 0)
            {
                return new NameChangeResult(NameChangeOutcome.TargetMissing);
            }

            if (!TryNormalizeServerUrl(serverUrl, out var baseUrl))
            {
                return new NameChangeResult(NameChangeOutcome.InvalidServerUrl);
            }

            var endpoint = blocked
                ? "POST /me/contacts/{contactUserId}/block"
                : "DELETE /me/contacts/{contactUserId}/block";
            var accountToken = await ResolveAccountTokenAsync(endpoint);
            if (string.IsNullOrWhiteSpace(accountToken))
            {
                return AccountSessionUnavailable(endpoint);
            }

            var url = baseUrl + "/me/contacts/" + Uri.EscapeDataString(contactId) + "/block";
            using var client = _buildAccountClient(accountToken, RequestTimeout);
            // Blocking POSTs an EmptyRequest serialized as JSON; unblocking is a bodiless DELETE.
            // Both carry the token, so both get the 401 retry.
            return blocked
                ? await SendPostAsync(client, url, endpoint, new EmptyRequest(),
                    ContactBlockFailure, accountToken)
                : await SendDeleteAsync(client, url, endpoint, ContactUnblockFailure,
                    accountToken);
        }

        /// <summary>
        /// Sends <c>PUT /devices/{id}/name</c>. The account session is used when one can
        /// be resolved; otherwise the legacy admin client, if any, carries the request.
        /// </summary>
        /// <param name="serverUrl">Mailbox base URL.</param>
        /// <param name="deviceId">Server-minted id of the device whose name changes.</param>
        /// <param name="name">Display name. Must not be empty.</param>
        public async Task<NameChangeResult> RenameDeviceAsync(
            string serverUrl, string deviceId, string name)
        {
            var normalizedDeviceId = (deviceId ?? string.Empty).Trim();
            if (normalizedDeviceId.Length == 0)
            {
                return new NameChangeResult(NameChangeOutcome.TargetMissing);
            }

            var trimmed = (name ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                return new NameChangeResult(NameChangeOutcome.NameRequired);
            }

            if (trimmed.Length > 50)
            {
                return new NameChangeResult(NameChangeOutcome.NameTooLong);
            }

            if (!TryNormalizeServerUrl(serverUrl, out var baseUrl))
            {
                return new NameChangeResult(NameChangeOutcome.InvalidServerUrl);
            }

            const string endpoint = "PUT /devices/{id}/name";
            var url = baseUrl + "/devices/" + Uri.EscapeDataString(normalizedDeviceId) + "/name";
            var payload = new SetDisplayNameRequest(trimmed);
            // The account session wins when it is presentable; otherwise fall back to the
            // legacy admin client.
            var accountToken = await ResolveAccountTokenAsync(endpoint);
            // A blank or whitespace token counts as no session and sends the request down the
            // legacy path.
            if (!string.IsNullOrWhiteSpace(accountToken))
            {
                using var accountClient = _buildAccountClient(accountToken, RequestTimeout);
                return await SendAsync(accountClient, url, endpoint, payload, accountToken);
            }

            // The legacy request passes accountToken null, so a 401 there is never refreshed or
            // retried. With neither a session nor a legacy client, the outcome is
            // AccountSessionUnavailable.
            var client = _buildLegacyAdminClient?.Invoke();
            if (client is null)
            {
                return AccountSessionUnavailable(endpoint);
            }

            // The legacy client comes from the factory per call and is disposed here once the
            // request finishes.
            using (client)
            {
                return await SendAsync(client, url, endpoint, payload, accountToken: null);
            }
        }

        /// <summary>
        /// Shared account-scoped transport: resolve the session at send time, route
        /// through the account client, and surface a missing session as its own
        /// outcome — a missing session is not a server rejection.
        /// </summary>
        private async Task<NameChangeResult> SendAccountScopedAsync(
            string url, string endpoint, object payload)
        {
            var accountToken = await ResolveAccountTokenAsync(endpoint);
            if (string.IsNullOrWhiteSpace(accountToken))
            {
                return AccountSessionUnavailable(endpoint);
            }

            using var client = _buildAccountClient(accountToken, RequestTimeout);
            return await SendAsync(client, url, endpoint, payload, accountToken);
        }

        /// <summary>
        /// A throwing token resolver degrades to the same outcome as an absent
        /// session (logged, never recorded as a server rejection).
        /// </summary>
        private async Task<string?> ResolveAccountTokenAsync(string endpoint)
        {
            try
            {
                // Any exception from the resolver is caught. Only its type name is logged, never
                // its message.
                return await _resolveAccountAccessToken();
            }
            catch (Exception ex)
            {
                _log?.Invoke($"{endpoint} failed: could not resolve an account session — {ex.GetType().Name}");
                return null;
            }
        }

        private NameChangeResult AccountSessionUnavailable(string endpoint)
        {
            _log?.Invoke($"{endpoint} not sent: no account session — the user has to sign in again");
            // The fingerprint is the same for every endpoint, so missing-session notices group
            // together regardless of the operation.
            Telemetry.CaptureNotice(
                $"[rename] {endpoint} not sent: no account session could be resolved",
                "account",
                new[] { "rename-no-account-session" });
            return new NameChangeResult(NameChangeOutcome.AccountSessionUnavailable);
        }

        /// <summary>
        /// Sends the request and folds every HTTP outcome into a terminal
        /// <see cref="NameChangeResult"/>.
        /// </summary>
        /// <param name="accountToken">The session this request authenticated with, <c>null</c>
        /// on the legacy admin-client path. Lets a 401 trigger one refresh-and-retry.</param>
        private Task<NameChangeResult> SendAsync(
            HttpClient client,
            string url,
            string endpoint,
            object payload,
            string? accountToken = null)
            => SendCoreAsync(
                c => c.PutAsJsonAsync(url, payload),
                client,
                accountToken,
                endpoint,
                RenameFailure,
                fingerprintPerEndpoint: true);

        /// <summary>
        /// accountToken is non-nullable here, so every POST takes part in the 401
        /// refresh-and-retry.
        /// </summary>
        private Task<NameChangeResult> SendPostAsync(
            HttpClient client,
            string url,
            string endpoint,
            object payload,
            FailureTag tag,
            string accountToken)
            => SendCoreAsync(c => c.PostAsJsonAsync(url, payload), client, accountToken,
                endpoint, tag, fingerprintPerEndpoint: false);

        /// <summary><c>DELETE</c> twin of <see cref="SendPostAsync"/>: empty body, but the
        /// same 401 refresh-and-retry and failure handling.</summary>
        private Task<NameChangeResult> SendDeleteAsync(
            HttpClient client,
            string url,
            string endpoint,
            FailureTag tag,
            string accountToken)
            => SendCoreAsync(c => c.DeleteAsync(url), client, accountToken,
                endpoint, tag, fingerprintPerEndpoint: false);

        // Log prefix, telemetry category and fingerprint stem for each endpoint family.
        private static readonly FailureTag RenameFailure = new(
            "rename", "account", "rename");
        /// <summary>
        /// Each contact operation has its own fingerprint stem, so these tags need no endpoint
        /// suffix to stay distinct.
        /// </summary>
        private static readonly FailureTag ContactRemoveFailure = new(
            "contacts", "contacts", "contacts-remove");
        private static readonly FailureTag ContactBlockFailure = new(
            "contacts", "contacts", "contacts-block");
        private static readonly FailureTag ContactUnblockFailure = new(
            "contacts", "contacts", "contacts-unblock");

        private async Task<NameChangeResult> SendCoreAsync(
            Func<HttpClient, Task<HttpResponseMessage>> send,
            HttpClient client,
            string? accountToken,
            string endpoint,
            FailureTag tag,
            bool fingerprintPerEndpoint)
        {
            try
            {
                var response = await send(client);

                // 401 on an authenticated call: mint a fresh session and retry ONCE
                // with its own client.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                    && accountToken is not null
                    && _refreshAccountAccessToken is not null)
                {
                    var refreshed = await _refreshAccountAccessToken();
                    if (!string.IsNullOrWhiteSpace(refreshed)
                        && !string.Equals(refreshed, accountToken, StringComparison.Ordinal))
                    {
                        // The retry needs its own client because the incoming client was built
                        // around the rejected token.
                        using var retryClient = _buildAccountClient(refreshed, RequestTimeout);

                        // The first response is disposed before the variable is overwritten, so
                        // only the retry's response is handled from here on.
                        response.Dispose();
                        response = await send(retryClient);
                    }
                }

                if (response.IsSuccessStatusCode)
                {
                    // The shared Success instance is returned; the record is immutable, so sharing
                    // it is harmless.
                    return NameChangeResult.Success;
                }

                var statusCode = (int)response.StatusCode;

                // A 401 that survives (or had no) refresh is surfaced by name instead of
                // masquerading as a content rejection.
                if (statusCode == 401 && accountToken is not null)
                {
                    // A 401 on an account-authenticated call ends here without reading the body,
                    // so FailureReason stays null. On the legacy admin path accountToken is null,
                    // so a 401 falls through to the generic HTTP branch and its body is logged.
                    _log?.Invoke($"{endpoint} refused: the account session is no longer valid — the user has to sign in again");
                    Telemetry.CaptureNotice(
                        $"[{tag.LogPrefix}] {endpoint} refused: account session rejected after a refresh",
                        tag.Category,
                        new[] { fingerprintPerEndpoint
                            ? $"{tag.Fingerprint}-session-rejected-{endpoint}"
                            : $"{tag.Fingerprint}-session-rejected" });
                    return new NameChangeResult(NameChangeOutcome.HttpFailure, statusCode);
                }

                // Fingerprints get an endpoint suffix only for the rename tag. That tag is shared
                // by PUT /me/name, presence visibility, nickname and device rename, while each
                // contact operation has its own stem. For example, a 403 gives
                // "rename-http-403-PUT /me/name" but "contacts-block-http-403".
                var reason = await ReadFailureReasonAsync(response);
                _log?.Invoke($"{endpoint} failed: HTTP {statusCode}{(reason.Length > 0 ? $" — {reason}" : string.Empty)}");
                Telemetry.CaptureNotice(
                    $"[{tag.LogPrefix}] {endpoint} failed: HTTP {statusCode}",
                    tag.Category,
                    new[] { fingerprintPerEndpoint
                        ? $"{tag.Fingerprint}-http-{statusCode}-{endpoint}"
                        : $"{tag.Fingerprint}-http-{statusCode}" });
                // An empty sanitized body becomes a null FailureReason rather than an empty
                // string.
                return new NameChangeResult(
                    NameChangeOutcome.HttpFailure, statusCode, reason.Length > 0 ? reason : null);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
            {
                _log?.Invoke($"{endpoint} failed: {ex.GetType().Name} — {ex.Message}");
                Telemetry.CaptureNotice(
                    $"[{tag.LogPrefix}] {endpoint} did not complete: {ex.GetType().Name}",
                    tag.Category,
                    new[] { fingerprintPerEndpoint
                        ? $"{tag.Fingerprint}-network-{endpoint}"
                        : $"{tag.Fingerprint}-network" });
                // StatusCode 0 marks that no HTTP response was classified. TaskCanceledException
                // also covers the 8s RequestTimeout expiring.
                return new NameChangeResult(NameChangeOutcome.NetworkFailure, 0, ex.Message);
            }
        }

        /// <summary>
        /// Extracts a short, safe, human-readable reason from a failed response body.
        /// A body that can't be read just means no reason.
        /// </summary>
        internal static async Task<string> ReadFailureReasonAsync(HttpResponseMessage response)
        {
            try
            {
                // Any failure while reading the body, not only I/O, gives an empty reason instead
                // of failing the whole result.
                return Sanitize(await response.Content.ReadAsStringAsync());
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reduces an arbitrary response body to one short log-safe line: control
        /// characters (including newlines) become spaces, runs of spaces collapse,
        /// and the result is capped at <see cref="MaxLoggedReasonLength"/>.
        /// </summary>
        internal static string Sanitize(string? body)
        {
            // A null, empty or all-whitespace body yields an empty reason.
            if (string.IsNullOrWhiteSpace(body))
            {
                return string.Empty;
            }

            var builder = new System.Text.StringBuilder(Math.Min(body.Length, MaxLoggedReasonLength));
            var previousWasSpace = false;
            foreach (var raw in body)
            {
                // The cap is checked before appending, so the result never exceeds
                // MaxLoggedReasonLength characters, even before TrimEnd.
                if (builder.Length >= MaxLoggedReasonLength)
                {
                    break;
                }

                // Control characters such as \r, \n and \t become spaces and then go through the
                // same collapsing as ordinary spaces.
                var c = char.IsControl(raw) ? ' ' : raw;
                if (c == ' ')
                {
                    // Leading spaces are dropped and each run collapses to one. For example, "
                    // Bad\r\n\tname  " builds "Bad name " here, which becomes "Bad name" after
                    // TrimEnd.
                    if (previousWasSpace || builder.Length == 0)
                    {
                        continue;
                    }

                    previousWasSpace = true;
                }
                else
                {
                    previousWasSpace = false;
                }

                builder.Append(c);
            }

            // At most one trailing space can remain after the loop; TrimEnd removes it.
            return builder.ToString().TrimEnd();
        }

        private static bool TryNormalizeServerUrl(string? serverUrl, out string normalized)
        {
            normalized = (serverUrl ?? string.Empty).Trim().TrimEnd('/');
            return normalized.Length > 0 && Uri.TryCreate(normalized, UriKind.Absolute, out _);
        }

        private readonly record struct FailureTag(
            string LogPrefix, string Category, string Fingerprint);
    }
}
