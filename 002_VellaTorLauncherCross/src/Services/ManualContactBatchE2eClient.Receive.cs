using System.Text.Json;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The recipient side of contact batches: offered manifests and the sealed item envelopes.</summary>
internal sealed partial class ManualContactBatchE2eClient
{
    private const int MetadataLimit = 4_194_304;

    /// <summary>The longest pause allowed between two reads of a response body.</summary>
    public TimeSpan BodyIdleTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>This device's key pair, the key senders seal item keys to.</summary>
    public Func<DeviceKeyPair?>? ReadDeviceKey { get; init; }

    /// <summary>An offered batch's manifest, refused unless its identity and slots agree with its admission.</summary>
    public async Task<ManualContactBatchManifest> GetManifestAsync(ManualTransferControl control, string batchId, CancellationToken ct)
        => (await LoadOfferAsync(control, batchId, ct)).Manifest;

    /// <summary>The manifest and the sealed item envelopes the relay keeps for the recipient, both checked against the admission.</summary>
    internal async Task<(ManualContactBatchManifest Manifest, IReadOnlyList<ManualContactBatchEnvelope>? Envelopes)> LoadOfferAsync(
        ManualTransferControl control, string batchId, CancellationToken ct)
    {
        CheckCurrent(ct);
        var element = await ContactBatchReceiver.RequestJsonAsync<JsonElement>(control, BaseUrl, HttpMethod.Get,
            "/" + ManualTransferE2eProtocol.Id(batchId), null, ct, MetadataLimit, false, BodyIdleTimeout);
        var manifest = element.Deserialize<ManualContactBatchManifest>(ManualContactBatchProtocol.Json)
            ?? throw new InvalidDataException("Invalid contact batch manifest.");
        ValidateProjection(manifest);
        if (!element.TryGetProperty("envelopes", out var raw) || raw.ValueKind != JsonValueKind.Array) return (manifest, null);
        var envelopes = raw.Deserialize<ManualContactBatchEnvelope[]>(ManualContactBatchProtocol.Json)
            ?? throw new InvalidDataException("Invalid contact batch envelopes.");
        // Every envelope must be the one its admission slot names, bound to this selection and slot.
        var identity = manifest.Selection.Identity();
        if (envelopes.Length != manifest.Admission.Items.Count || envelopes.Where((envelope, index) =>
                envelope?.Admission?.Context is not { } context || context.SelectionIdentity != identity || context.BatchIndex != index
                || envelope.Admission.Digest() != manifest.Admission.Items[index].EnvelopeDigest).Any())
            throw new InvalidDataException("Invalid contact batch envelopes.");
        return (manifest, envelopes);
    }

    /// <summary>The content key of one item, opened with this device's key; refused when the batch was sealed to another key.</summary>
    internal FolderKey OpenItemKey(ManualContactBatchEnvelope envelope)
    {
        var context = envelope.Admission.Context;
        var local = ReadDeviceKey?.Invoke() ?? throw new ManualTransferE2eException("manual_e2e_local_key_unavailable");
        var publicHash = ManualTransferE2eProtocol.Hex(System.Security.Cryptography.SHA256.HashData(
            Convert.FromBase64String(local.ExportPublicKeyBase64())));
        ManualContactBatchProtocol.Require(publicHash == context.ReceiverKeyHash, "batch_key_or_permission_changed");
        return FolderKeyEnvelope.Unwrap(new FolderKeyEnvelope.Sealed(envelope.EphemeralPublicKey, envelope.SealedKey, envelope.Nonce),
            local, KeyContext(context), context.BatchIndex, context.ReceiverKeyId);
    }

    /// <summary>The batches offered to this account, one page.</summary>
    internal async Task<ManualContactBatchOfferPage> ListIncomingAsync(ManualTransferControl control, string? cursor, CancellationToken ct)
    {
        CheckCurrent(ct);
        var page = await ContactBatchReceiver.RequestJsonAsync<ManualContactBatchOfferPage>(control, BaseUrl, HttpMethod.Get,
            "/incoming?limit=100" + (cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor)), null, ct, MetadataLimit, false,
            BodyIdleTimeout);
        if (page?.Batches is null || page.Batches.Count > 100 || page.Batches.Any(batch => batch is null))
            throw new InvalidDataException("Invalid contact batch listing.");
        return page;
    }
}
