/*
 * Sends manual-transfer batches to a contact user by overriding OwnBatchTransferClient, with every
 * request path under the contact prefix. Eligibility either replays a persisted admitted binding
 * or runs daily admission, a capability check and a live preflight to produce send limits. Uploads
 * post each item with its stored admission header, while commit and recall post the manifest
 * identity for a remote batch. The ManualContactBatchE2eClient supplies the base URL, the admitted
 * bindings and the preflight, and the extra backpressure parsing returns capacity refusal codes
 * that the base parser leaves unrecognised.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A logged-in contact user-to-device <see cref="OwnBatchTransferClient"/> bound to the
/// CONTACT route prefix. Eligibility runs the contact admission and preflight, uploads
/// carry the contact item admission, and commit and recall use the contact routes.
/// </summary>
internal sealed class ContactBatchTransferClient : OwnBatchTransferClient
{
    internal const string GlobalStagedCapCode = "global_staged_cap_exceeded";

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so only two pairs match: 403 with relay_quota_exceeded, or
    /// 507 with global_staged_cap_exceeded; 403 with global_staged_cap_exceeded is false.
    /// </summary>
    internal static bool IsCapacityRefusal(HttpStatusCode status, string code) =>
        status == HttpStatusCode.Forbidden && code == "relay_quota_exceeded"
        || status == HttpStatusCode.InsufficientStorage && code == GlobalStagedCapCode;

    private readonly ManualContactBatchE2eClient _crypto;

    // Pin the server's shape: an object with exactly one string "code" key.
    protected override string? ReadRelayBackpressureCode(HttpStatusCode status, JsonElement body)
    {
        // The base parser's answer wins, and the contact-specific shape is only tried when it
        // returns null.
        var code = base.ReadRelayBackpressureCode(status, body);
        if (code is not null) return code;
        // A body like {"code":"relay_quota_exceeded","detail":"x"} has two keys and yields null
        // even on a 403.
        if (body.ValueKind != JsonValueKind.Object || body.EnumerateObject().Count() != 1 ||
            !body.TryGetProperty("code", out var refusal) ||
            refusal.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        // The null-forgiving operator holds because ValueKind was just checked to be String.
        var refusalCode = refusal.GetString()!;
        return IsCapacityRefusal(status, refusalCode) ? refusalCode : null;
    }

    protected override string Prefix => "/manual-transfer-contact-batches/v1";

    internal ContactBatchTransferClient(
        ManualContactBatchE2eClient crypto,
        ManualTransferControl control,
        Action<CancellationToken> check)
        : base(crypto.BaseUrl, control, check) => _crypto = crypto;

    // Creating a contact batch declares the registered-support proof interpretation.
    protected override void ConfigureRequest(HttpRequestMessage request, string path)
    {
        // Only the create call matches, because its path equals Prefix exactly; commit, recall and
        // item paths are longer and get no header.
        if (request.Method == HttpMethod.Post && path == Prefix)
            request.Headers.Add("X-VellaTor-Support-Proof-Interpretation", "registered-support-v1");
    }

    // The contact family's own batch-history route (GET /sent) — strict page shape,
    // the ≤100-row ceiling at acceptance.
    public async Task<ManualContactBatchOfferPage?> SentHistoryAsync(
        string? cursor, CancellationToken ct)
    {
        // With a null cursor the first page is requested; a cursor is URL-escaped before it is
        // appended.
        var element = await RequestJsonAsync(HttpMethod.Get,
            Prefix + "/sent?limit=100" + (cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor)), null, ct);
        if (IsNoContent(element)) return null;
        var result = JsonSerializer.Deserialize<ManualContactBatchOfferPage>(
            element, ManualContactBatchProtocol.Json) ?? throw new InvalidDataException("Invalid contact history.");
        // Rejects a missing list, more than the 100 rows requested, or any null entry.
        if (result.Batches is null || result.Batches.Count > 100 || result.Batches.Any(batch => batch is null))
            throw new InvalidDataException("Contact history limit exceeded.");
        return result;
    }

    public async Task<ManualContactBatchManifest> LoadManifestAsync(string batchId, CancellationToken ct)
    {
        var element = await RequestJsonAsync(HttpMethod.Get, Prefix + "/" + ManualTransferE2eProtocol.Id(batchId), null, ct);
        var manifest = JsonSerializer.Deserialize<ManualContactBatchManifest>(element, ManualContactBatchProtocol.Json)
            ?? throw new InvalidDataException("Invalid contact batch manifest.");
        // Callers only receive a manifest that passed ValidateProjection; a failure propagates
        // from here.
        ManualContactBatchE2eClient.ValidateProjection(manifest);
        return manifest;
    }

    // The contact admission runs a live for-contact preflight; a not-eligible
    // outcome maps to the not-ready refusal.
    public override async Task<BatchSendLimits> CheckEligibilityAsync(
        BatchSendOperationSnapshot operation, CancellationToken ct)
    {
        if (operation.ManifestIdentity is { } frozenIdentity)
        {
            // A committed first phase REPLAYS from the persisted binding: no fresh
            // admission and no preflight limits.
            if (await _crypto.TryGetAdmittedBindingAsync(Control, operation.Destination.Id,
                    operation.ClientBatchId, frozenIdentity, ct) is { } admitted)
            {
                // The replay path rebuilds the frozen create body so it can be checked against the
                // persisted binding.
                var create = operation.CreateBody is { } frozen
                    ? JsonSerializer.Deserialize<ManualContactBatchCreate>(frozen, ManualContactBatchProtocol.Json)
                    : null;
                if (create is null)
                    throw new InvalidDataException("Missing frozen contact admission.");
                // The frozen admission's digest must equal the manifest identity, and when a
                // remote id is already known it must equal the binding's BatchId.
                ManualContactBatchProtocol.Require(
                    create.Admission.Digest() == frozenIdentity &&
                    (operation.RemoteBatchId is null || admitted.BatchId == operation.RemoteBatchId),
                    "contact_batch_admitted_binding_invalid");
                ManualContactBatchE2eClient.RequireAdmittedSelection(admitted, create.Selection);
                // Replay returns 100 items and long.MaxValue for both byte limits, since no
                // preflight runs on this path.
                return new BatchSendLimits(100, long.MaxValue, long.MaxValue);
            }
            // A remote id without a persisted admitted binding cannot be verified.
            if (operation.RemoteBatchId is not null)
                throw new ManualTransferE2eException("contact_batch_admitted_binding_unknown");
        }
        // The fresh path runs in this order: daily admission, then capabilities, then preflight,
        // and any one of them can throw before the next runs.
        await CheckDailyAdmissionAsync(operation, ct);
        await RequireCapabilitiesAsync(["manual-transfer-contact-batch-v1", "manual-transfer-e2e-v2"], ct);
        // An ordinal match on "Initial" picks FirstBatch trust, and every other phase string falls
        // to RateOnly.
        var preflight = await _crypto.GetPreflightAsync(Control, operation.Destination.Id,
            operation.Phase == "Initial"
                ? SenderTrust.FirstBatch
                : SenderTrust.RateOnly, ct);
        if (!preflight.Eligible)
            throw new ManualTransferE2eException("batch_contact_not_ready");
        // Limits come straight from the preflight: items per batch, then wire bytes per item, then
        // wire bytes per batch.
        return new BatchSendLimits(preflight.MaxItemsPerBatch, preflight.MaxWireBytesPerItem, preflight.MaxWireBytesPerBatch);
    }

    public override async Task<string?> UploadAsync(BatchSendOperationSnapshot operation, BatchSendItem item,
        IProgress<UploadByteProgress>? progress, CancellationToken ct)
    {
        var envelope = item.Envelope is { } stored
            ? JsonSerializer.Deserialize<ManualContactBatchEnvelope>(stored, ManualContactBatchProtocol.Json)
            : null;
        if (envelope is null) throw new InvalidDataException("Missing contact envelope.");
        // The same header value is sent on the request and included in the string argument passed
        // after the callbacks.
        var admission = ManualContactBatchProtocol.Header(envelope.Admission);
        // For batch "b1" and item 3 the URL ends in
        // /manual-transfer-contact-batches/v1/b1/items/3.
        using var response = await SendItemAsync(item,
            BaseUrl + Prefix + "/" + operation.RemoteBatchId + "/items/" + item.Index,
            multipart =>
            {
                multipart.Add(new StringContent(item.ClientTransferId), "clientTransferId");
                multipart.Add(new StringContent(item.EnvelopeDigest), "admissionDigest");
            },
            request =>
            {
                request.Headers.Add("X-VellaTor-Manual-E2E", "2");
                request.Headers.Add("X-VellaTor-Manual-Admission", admission);
            },
            item.ClientTransferId + "|" + admission, progress, ct);
        var element = await ReadResponseAsync(response, ct);
        // Reports the item as fully sent once the response is read; a null WireLength makes .Value
        // throw InvalidOperationException.
        progress?.Report(new UploadByteProgress(item.WireLength!.Value, item.WireLength.Value));
        // A response without transferId yields null instead of an error.
        return element.TryGetProperty("transferId", out var transferId) ? transferId.GetString() : null;
    }

    /// <summary>
    /// The batch id is escaped, and the body is {"manifestIdentity": ...}, which carries null when
    /// no identity is given.
    /// </summary>
    public override async Task RecallRemoteAsync(string remoteBatchId, string? manifestIdentity, CancellationToken ct) =>
        await RequestJsonAsync(HttpMethod.Post, Prefix + "/" + Uri.EscapeDataString(remoteBatchId) + "/recall",
            JsonSerializer.SerializeToElement(new { manifestIdentity }), ct);

    /// <summary>
    /// Commit uses the same body shape as recall, filled from the operation's ManifestIdentity.
    /// </summary>
    public override async Task CommitAsync(BatchSendOperationSnapshot operation, CancellationToken ct) =>
        await RequestJsonAsync(HttpMethod.Post, Prefix + "/" + operation.RemoteBatchId + "/commit",
            JsonSerializer.SerializeToElement(new { manifestIdentity = operation.ManifestIdentity }), ct);
}
