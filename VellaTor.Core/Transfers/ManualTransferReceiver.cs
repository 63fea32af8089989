// Single manual transfers on the relay (rows in the launcher's ManualTransferDto shape):
//   GET  /manual-transfers/incoming?deviceId=   -> [rows] or {transfers:[rows], refused:[rows]}
//   GET  /manual-transfers/sent?deviceId=&ids=  -> [rows]
//   GET  /manual-transfers/{id}/content         -> the bytes
//   POST /manual-transfers/{id}/ack             -> delivered
//   GET  /manual-transfers/offers               -> [rows] offered by contacts
//   POST /manual-transfers/{id}/accept | /decline | /withdraw
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace VellaTor.Core.Transfers;

/// <summary>
/// What one relay call gave: success, the HTTP status, or why no answer came (no session, a
/// transport failure). Json is the success body; ErrorBody the refusal body.
/// </summary>
public sealed record ManualTransferRelayOutcome(
    bool Ok,
    HttpStatusCode Status,
    string? Json = null,
    string? ErrorBody = null,
    bool NoSession = false,
    Exception? TransportException = null)
{
    public bool TransportFailure => TransportException is not null;

    public string? TransportErrorType => TransportException?.GetType().Name;

    /// <summary>Rows the relay listed but refused to hand over, when it sent them apart.</summary>
    public string? IncomingRefusedJson { get; init; }

    /// <summary>The exception worth attaching to a report: the transport failure, if any.</summary>
    public Exception? GetDiagnosticException() => TransportException;

    internal static ManualTransferRelayOutcome NoSessionOutcome { get; } = new(false, HttpStatusCode.Unauthorized, NoSession: true);
}

/// <summary>
/// The receiving (and offering) side of single manual transfers. Every call takes a bearer
/// provider; a blank bearer makes no request. A 401 is retried once with a refreshed bearer when a
/// refresh provider is given.
/// </summary>
public static class ManualTransferReceiver
{
    public static Task<ManualTransferRelayOutcome> FetchIncomingAsync(
        string serverUrl, string deviceId, Func<Task<string?>> bearer, Func<string, HttpClient> clientFactory,
        CancellationToken cancellationToken, Action? retry = null, Func<CancellationToken, Task<string?>>? refreshBearer = null)
        => SendAsync(HttpMethod.Get, Url(serverUrl, "/manual-transfers/incoming?deviceId=" + Uri.EscapeDataString(deviceId ?? "")),
            bearer, clientFactory, cancellationToken, retry, refreshBearer, SplitIncoming);

    /// <summary>This device's sent transfers; <paramref name="ids"/> (comma-separated) narrows them.</summary>
    public static Task<ManualTransferRelayOutcome> FetchSentAsync(
        string serverUrl, string deviceId, string ids, Func<Task<string?>> bearer, Func<string, HttpClient> clientFactory,
        CancellationToken cancellationToken, Action? retry = null, Func<CancellationToken, Task<string?>>? refreshBearerAsync = null,
        Func<CancellationToken, Task<string?>>? contactIdentityProofProvider = null)
        => SendAsync(HttpMethod.Get,
            Url(serverUrl, "/manual-transfers/sent?deviceId=" + Uri.EscapeDataString(deviceId ?? "")
                + (string.IsNullOrWhiteSpace(ids) ? "" : "&ids=" + Uri.EscapeDataString(ids))),
            bearer, clientFactory, cancellationToken, retry, refreshBearerAsync ?? contactIdentityProofProvider);

    /// <summary>Streams the transfer's bytes into <paramref name="writeBody"/>; nothing is written on a refusal.</summary>
    public static Task<ManualTransferRelayOutcome> DownloadAsync(
        string serverUrl, string transferId, Func<Task<string?>> bearer, Func<string, HttpClient> clientFactory,
        Func<Stream, CancellationToken, Task> writeBody, CancellationToken cancellationToken,
        Action? beginRetry = null, Func<CancellationToken, Task<string?>>? bearerWithRefresh = null)
        => SendAsync(HttpMethod.Get, Url(serverUrl, "/manual-transfers/" + Uri.EscapeDataString(transferId) + "/content"),
            bearer, clientFactory, cancellationToken, beginRetry, bearerWithRefresh, body: writeBody);

    /// <summary>Tells the relay the transfer was saved here, so the sender sees it delivered.</summary>
    public static Task<ManualTransferRelayOutcome> AckAsync(
        string serverUrl, string transferId, Func<Task<string?>> bearer, Func<string, HttpClient> clientFactory,
        CancellationToken cancellationToken, Action? beginRetry = null, Func<CancellationToken, Task<string?>>? bearerWithRefresh = null)
        => SendAsync(HttpMethod.Post, Url(serverUrl, "/manual-transfers/" + Uri.EscapeDataString(transferId) + "/ack"),
            bearer, clientFactory, cancellationToken, beginRetry, bearerWithRefresh);

    /// <summary>The ack a receipt replay owes: the same call without a retry hook.</summary>
    public static Task<ManualTransferRelayOutcome> AcknowledgeReceivedAsync(
        string serverUrl, string transferId, Func<Task<string?>> bearer, Func<string, HttpClient> clientFactory,
        CancellationToken cancellationToken, Func<CancellationToken, Task<string?>>? refreshBearer = null)
        => AckAsync(serverUrl, transferId, bearer, clientFactory, cancellationToken, null, refreshBearer);

