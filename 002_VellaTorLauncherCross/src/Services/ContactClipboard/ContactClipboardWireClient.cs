/*
 * Wraps the relay's contact-clipboard calls on one HttpClient that carries this device's id on
 * every request. Each public call builds a path under the versioned base and hands it to
 * SendAsync. SendAsync turns a success body into a value, and turns an error status into a
 * ContactClipboardWireError whose Retryable flag decides whether the result is a transient or a
 * permanent failure. Transport faults, unreadable JSON, and timeouts not caused by the caller's
 * token come back as a retryable network_unavailable failure instead of an exception. Two settable
 * filters can replace the incoming-page and acknowledgement results after the call has run.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core.Contacts;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

// Relay calls under /contact-clipboard/v1 (bearer = participant-bound account token, X-Device-Id = this device).
// Keys are base64 SubjectPublicKeyInfo, hashes lower-case hex of ContactClipboardPublicKeySet.Hash().
//   GET  /me/keyset?includeRekey=true          -> KeySet {participantId, state: "current"|"missing", signingPublicKey, agreementPublicKey, keySetHash, custodyApprovalRequired}
//   PUT  /me/keyset {signingPublicKey, agreementPublicKey}      -> KeySet
//   GET  /participants/{id}/keyset             -> KeySet (404 peer_not_provisioned)
//   POST /offers {offerId, recipientParticipantId, senderKeySetHash, recipientKeySetHash, format, bundleLength,
//                 payloadKinds, expiresAtUnixMs, envelope (base64 sealed bundle), signature (base64), envelopeDigest} -> Offer
//   GET  /offers/incoming                      -> {offers: [Offer], nextCursor}
//   GET  /offers/sent                          -> {offers: [Offer], nextCursor}
//   GET  /offers/{id}/envelope                 -> {envelope, signature}
//   POST /offers/{id}/ack {state: "claimed"|"declined", appliedFormat} -> Offer (state: pending, claimed, declined, expired)
// Offer = ContactClipboardOfferDto (camelCase). Errors: {code, error} with Retry-After on 429/503.
internal sealed class ContactClipboardWireClient : IDisposable
{
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive matching, for request bodies
    /// and responses alike. This matches the camelCase Offer shape listed above.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly string _base;

    public ContactClipboardWireClient(string serverUrl, string accessToken, string deviceId,
        Func<string, TimeSpan, HttpClient> clientFactory)
    {
        // Trailing slashes are trimmed, so a server URL that ends in '/' still gives a single
        // slash before contact-clipboard/v1.
        _base = serverUrl.TrimEnd('/') + "/contact-clipboard/v1";
        DeviceId = deviceId;
        // The factory builds the client from the access token and a 30-second timeout. A timeout
        // that surfaces as TaskCanceledException while the caller's token is not cancelled becomes
        // network_unavailable in SendAsync.
        _http = clientFactory(accessToken, TimeSpan.FromSeconds(30));
        // Removing first means a device header already on the factory's client is replaced, not
        // sent twice. TryAddWithoutValidation then adds it without header-format checks.
        _http.DefaultRequestHeaders.Remove("X-Device-Id");
        _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Device-Id", deviceId);
    }

    /// <summary>The device these calls are made for (X-Device-Id).</summary>
    public string DeviceId { get; }

    /// <summary>Test hook: sees every acknowledgement outcome and may replace it.</summary>
    public Func<ContactClipboardOfferDto, ContactClipboardWireResult<ContactClipboardOfferDto>, ContactClipboardWireResult<ContactClipboardOfferDto>>? QaAcknowledgementFilter { get; set; }

    /// <summary>Test hook: sees every incoming page outcome and may replace it.</summary>
    public Func<ContactClipboardWireResult<ContactClipboardOfferPage>, ContactClipboardWireResult<ContactClipboardOfferPage>>? QaIncomingFilter { get; set; }

    public Task<ContactClipboardWireResult<ContactClipboardKeySetDto>> GetOwnKeySetAsync(CancellationToken cancellationToken) =>
        SendAsync<ContactClipboardKeySetDto>(HttpMethod.Get, "/me/keyset?includeRekey=true", null, cancellationToken);

    /// <summary>
    /// The public keys go as base64 strings. The relay answers with the resulting KeySet.
    /// </summary>
    public Task<ContactClipboardWireResult<ContactClipboardKeySetDto>> PublishOwnKeySetAsync(ContactClipboardPublicKeySet keys, CancellationToken cancellationToken) =>
        SendAsync<ContactClipboardKeySetDto>(HttpMethod.Put, "/me/keyset",
            new { signingPublicKey = Convert.ToBase64String(keys.SigningPublicKey), agreementPublicKey = Convert.ToBase64String(keys.AgreementPublicKey) },
            cancellationToken);

    /// <summary>
    /// The "D" format writes the participant id as hyphenated hex without braces, as one path
    /// segment.
    /// </summary>
    public Task<ContactClipboardWireResult<ContactClipboardKeySetDto>> GetKeySetAsync(Guid participant, CancellationToken cancellationToken) =>
        SendAsync<ContactClipboardKeySetDto>(HttpMethod.Get, $"/participants/{participant:D}/keyset", null, cancellationToken);

    public Task<ContactClipboardWireResult<ContactClipboardOfferDto>> CreateOfferAsync(ContactClipboardOfferCreate offer, CancellationToken cancellationToken) =>
        SendAsync<ContactClipboardOfferDto>(HttpMethod.Post, "/offers", offer, cancellationToken);

    public async Task<ContactClipboardWireResult<ContactClipboardOfferPage>> ListIncomingAsync(CancellationToken cancellationToken)
    {
        var page = await SendAsync<ContactClipboardOfferPage>(HttpMethod.Get, "/offers/incoming", null, cancellationToken);
        // The filter runs after SendAsync, so it also sees failed pages, and whatever it returns
        // is what the caller gets.
        return QaIncomingFilter is { } filter ? filter(page) : page;
    }

    /// <summary>
    /// Unlike ListIncomingAsync, sent pages pass through no filter.
    /// ContactClipboardReceiptCoordinator caches this task once per instance.
    /// </summary>
    public Task<ContactClipboardWireResult<ContactClipboardOfferPage>> ListSentAsync(CancellationToken cancellationToken) =>
        SendAsync<ContactClipboardOfferPage>(HttpMethod.Get, "/offers/sent", null, cancellationToken);

    /// <summary>
    /// The offer id is escaped so a slash or other reserved character cannot leave its path
    /// segment.
    /// </summary>
    public Task<ContactClipboardWireResult<ContactClipboardEnvelopeDto>> GetEnvelopeAsync(string offerId, CancellationToken cancellationToken) =>
        SendAsync<ContactClipboardEnvelopeDto>(HttpMethod.Get, $"/offers/{Uri.EscapeDataString(offerId)}/envelope", null, cancellationToken);

    public async Task<ContactClipboardWireResult<ContactClipboardOfferDto>> AcknowledgeAsync(
        ContactClipboardOfferDto offer, string state, uint? appliedFormat, CancellationToken cancellationToken)
    {
        // With the Web defaults a null appliedFormat is still written, as JSON null, next to the
        // state.
        var result = await SendAsync<ContactClipboardOfferDto>(HttpMethod.Post, $"/offers/{Uri.EscapeDataString(offer.OfferId)}/ack",
            new { state, appliedFormat }, cancellationToken);
        // The filter also receives the offer that was acknowledged, so it can tell which
        // acknowledgement it is replacing.
        return QaAcknowledgementFilter is { } filter ? filter(offer, result) : result;
    }

    /// <summary>Takes back an offer this account sent, while the contact has not settled it.</summary>
    public Task<ContactClipboardWireResult<ContactClipboardOfferDto>> RecallAsync(string offerId, CancellationToken cancellationToken) =>
        SendAsync<ContactClipboardOfferDto>(HttpMethod.Post, $"/offers/{Uri.EscapeDataString(offerId)}/recall", new { }, cancellationToken);

    //   GET  /me/key-status                        -> {quarantineEndsAtUnixMs, orphanRekeyAvailable, orphanRekeyAvailableAtUnixMs}
    //   POST /me/keyset/replace {signingPublicKey, agreementPublicKey, reason: reset|orphan|recover} -> KeySet
    //   POST /device-grants, GET /device-grants/{id|auto|sent}, POST /device-grants/{id}/ack, GET|POST /device-grants/requests
    public Task<ContactClipboardWireResult<ContactClipboardKeyStatusDto>> GetKeyStatusAsync(CancellationToken cancellationToken) =>
        SendAsync<ContactClipboardKeyStatusDto>(HttpMethod.Get, "/me/key-status", null, cancellationToken);

    /// <summary>
    /// The reason is passed through unchanged; the relay's listed values are reset, orphan and
    /// recover.
    /// </summary>
    public Task<ContactClipboardWireResult<ContactClipboardKeySetDto>> ReplaceOwnKeySetAsync(ContactClipboardPublicKeySet keys, string reason,
        CancellationToken cancellationToken) =>
        SendAsync<ContactClipboardKeySetDto>(HttpMethod.Post, "/me/keyset/replace",
            new { signingPublicKey = Convert.ToBase64String(keys.SigningPublicKey), agreementPublicKey = Convert.ToBase64String(keys.AgreementPublicKey), reason },
            cancellationToken);

    /// <summary>
    /// The whole grant record is posted, so a null SenderDeviceId or State goes out as JSON null.
    /// </summary>
    public Task<ContactClipboardWireResult<ContactClipboardDeviceGrantDto>> CreateDeviceGrantAsync(ContactClipboardDeviceGrantDto grant,
        CancellationToken cancellationToken) =>
        SendAsync<ContactClipboardDeviceGrantDto>(HttpMethod.Post, "/device-grants", grant, cancellationToken);

    /// <summary>A grant by join request id, or "auto" for this device's newest automatic grant.</summary>
    public Task<ContactClipboardWireResult<ContactClipboardDeviceGrantDto>> GetDeviceGrantAsync(string id, CancellationToken cancellationToken) =>
        SendAsync<ContactClipboardDeviceGrantDto>(HttpMethod.Get, "/device-grants/" + Uri.EscapeDataString(id), null, cancellationToken);

    /// <summary>The state of a grant this device sealed (sealed, imported, declined).</summary>
    public Task<ContactClipboardWireResult<ContactClipboardDeviceGrantDto>> GetOwnDeviceGrantStateAsync(Guid joinRequestId,
        CancellationToken cancellationToken) =>
        GetDeviceGrantAsync(joinRequestId.ToString("D"), cancellationToken);

    /// <summary>
    /// The empty object body gives the POST a JSON content of {} rather than no content.
    /// </summary>
    public Task<ContactClipboardWireResult<ContactClipboardDeviceGrantDto>> AcknowledgeDeviceGrantAsync(string id, CancellationToken cancellationToken) =>
        SendAsync<ContactClipboardDeviceGrantDto>(HttpMethod.Post, "/device-grants/" + Uri.EscapeDataString(id) + "/ack", new { }, cancellationToken);

    public Task<ContactClipboardWireResult<ContactClipboardDeviceGrantPage>> ListSentDeviceGrantsAsync(CancellationToken cancellationToken) =>
        SendAsync<ContactClipboardDeviceGrantPage>(HttpMethod.Get, "/device-grants/sent", null, cancellationToken);

    /// <summary>
    /// As JsonElement is a struct, the empty_body check in SendAsync can never match here. Any
    /// successful JSON reply, even a literal null, counts as success.
    /// </summary>
    public Task<ContactClipboardWireResult<JsonElement>> RequestDeviceGrantAsync(string e2ePublicKey, CancellationToken cancellationToken) =>
        SendAsync<JsonElement>(HttpMethod.Post, "/device-grants/requests", new { e2ePublicKey }, cancellationToken);

    public Task<ContactClipboardWireResult<ContactClipboardDeviceGrantRequestPage>> ListDeviceGrantRequestsAsync(CancellationToken cancellationToken) =>
        SendAsync<ContactClipboardDeviceGrantRequestPage>(HttpMethod.Get, "/device-grants/requests", null, cancellationToken);

    /// <summary>
    /// A fresh request is built per call. Content is attached only for a non-null body, so the GET
    /// calls send none.
    /// </summary>
    private async Task<ContactClipboardWireResult<T>> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(method, _base + path);
            if (body is not null) request.Content = JsonContent.Create(body, options: Json);
            using var response = await _http.SendAsync(request, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                // For record types, a success status whose body is the literal null deserializes
                // to null. That becomes a retryable empty_body failure that keeps the status.
                var value = await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken);
                return value is null
                    ? ContactClipboardWireResult<T>.Failure(new ContactClipboardWireError(response.StatusCode, "empty_body", true, null))
                    : ContactClipboardWireResult<T>.Success(value);
            }
            // Any non-success status, 3xx included, goes through ReadErrorAsync and never throws.
            return ContactClipboardWireResult<T>.Failure(await ReadErrorAsync(response, cancellationToken));
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
                                   || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // Cancellation by the caller's own token is not caught and propagates. JsonException
            // also covers a malformed success body, so that too is reported with status 0,
            // retryable, and the exception type name as the reason.
            return ContactClipboardWireResult<T>.Failure(new ContactClipboardWireError(0, "network_unavailable", true, null, ex.GetType().Name));
        }
    }

    /// <summary>
    /// Reads the relay's {code, error} body as far as it can; the status, retryability and
    /// Retry-After come from the response itself.
    /// </summary>
    private static async Task<ContactClipboardWireError> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        string? code = null, reason = null;
        try
        {
            // A body that is not JSON, such as an HTML error page, throws JsonException; it is
            // swallowed, leaving code and reason null.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            // A JSON array or string body is ignored in the same way.
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (doc.RootElement.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String) code = c.GetString();
                if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String) reason = e.GetString();
            }
        }
        catch (JsonException) { }
        var status = response.StatusCode;
        // Only the delta form of Retry-After is used, rounded up, so 1.2 seconds gives 2; a date
        // form leaves retryAfter null.
        int? retryAfter = response.Headers.RetryAfter?.Delta is { } delta ? (int)Math.Ceiling(delta.TotalSeconds) : null;
        // 429, 408 and every status from 500 up are retryable. For example 503 is transient, while
        // 404 peer_not_provisioned is permanent.
        var retryable = status is HttpStatusCode.TooManyRequests or HttpStatusCode.RequestTimeout or >= HttpStatusCode.InternalServerError;
        return new ContactClipboardWireError(status, code, retryable, retryAfter, reason);
    }

    /// <summary>
    /// The client owns the HttpClient the factory returned and disposes it with itself.
    /// </summary>
    public void Dispose() => _http.Dispose();
}

/// <summary>A participant's published contact-clipboard public keys.</summary>
internal sealed record ContactClipboardKeySetDto(
    string ParticipantId,
    string State,
    string SigningPublicKey,
    string AgreementPublicKey,
    string KeySetHash,
    bool CustodyApprovalRequired)
{
    /// <summary>
    /// Convert.FromBase64String throws FormatException when the relay sends key text that is not
    /// valid base64.
    /// </summary>
    public ContactClipboardPublicKeySet ToPublicKeySet() =>
        new(Convert.FromBase64String(SigningPublicKey), Convert.FromBase64String(AgreementPublicKey));
}

/// <summary>
/// Both times are Unix milliseconds; absent or null values deserialize to null.
/// </summary>
internal sealed record ContactClipboardKeyStatusDto(long? QuarantineEndsAtUnixMs, bool OrphanRekeyAvailable, long? OrphanRekeyAvailableAtUnixMs);

/// <summary>The account's key set secret sealed by one of its devices to another (see ContactKeySetGrantEnvelope).</summary>
internal sealed record ContactClipboardDeviceGrantDto(
    string JoinRequestId,
    string RecipientDeviceId,
    string KeySetHash,
    string EphemeralPublicKey,
    string Ciphertext,
    string Nonce,
    bool Auto,
    string? SenderDeviceId = null,
    string? State = null);

internal sealed record ContactClipboardDeviceGrantPage(IReadOnlyList<ContactClipboardDeviceGrantDto> Grants);

internal sealed record ContactClipboardDeviceGrantRequestDto(string DeviceId, string E2ePublicKey, DateTimeOffset CreatedAtUtc);

internal sealed record ContactClipboardDeviceGrantRequestPage(IReadOnlyList<ContactClipboardDeviceGrantRequestDto> Requests);

/// <summary>
/// ListIncomingAsync and ListSentAsync send no cursor, so each returns only the relay's first page.
/// </summary>
internal sealed record ContactClipboardOfferPage(IReadOnlyList<ContactClipboardOfferDto> Offers, string? NextCursor);

internal sealed record ContactClipboardEnvelopeDto(string Envelope, string Signature);

/// <summary>
/// Serialized with the Web defaults, these properties become the camelCase fields listed for POST
/// /offers.
/// </summary>
internal sealed record ContactClipboardOfferCreate(
    string OfferId,
    string RecipientParticipantId,
    string SenderKeySetHash,
    string RecipientKeySetHash,
    uint Format,
    uint BundleLength,
    IReadOnlyList<string> PayloadKinds,
    ulong ExpiresAtUnixMs,
    string Envelope,
    string Signature,
    string EnvelopeDigest);
