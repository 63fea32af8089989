// Contact batch wire (prefix /manual-transfer-contact-batches/v1, header X-VellaTor-Manual-E2E: 2):
//   GET  /targets?recipientUserId=&trust=none|tofu-unconfirmed|first-batch|rate-only
//        -> {eligible, recipientUserId, maxItemsPerBatch, maxWireBytesPerItem, maxWireBytesPerBatch,
//            relationshipPermissionGeneration, sender{participantId,keySetId,keySetHash,epoch,receivePublicKey}, recipient{..}}
//   GET  /lookup?clientBatchId=  -> {outcome: "found"|"not_found", batchId, recipientUserId, manifestIdentity,
//            selectionIdentity, relationshipPermissionGeneration, sender{..}, recipient{..}}
//   POST (create) ManualContactBatchCreate -> {id};  GET /{id} -> ManualContactBatchManifest
//   POST /{id}/items/{n} multipart(file, clientTransferId, admissionDigest) -> {transferId}
//   POST /{id}/commit|recall {manifestIdentity};  POST /{id}/decline;  GET /sent|/incoming?limit=&cursor= -> {batches, nextCursor}
// Key set hash = SHA-256 hex of the receive public key (base64 SPKI); manifest identity = admission digest.
using System.Net.Http;
using System.Text.Json;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The E2E side of contact batches: preflight, admitted bindings and manifest checks.</summary>
internal sealed partial class ManualContactBatchE2eClient(string baseUrl)
{
    internal const string Prefix = "/manual-transfer-contact-batches/v1";

    public string BaseUrl { get; } = baseUrl.TrimEnd('/');

    private static string TrustName(SenderTrust trust) => trust switch
    {
        SenderTrust.TofuUnconfirmed => "tofu-unconfirmed",
        SenderTrust.FirstBatch => "first-batch",
        SenderTrust.RateOnly => "rate-only",
        _ => "none",
    };

    private async Task<JsonElement> GetJsonAsync(ManualTransferControl control, string path, CancellationToken ct)
    {
        using var response = await control.Invoke(() =>
        {
            var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + Prefix + path);
            request.Headers.Add("X-VellaTor-Manual-E2E", "2");
            return request;
        }, ct);
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        if (!response.IsSuccessStatusCode)
        {
            var code = RelayErrorBody.ReadString(doc.RootElement, "code");
            throw new ManualTransferE2eHttpException(response.StatusCode, code is null ? "relay_rejected" : "relay_" + code);
        }
        return doc.RootElement.Clone();
    }

    public async Task<ManualContactBatchPreflight> GetPreflightAsync(
        ManualTransferControl control, string recipientUserId, SenderTrust trust, CancellationToken ct)
    {
        var element = await GetJsonAsync(control, "/targets?recipientUserId=" + Uri.EscapeDataString(recipientUserId)
            + "&trust=" + TrustName(trust), ct);
        var preflight = element.Deserialize<ManualContactBatchPreflight>(ManualContactBatchProtocol.Json)
            ?? throw new InvalidDataException("Invalid contact preflight.");
        // An eligible answer must carry both key sets and a receive key whose hash is the key set hash.
        if (preflight.Eligible && (preflight.Sender is null || preflight.Recipient is null ||
            ManualTransferE2eProtocol.Hex(System.Security.Cryptography.SHA256.HashData(
                Convert.FromBase64String(preflight.Recipient.ReceivePublicKey))) != preflight.Recipient.KeySetHash))
            throw new InvalidDataException("Invalid contact preflight keys.");
        return preflight;
    }

    /// <summary>The relay's binding for this client batch id, or null when it admitted none under this manifest identity.</summary>
    public async Task<ManualContactBatchAdmittedBinding?> TryGetAdmittedBindingAsync(
        ManualTransferControl control, string recipientUserId, string clientBatchId, string manifestIdentity, CancellationToken ct)
    {
        var element = await GetJsonAsync(control, "/lookup?clientBatchId=" + Uri.EscapeDataString(clientBatchId), ct);
        if (!element.TryGetProperty("outcome", out var outcome) || outcome.GetString() != "found") return null;
        var binding = element.Deserialize<ManualContactBatchAdmittedBinding>(ManualContactBatchProtocol.Json)
            ?? throw new InvalidDataException("Invalid contact lookup.");
        // A binding for another recipient or another admission is not this batch's.
        return binding.RecipientUserId == recipientUserId && binding.ManifestIdentity == manifestIdentity ? binding : null;
    }

    public static void RequireAdmittedSelection(ManualContactBatchAdmittedBinding admitted, ContactBatchSelection selection) =>
        ManualContactBatchProtocol.Require(
            admitted.SelectionIdentity == selection.Identity() &&
            admitted.RecipientUserId == selection.ReceiverAccount &&
            admitted.Sender.KeySetHash == selection.SenderKeyHash && admitted.Sender.Epoch == selection.SenderEpoch &&
            admitted.Recipient.KeySetHash == selection.ReceiverKeyHash && admitted.Recipient.Epoch == selection.ReceiverEpoch &&
            admitted.RelationshipPermissionGeneration == selection.RelationshipPermissionGeneration,
            "contact_batch_admitted_binding_invalid");

    /// <summary>
    /// A manifest is consistent when its identity is its admission's digest, the admission names its
    /// selection, and selection, admission and slots agree slot by slot.
    /// </summary>
    public static void ValidateProjection(ManualContactBatchManifest manifest)
    {
        var selection = manifest.Selection;
        var admission = manifest.Admission;
        if (selection?.Items is null || admission?.Items is null || manifest.Slots is null ||
            manifest.ManifestIdentity != admission.Digest() ||
            admission.SelectionIdentity != selection.Identity() ||
            manifest.RecipientUserId != selection.ReceiverAccount ||
            selection.ItemCount != selection.Items.Count ||
            admission.Items.Count != selection.ItemCount ||
            manifest.Slots.Count != selection.ItemCount)
            throw new InvalidDataException("Invalid contact batch projection.");
        for (var index = 0; index < selection.ItemCount; index++)
        {
            var item = selection.Items[index];
            var admitted = admission.Items[index];
            var slot = manifest.Slots[index];
            if (item.Index != index || admitted.Index != index || slot?.Index != index ||
                admitted.WireLength != item.WireLength ||
                slot.ClientTransferId != item.ClientTransferId ||
                slot.EnvelopeDigest != admitted.EnvelopeDigest)
                throw new InvalidDataException("Invalid contact batch projection.");
        }
    }
}
