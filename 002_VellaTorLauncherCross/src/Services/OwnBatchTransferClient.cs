/*
 * Talks to a relay's batch-transfer HTTP endpoints for one send operation. It checks that a send
 * may start (daily admission, relay capabilities, the target device's limits), creates a batch,
 * uploads each item as a multipart body (with a staged-body fallback), then commits, recalls or
 * cancels it. It can also look a batch up or page through account history. The upload, commit and
 * cancel URLs are built from operation.RemoteBatchId, so they need a relay-issued id such as
 * CreateAsync returns. Every JSON call goes through RequestJsonAsync and ReadResponseAsync, which
 * cap body sizes and turn error statuses into exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Its virtual members (Prefix, eligibility, upload, commit, recall, ConfigureRequest, backpressure
/// parsing) let a subclass re-point or extend the same request pipeline.
/// </summary>
internal class OwnBatchTransferClient : IBatchTransferClient
{
    /// <summary>
    /// Trailing slashes are trimmed because every path appended later starts with "/", so a base
    /// ending in "/" would otherwise produce "//".
    /// </summary>
    protected readonly string BaseUrl;
    protected readonly ManualTransferControl Control;
    /// <summary>
    /// Called with the token before each request or payload body is built, so a throwing check
    /// stops work before anything is sent.
    /// </summary>
    protected readonly Action<CancellationToken> Check;
    /// <summary>
    /// Besides forming URLs, this value picks the E2E header and the request and response size
    /// limits in RequestJsonAsync.
    /// </summary>
    protected virtual string Prefix => "/manual-transfer-batches";
    internal OwnBatchTransferClient(string baseUrl, ManualTransferControl control, Action<CancellationToken> check) { BaseUrl = baseUrl.TrimEnd('/'); Control = control; Check = check; }
    /// <summary>
    /// Runs admission first, then the capability check, and only then fetches the target list. The
    /// limits returned are those of the device whose deviceId equals operation.Destination.Id.
    /// </summary>
    public virtual async Task<BatchSendLimits> CheckEligibilityAsync(BatchSendOperationSnapshot operation, CancellationToken ct)
    {
        await CheckDailyAdmissionAsync(operation, ct);
        await RequireCapabilitiesAsync(new[] { "manual-transfer-batch-v1", "manual-transfer-batch-recovery-v1" }, ct);
        var response = await RequestJsonAsync(HttpMethod.Get, Prefix + "/targets", null, ct);
        try
        {
            if (!response.TryGetProperty("devices", out var devices) || devices.ValueKind != JsonValueKind.Array) throw new InvalidDataException("Invalid target list.");
            // When no element matches, FirstOrDefault yields a default JsonElement whose ValueKind
            // is Undefined, which the next line treats as an unavailable target.
            var target = devices.EnumerateArray().FirstOrDefault(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("deviceId", out var id) && id.ValueKind == JsonValueKind.String && id.GetString() == operation.Destination.Id);
            if (target.ValueKind != JsonValueKind.Object) throw new ManualTransferE2eException("batch_target_unavailable");
            if (!target.TryGetProperty("capabilities", out var caps) || caps.ValueKind != JsonValueKind.Array || !caps.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.String && item.GetString() == "manual-transfer-batch-v1")) throw new ManualTransferE2eException("batch_target_unsupported");
            // A missing property throws KeyNotFoundException, a non-number throws
            // InvalidOperationException, and an out-of-range number throws FormatException. The
            // catch below rewraps all three as invalid target limits.
            var maxItems = target.GetProperty("maxItemsPerBatch").GetInt32();
            var maxItemBytes = target.GetProperty("maxBytesPerItem").GetInt64();
            var maxBatchBytes = target.GetProperty("maxBytesPerBatch").GetInt64();
            return new BatchSendLimits(maxItems, maxItemBytes, maxBatchBytes);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException) { throw new InvalidDataException("Invalid target limits.", ex); }
    }
    protected async Task CheckDailyAdmissionAsync(BatchSendOperationSnapshot operation, CancellationToken ct)
    {
        // The item count is what is admitted. A refusal becomes a 409 carrying the refusal's code.
        var refusal = await TransferSendAdmission.CheckAsync(Control, BaseUrl, operation.Items.Count, ct);
        if (refusal != null) throw new ManualTransferE2eHttpException(HttpStatusCode.Conflict, refusal.Code);
        Check(ct);
    }
    protected async Task RequireCapabilitiesAsync(IReadOnlyList<string> capabilities, CancellationToken ct)
    {
        // Fetches /version once, and every listed feature must be advertised. A single missing one
        // fails with batch_relay_upgrade_required.
        var version = await RequestJsonAsync(HttpMethod.Get, "/version", null, ct);
        var raw = version.GetRawText(); if (capabilities.Any(feature => !ContactWireCapabilities.Advertises(raw, feature))) throw new ManualTransferE2eException("batch_relay_upgrade_required");
    }
    public async Task<ManualBatchRecoveryHistoryPage?> AccountHistoryAsync(string? cursor, CancellationToken ct)
    {
        // This path is fixed and does not use Prefix. The cursor is escaped because it is
        // caller-supplied text placed in a query string.
        var path = "/manual-transfer-batches/history?limit=100" + (cursor == null ? "" : "&cursor=" + Uri.EscapeDataString(cursor));
        var response = await RequestJsonAsync(HttpMethod.Get, path, null, ct);
        // The relay can signal an empty result with {"noContent": true}, which becomes null rather
        // than a page.
        if (IsNoContent(response)) return null;
        var page = JsonSerializer.Deserialize<ManualBatchRecoveryHistoryPage>(response, ManualTransferE2eProtocol.Json) ?? throw new InvalidDataException("Invalid account history.");
        // A page may hold at most 100 batches, each with at most 100 slots, matching the limit=100
        // request. Null lists or entries are rejected too.
        if (page.Batches == null || page.Batches.Count > 100 || page.Batches.Any(batch => batch == null || batch.Slots == null || batch.Slots.Count > 100)) throw new InvalidDataException("Account history limit exceeded.");
        return page;
    }
    public async Task<ManualBatchRecoveryLookup?> LookupAsync(BatchSendOperationSnapshot operation, CancellationToken ct)
    {
        var path = Prefix + "/lookup?clientBatchId=" + Uri.EscapeDataString(operation.ClientBatchId);
        var response = await RequestJsonAsync(HttpMethod.Get, path, null, ct);
        var lookup = JsonSerializer.Deserialize<ManualBatchRecoveryLookup>(response, ManualTransferE2eProtocol.Json) ?? throw new InvalidDataException("Invalid lookup response.");
        // Unlike history, a lookup never returns null. A missing or oversized slot list, or any
        // null slot, is invalid data.
        if (lookup.Slots == null || lookup.Slots.Count > 100 || lookup.Slots.Any(slot => slot == null)) throw new InvalidDataException("Invalid lookup slots.");
        return lookup;
    }
    public async Task<string> CreateAsync(BatchSendOperationSnapshot operation, CancellationToken ct)
    {
        // This flag separates cancellation before the request was handed over from cancellation
        // after. Only the first is rethrown as BatchCreateNotDispatchedException; later
        // cancellation propagates unchanged because the relay may already have the create.
        var requestMayHaveEscaped = false;
        try
        {
            var response = await RequestJsonAsync(HttpMethod.Post, Prefix, operation.CreateBody, ct,
                () => requestMayHaveEscaped = true);
            // Accepts "id" or, failing that, "batchId". When neither exists, id stays an Undefined
            // element, so the kind test also rejects it.
            if (!response.TryGetProperty("id", out var id) && !response.TryGetProperty("batchId", out id) || id.ValueKind != JsonValueKind.String) throw new InvalidDataException("Invalid create identifier.");
            return ManualTransferE2eProtocol.Id(id.GetString() ?? "");
        }
        catch (OperationCanceledException ex) when (ct.IsCancellationRequested && !requestMayHaveEscaped)
        {
            throw new BatchCreateNotDispatchedException(ex, ct);
        }
    }
    public virtual async Task<string?> UploadAsync(BatchSendOperationSnapshot operation, BatchSendItem item, IProgress<UploadByteProgress>? progress, CancellationToken ct)
    {
        // The stored envelope is parsed only to derive the admission header; the raw envelope text
        // is what is sent in the "e2e" field.
        var envelope = (item.Envelope == null ? null : JsonSerializer.Deserialize<ManualTransferKeyEnvelope>(item.Envelope.Value, ManualTransferE2eProtocol.Json)) ?? throw new InvalidDataException("Missing envelope.");
        var admission = ManualTransferE2eProtocol.Header(envelope.Admission);
        var response = await SendItemAsync(item, BaseUrl + Prefix + "/" + operation.RemoteBatchId + "/items/" + item.Index.ToString(),
            multipart =>
            {
                multipart.Add(new StringContent(operation.Destination.Id), "receiverDeviceId");
                multipart.Add(new StringContent(operation.ClientBatchId), "clientBatchId");
                multipart.Add(new StringContent(item.Index.ToString(CultureInfo.InvariantCulture)), "batchIndex");
                multipart.Add(new StringContent(item.ClientTransferId), "clientTransferId");
                multipart.Add(new StringContent(item.Envelope!.Value.GetRawText(), Encoding.UTF8, "application/json"), "e2e");
            },
            request =>
            {
                request.Headers.Add("X-VellaTor-Manual-E2E", "1");
                request.Headers.Add("X-VellaTor-Manual-Admission", admission);
            },
            item.ClientTransferId + "|" + admission,
            progress,
            ct);
        try
        {
            // The response is capped at 64 KiB. Progress is forced to wire/wire only after a
            // successful read, so a failed read never reports completion.
            var json = await ReadResponseAsync(response, ct, maximumBytes: 65536); progress?.Report(new UploadByteProgress(item.WireLength!.Value, item.WireLength.Value));
            return json.TryGetProperty("id", out var encoded) ? encoded.GetString() : null;
        }
        finally { response?.Dispose(); }
    }
    /// <summary>
    /// Tries the staged path first. If that declines (null), it sends one direct POST. If that POST
    /// fails at the HTTP layer without cancellation and the payload exceeds 8388608 bytes (8 MiB),
    /// the stall is noted and staging is retried once. If staging declines again, the original
    /// error is rethrown.
    /// </summary>
    protected async Task<HttpResponseMessage> SendItemAsync(BatchSendItem item, string url,
        Action<MultipartFormDataContent> addFields, Action<HttpRequestMessage> addHeaders,
        string keySeed, IProgress<UploadByteProgress>? progress, CancellationToken ct)
    {
        var wire = item.WireLength!.Value;
        // Reports 0 of wire before any attempt, so observers see a start even when the staged path
        // reports nothing.
        progress?.Report(new UploadByteProgress(0, wire));
        var staged = await TrySendStagedAsync();
        if (staged == null)
        {
            try
            {
                return await Control.Invoke(() => RequestWith(null), ct);
            }
            catch (HttpRequestException) when (!ct.IsCancellationRequested && wire > 8388608)
            {
                ManualTransferStagedBody.NoteSinglePostStalled(item.ClientTransferId);
                staged = await TrySendStagedAsync();
                if (staged == null) throw;
            }
        }
        // A staged result without a response means its transport attempts ran out, reported with
        // the staged transport failure.
        return staged.Response ?? throw new BatchTransportExhaustedException(0, staged.TransportFailure);

        MultipartFormDataContent OpenMultipart(bool staged)
        {
            Check(ct);
            var payload = OpenPayload(item);
            // Staged bodies use a boundary derived from ClientTransferId instead of a random one,
            // so repeated builds of the same item get the same boundary.
            var multipart = staged ? new MultipartFormDataContent(ManualTransferStagedBody.Boundary(item.ClientTransferId)) : new MultipartFormDataContent();
            try
            {
                // Byte progress is wrapped only for the direct POST. Staged uploads report through
                // the scaled callback passed in TrySendStagedAsync.
                HttpContent fileContent = progress == null || staged
                    ? new StreamContent(payload)
                    : new ProgressStreamContent(payload, wire, sent => progress.Report(new UploadByteProgress(sent, wire)));
                multipart.Add(fileContent, "file", item.LogicalFileName);
                addFields(multipart);
                return multipart;
            }
            catch
            {
                // Once the multipart exists it is disposed along with the file stream, so a
                // failing field builder leaves no open handle.
                multipart.Dispose();
                payload.Dispose();
                throw;
            }
        }

        HttpRequestMessage RequestWith(string? stagedBodyId)
        {
            Check(ct);
            // With a staged body id the POST carries an empty body and names the id in
            // X-VellaTor-Staged-Body. Without one it carries the full multipart.
            HttpContent content = stagedBodyId != null ? new ByteArrayContent(Array.Empty<byte>()) : OpenMultipart(staged: false);
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            if (stagedBodyId != null) request.Headers.Add("X-VellaTor-Staged-Body", stagedBodyId);
            addHeaders(request);
            return request;
        }

        // Staged progress is rescaled to wire bytes. For example, sent 50 of total 100 with wire
        // 8000000 reports 4000000. A total of 0 reports 0 instead of dividing by zero.
        Task<ManualTransferStagedBody.Result> TrySendStagedAsync() =>
            ManualTransferStagedBody.TrySendAsync(Control, BaseUrl, item.ClientTransferId,
                () => OpenMultipart(staged: true),
                keySeed,
                async id => await Control.Invoke(() => RequestWith(id), ct),
                progress == null ? null : new Action<long, long>((sent, total) => progress.Report(new UploadByteProgress(total == 0 ? 0 : (long)((double)sent / total * wire), wire))),
                ct,
                () => RequestWith("shape"));
    }
    protected static FileStream OpenPayload(BatchSendItem item)
    {
        // A missing path or a path that is a symbolic link (LinkTarget non-null) is refused before
        // opening.
        if (item.PreparedPayloadRef == null || new FileInfo(item.PreparedPayloadRef).LinkTarget != null) throw new IOException("Prepared payload unavailable.");
        var file = new FileStream(item.PreparedPayloadRef, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // The file length must still equal WireLength. That length is both the declared progress
        // total and the size checked at every open.
        if (file.Length != item.WireLength) { file.Dispose(); throw new IOException("Prepared payload changed."); }
        return file;
    }
    public virtual async Task CommitAsync(BatchSendOperationSnapshot operation, CancellationToken ct)
    {
        await RequestJsonAsync(HttpMethod.Post, Prefix + "/" + operation.RemoteBatchId + "/commit", null, ct);
    }
    public Task RecallAsync(BatchSendOperationSnapshot operation, CancellationToken ct) =>
        RecallRemoteAsync(operation.RemoteBatchId ?? throw new InvalidOperationException("The batch has no relay id."), operation.ManifestIdentity, ct);
    public virtual async Task RecallRemoteAsync(string remoteBatchId, string? manifestIdentity, CancellationToken ct) =>
        await RequestJsonAsync(HttpMethod.Post, Prefix + "/" + Uri.EscapeDataString(remoteBatchId) + "/recall", null, ct);
    public async Task CancelAsync(BatchSendOperationSnapshot operation, CancellationToken ct) =>
        await RequestJsonAsync(HttpMethod.Delete, Prefix + "/" + operation.RemoteBatchId, null, ct);
    protected virtual void ConfigureRequest(HttpRequestMessage request, string path) { }
    protected async Task<JsonElement> RequestJsonAsync(HttpMethod method, string path, JsonElement? body, CancellationToken ct,
        Action? markRequestMayHaveEscaped = null)
    {
        var response = await Control.Invoke(() =>
        {
            Check(ct); var request = new HttpRequestMessage(method, BaseUrl + path); ConfigureRequest(request, path);
            // The contact-batch prefix gets E2E header value 2 and the plain batch prefix value 1.
            // Other paths, such as /version, get neither.
            if (path.StartsWith("/manual-transfer-contact-batches/v1", StringComparison.Ordinal)) request.Headers.Add("X-VellaTor-Manual-E2E", "2");
            else if (path.StartsWith("/manual-transfer-batches", StringComparison.Ordinal)) request.Headers.Add("X-VellaTor-Manual-E2E", "1");
            // A JSON body is limited to 1048576 bytes under the default prefix and 4194304 bytes
            // under any other prefix. Oversized metadata throws before sending.
            if (body.HasValue) { var bytes = JsonSerializer.SerializeToUtf8Bytes(body.Value); if (bytes.Length > (Prefix == "/manual-transfer-batches" ? 1048576 : 4194304)) throw new InvalidDataException("Metadata limit exceeded."); request.Content = new ByteArrayContent(bytes); request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json"); }
            // Marked before the request is handed over for sending, after which
            // cancellation no longer proves the request was not dispatched.
            markRequestMayHaveEscaped?.Invoke();
            return request;
        }, ct);
        try
        {
            markRequestMayHaveEscaped?.Invoke();
            // Response caps: history and sent pages 16 MiB, lookup 256 KiB, /version 64 KiB,
            // targets 256 KiB, other contact-prefix calls 4 MiB, otherwise 64 KiB. For example,
            // Prefix + "/lookup?clientBatchId=x" is capped at 262144.
            return await ReadResponseAsync(response, ct, maximumBytes: path.Contains("/history?", StringComparison.Ordinal) || path.Contains("/sent?", StringComparison.Ordinal) ? 16777216 : path.Contains("/lookup?", StringComparison.Ordinal) ? 262144 : path == "/version" ? 65536 : path.EndsWith("/targets", StringComparison.Ordinal) ? 262144 : Prefix == "/manual-transfer-contact-batches/v1" ? 4194304 : 65536);
        }
        finally
        {
            response?.Dispose();
        }
    }
    protected virtual string ReadRelayBackpressureCode(HttpStatusCode status, JsonElement body) =>
        ManualTransferE2eHttpException.ReadRelayBackpressureCode(status, body);
    protected static bool IsNoContent(JsonElement body) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty("noContent", out var value) && value.ValueKind == JsonValueKind.True;
    protected async Task<JsonElement> ReadResponseAsync(HttpResponseMessage response, CancellationToken ct, int maximumBytes = 65536)
    {
        // Content-Length is checked first for a quick rejection, but the loop below enforces the
        // cap anyway, since the header can be absent or wrong.
        if (response.Content.Headers.ContentLength > maximumBytes)
        {
            throw new InvalidDataException("The relay response is too large.");
        }
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var bounded = new MemoryStream(); var chunk = new byte[32768];
        // Reads 32 KiB chunks and throws as soon as the buffered total would pass maximumBytes, so
        // an oversized body is never fully buffered.
        while (true) { var read = await stream.ReadAsync(chunk, ct); if (read <= 0) break; if (bounded.Length + read > maximumBytes) throw new InvalidDataException("The relay response is too large."); await bounded.WriteAsync(chunk.AsMemory(0, read), ct); }
        var raw = bounded.ToArray();
        // Every body, error bodies included, must parse as JSON; an empty or non-JSON body makes
        // the parse throw.
        using var doc = JsonDocument.Parse(raw);
        if (response.StatusCode != System.Net.HttpStatusCode.TooManyRequests)
        {
            // Any non-429 response clears the stored transport resolution, while a 429 leaves it
            // in place.
            Control.ClearTransportResolution();
        }
        if ((int)response.StatusCode >= 400)
        {
            string? code = doc.RootElement.TryGetProperty("code", out var value) ? value.GetString() : null;
            // Copies a scalar field as text: strings as their value, numbers and booleans via
            // ToString. Objects, arrays and nulls are ignored.
            void Clone(string name, Action<string> set)
            {
                if (doc.RootElement.TryGetProperty(name, out var item)
                    && (item.ValueKind == JsonValueKind.String || item.ValueKind == JsonValueKind.Number
                        || item.ValueKind == JsonValueKind.True || item.ValueKind == JsonValueKind.False))
                {
                    set(item.ValueKind == JsonValueKind.String ? item.GetString()! : item.ToString());
                }
            }
            // Precedence: offendingAdmission first, then clientBatchId or batchId only if still
            // unset, while batchToken overrides them all. For example, a body with clientBatchId
            // "c" and batchToken "t" yields "t".
            string? offending = null;
            Clone("offendingAdmission", value => offending = value);
            Clone("clientBatchId", value => offending ??= value);
            Clone("batchId", value => offending ??= value);
            Clone("batchToken", value => offending = value);
            string? reason = null;
            Clone("reason", value => reason = value);
            uint? limit = null;
            if (doc.RootElement.TryGetProperty("limit", out var limitValue) && limitValue.ValueKind == JsonValueKind.Number) limit = limitValue.GetUInt32();
            // All Server-Timing header values are joined with commas; an empty string means the
            // header was absent.
            var report = response.Headers.TryGetValues("Server-Timing", out var values) ? string.Join(",", values) : "";
            var code429 = response.StatusCode == System.Net.HttpStatusCode.TooManyRequests ? ReadRelayBackpressureCode(response.StatusCode, doc.RootElement) : null;
            // These five 429 codes become BatchPressureHttpException with the Retry-After delta.
            // Every other error becomes ManualTransferE2eHttpException, with its code prefixed
            // "relay_" or "relay_rejected" when the body has no code.
            if (code429 is "too_many_active_batches" or "too_many_pending_rounds" or "too_many_pending_batches" or "too_many_pending_batch_bytes" or "too_many_recent_batch_blocks")
            {
                throw new BatchPressureHttpException(response.StatusCode, code429, response.Headers.RetryAfter?.Delta, doc.RootElement);
            }
            throw new ManualTransferE2eHttpException(response.StatusCode, code != null ? "relay_" + code : "relay_rejected", code429,
                offending, reason, limit, report);
        }
        // The root is cloned because the JsonDocument is disposed when this method returns.
        return doc.RootElement.Clone();
    }
}