    public static Task<ManualTransferRelayOutcome> FetchOffersAsync(
        string serverUrl, Func<Task<string?>> bearer, Func<string, HttpClient> clientFactory,
        CancellationToken cancellationToken, Action? retry = null, Func<CancellationToken, Task<string?>>? refreshBearer = null)
        => SendAsync(HttpMethod.Get, Url(serverUrl, "/manual-transfers/offers"),
            bearer, clientFactory, cancellationToken, retry, refreshBearer);

    public static Task<ManualTransferRelayOutcome> AcceptOfferAsync(
        string serverUrl, string transferId, Func<Task<string?>> bearer, Func<string, HttpClient> clientFactory,
        CancellationToken cancellationToken, Action? retry = null, Func<CancellationToken, Task<string?>>? refreshBearer = null)
        => SendAsync(HttpMethod.Post, Url(serverUrl, "/manual-transfers/" + Uri.EscapeDataString(transferId) + "/accept"),
            bearer, clientFactory, cancellationToken, retry, refreshBearer);

    /// <summary>Turns down a contact's offer; the sender sees it declined.</summary>
    public static Task<ManualTransferRelayOutcome> DeclineOfferAsync(
        string serverUrl, string transferId, Func<Task<string?>> bearer, Func<string, HttpClient> clientFactory,
        CancellationToken cancellationToken, Action? retry = null, Func<CancellationToken, Task<string?>>? refreshBearer = null)
        => SendAsync(HttpMethod.Post, Url(serverUrl, "/manual-transfers/" + Uri.EscapeDataString(transferId) + "/decline"),
            bearer, clientFactory, cancellationToken, retry, refreshBearer);

    /// <summary>Recalls an offer this user sent, while no one has taken it.</summary>
    public static Task<ManualTransferRelayOutcome> WithdrawOfferAsync(
        string serverUrl, string transferId, Func<Task<string?>> bearer, Func<string, HttpClient> clientFactory,
        CancellationToken cancellationToken, Action? retry = null, Func<CancellationToken, Task<string?>>? refreshBearer = null)
        => SendAsync(HttpMethod.Post, Url(serverUrl, "/manual-transfers/" + Uri.EscapeDataString(transferId) + "/withdraw"),
            bearer, clientFactory, cancellationToken, retry, refreshBearer);

    private static string Url(string serverUrl, string pathAndQuery) => (serverUrl ?? "").TrimEnd('/') + pathAndQuery;

    private static async Task<ManualTransferRelayOutcome> SendAsync(
        HttpMethod method, string url, Func<Task<string?>> bearer, Func<string, HttpClient> clientFactory,
        CancellationToken cancellationToken, Action? beginRetry, Func<CancellationToken, Task<string?>>? refreshBearer,
        Func<string, ManualTransferRelayOutcome>? shapeOk = null, Func<Stream, CancellationToken, Task>? body = null)
    {
        var token = await bearer().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token)) return ManualTransferRelayOutcome.NoSessionOutcome;
        try
        {
            var outcome = await SendOnceAsync(method, url, token, clientFactory, cancellationToken, shapeOk, body).ConfigureAwait(false);
            if (outcome.Status != HttpStatusCode.Unauthorized || refreshBearer is null) return outcome;
            // One retry with a refreshed bearer; none to be had leaves the 401 standing.
            var refreshed = await refreshBearer(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(refreshed) || refreshed == token) return outcome;
            beginRetry?.Invoke();
            return await SendOnceAsync(method, url, refreshed, clientFactory, cancellationToken, shapeOk, body).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
                                       || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return new ManualTransferRelayOutcome(false, default, TransportException: ex);
        }
    }

    private static async Task<ManualTransferRelayOutcome> SendOnceAsync(
        HttpMethod method, string url, string token, Func<string, HttpClient> clientFactory, CancellationToken cancellationToken,
        Func<string, ManualTransferRelayOutcome>? shapeOk, Func<Stream, CancellationToken, Task>? body)
    {
        using var client = clientFactory(token);
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await client.SendAsync(request,
            body is null ? HttpCompletionOption.ResponseContentRead : HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return new ManualTransferRelayOutcome(false, response.StatusCode, ErrorBody: error);
        }
        if (body is not null)
        {
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await body(stream, cancellationToken).ConfigureAwait(false);
            return new ManualTransferRelayOutcome(true, response.StatusCode);
        }
        var json = response.StatusCode == HttpStatusCode.NoContent
            ? null
            : await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return json is not null && shapeOk is not null
            ? shapeOk(json) with { Status = response.StatusCode }
            : new ManualTransferRelayOutcome(true, response.StatusCode, Json: json);
    }

    // The inbox may come as a plain array or as {transfers, refused}; refused rows are kept apart.
    private static ManualTransferRelayOutcome SplitIncoming(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                string? Part(string name) => document.RootElement.TryGetProperty(name, out var part)
                                             && part.ValueKind == JsonValueKind.Array ? part.GetRawText() : null;
                return new ManualTransferRelayOutcome(true, HttpStatusCode.OK, Json: Part("transfers") ?? "[]")
                    { IncomingRefusedJson = Part("refused") };
            }
        }
        catch (JsonException)
        {
            // Malformed bodies go to the caller as they are; it reports them.
        }
        return new ManualTransferRelayOutcome(true, HttpStatusCode.OK, Json: json);
    }
}
