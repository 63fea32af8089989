using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>One file of a contact batch selection: slot, transfer id, name and wire length.</summary>
public sealed record ContactBatchSelectionItem(int Index, string ClientTransferId, string FileName, long WireLength);

/// <summary>
/// What a contact batch is sealed to: relay, batch, both accounts' key sets (id, hash, epoch), the
/// recipient's receive key hash, the relationship permission generation, the admission window
/// (Unix seconds) and the items. <see cref="Identity"/> is what every item context names.
/// </summary>
public sealed record ContactBatchSelection(
    int Version,
    string Relay,
    string ClientBatchId,
    string SenderAccount,
    string SenderKeyId,
    string SenderKeyHash,
    long SenderEpoch,
    string ReceiverAccount,
    string ReceiverKeyId,
    string ReceiverKeyHash,
    long ReceiverEpoch,
    string ReceiverPublicHash,
    long RelationshipPermissionGeneration,
    long CreatedAt,
    long ExpiresAt,
    int ItemCount,
    IReadOnlyList<ContactBatchSelectionItem> Items)
{
    public string Identity() => ManualContactBatchProtocol.Digest(this);
}

/// <summary>The binding of one contact batch item: the selection it belongs to and its slot.</summary>
public sealed record ManualContactBatchContext(
    string Relay,
    string ClientBatchId,
    int BatchIndex,
    int BatchCount,
    string OperationId,
    string FileName,
    string SelectionIdentity,
    string SenderAccount,
    string SenderDeviceId,
    string SenderKeyId,
    string SenderKeyHash,
    long SenderEpoch,
    string ReceiverAccount,
    string ReceiverKeyId,
    string ReceiverKeyHash,
    long ReceiverEpoch,
    string ReceiverPublicHash,
    long RelationshipPermissionGeneration,
    long CreatedAt,
    long ExpiresAt)
{
    public static ManualContactBatchContext FromSelection(ContactBatchSelection selection, int index, string senderDeviceId)
    {
        var item = selection.Items.Single(candidate => candidate.Index == index);
        return new(selection.Relay, selection.ClientBatchId, index, selection.ItemCount, item.ClientTransferId, item.FileName,
            selection.Identity(), selection.SenderAccount, senderDeviceId, selection.SenderKeyId, selection.SenderKeyHash,
            selection.SenderEpoch, selection.ReceiverAccount, selection.ReceiverKeyId, selection.ReceiverKeyHash,
            selection.ReceiverEpoch, selection.ReceiverPublicHash, selection.RelationshipPermissionGeneration,
            selection.CreatedAt, selection.ExpiresAt);
    }
}

/// <summary>The admission of one encrypted item: its context and the exact wire bytes (length, SHA-256 hex).</summary>
public sealed record ManualContactBatchItemAdmission(ManualContactBatchContext Context, long WireLength, string WireHash)
{
    public string Digest() => ManualContactBatchProtocol.Digest(this);
}

/// <summary>
/// The envelope of one item: its admission and the content key sealed to the recipient's receive
/// key (ephemeral P-256 key, AES-GCM ciphertext and nonce, base64).
/// </summary>
public sealed record ManualContactBatchEnvelope(
    ManualContactBatchItemAdmission Admission,
    string EphemeralPublicKey,
    string SealedKey,
    string Nonce);

/// <summary>One admitted slot of a batch admission.</summary>
public sealed record ContactBatchAdmissionItem(int Index, string EnvelopeDigest, long WireLength, string WireHash);

/// <summary>The whole-batch admission; its digest is the batch's manifest identity.</summary>
public sealed record ManualContactBatchAdmission(string SelectionIdentity, IReadOnlyList<ContactBatchAdmissionItem> Items)
{
    public string Digest() => ManualContactBatchProtocol.Digest(this);

    /// <summary>
    /// Checked against the sender's trusted key set before a manifest is shown: a key set must be
    /// present, and the admission must name its selection and hold one well-formed item per slot, in
    /// slot order. Anything else throws InvalidDataException.
    /// </summary>
    public void Verify<TKeySet>(TKeySet trustedKeys)
    {
        if (trustedKeys is null) throw new InvalidDataException("No trusted key set for the batch admission.");
        if (string.IsNullOrWhiteSpace(SelectionIdentity) || Items.Count == 0
            || Items.Select((item, index) => item.Index == index && !string.IsNullOrWhiteSpace(item.EnvelopeDigest)
                && item.WireLength >= 0 && !string.IsNullOrWhiteSpace(item.WireHash)).Any(ok => !ok))
            throw new InvalidDataException("Contact batch admission mismatch.");
    }
}

/// <summary>The create body of a contact batch.</summary>
public sealed record ManualContactBatchCreate(
    string ClientBatchId,
    string RecipientUserId,
    ContactBatchSelection Selection,
    ManualContactBatchAdmission Admission,
    IReadOnlyList<ManualContactBatchEnvelope> Envelopes);

/// <summary>One slot of a contact batch as the relay reports it, with the file it carries and where it stands for the user.</summary>
public sealed record ManualContactBatchSlot(
    int Index,
    string ClientTransferId,
    string? TransferId,
    string EnvelopeDigest,
    string State,
    long StateRevision,
    string? DeliveryEvidence,
    DateTimeOffset? VerifiedAtUtc,
    string Path = "",
    string? MediaType = null,
    long DeclaredByteLength = 0,
    string? DeclaredSha256Base64 = null,
    string? UserState = null,
    IReadOnlyList<string>? AllowedActions = null,
    string? AdmittedDevice = null,
    DateTimeOffset? HandoffExpiresAtUtc = null,
    DateTimeOffset? LeaseExpiresAtUtc = null,
    string? StateText = null)
{
    [JsonIgnore] public int SlotId => Index;
    [JsonIgnore] public string SourceItemClientId => ClientTransferId;
    [JsonIgnore] public string? CurrentTransferId => TransferId;
}

/// <summary>A relay timestamp as sent (ISO-8601 text), readable both as the text and as a time (none when unparseable).</summary>
[JsonConverter(typeof(RelayTimestampJsonConverter))]
public readonly record struct RelayTimestamp(string? Text)
{
    public static implicit operator string?(RelayTimestamp value) => value.Text;

    public static implicit operator DateTimeOffset?(RelayTimestamp value)
        => DateTimeOffset.TryParse(value.Text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var time) ? time : null;
}

public sealed class RelayTimestampJsonConverter : JsonConverter<RelayTimestamp>
{
    public override bool HandleNull => true;

    public override RelayTimestamp Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType switch
        {
            JsonTokenType.Null => default,
            JsonTokenType.String => new RelayTimestamp(reader.GetString()),
            _ => throw new JsonException("A relay timestamp is text."),
        };

    public override void Write(Utf8JsonWriter writer, RelayTimestamp value, JsonSerializerOptions options)
    {
        if (value.Text is null) writer.WriteNullValue();
        else writer.WriteStringValue(value.Text);
    }
}

/// <summary>A contact batch as the relay projects it to its sender or recipient.</summary>
public sealed record ManualContactBatchManifest(
    string BatchId,
    string ManifestIdentity,
    string RecipientUserId,
    ContactBatchSelection Selection,
    ManualContactBatchAdmission Admission,
    IReadOnlyList<ManualContactBatchSlot> Slots,
    string Status,
    RelayTimestamp CreatedAtUtc,
    DateTimeOffset? ExpiresAtUtc,
    long ManifestRevision,
    ManualContactBatchClaim? Claim = null)
{
    /// <summary>The batch's status as a whole.</summary>
    public ManualContactBatchState State => new(Status);
}

/// <summary>The device of the recipient account that claimed an offered batch, and when.</summary>
public sealed record ManualContactBatchClaim(string DeviceId, DateTimeOffset? ClaimedAtUtc);

/// <summary>A contact batch status; Terminal once nothing about the batch changes any more.</summary>
public readonly record struct ManualContactBatchState(string Status)
{
    public bool Terminal => ManualContactBatchStatus.IsTerminalParent(Status);
}

/// <summary>One account's key set in a contact batch preflight.</summary>
public sealed record ContactBatchKeySet(string ParticipantId, string KeySetId, string KeySetHash, long Epoch, string ReceivePublicKey);

/// <summary>The relay's contact batch preflight: eligibility, limits and both key sets.</summary>
public sealed record ManualContactBatchPreflight(
    bool Eligible,
    string RecipientUserId,
    int MaxItemsPerBatch,
    long MaxWireBytesPerItem,
    long MaxWireBytesPerBatch,
    long RelationshipPermissionGeneration,
    ContactBatchKeySet Sender,
    ContactBatchKeySet Recipient);

/// <summary>What the relay admitted for a client batch id: the batch and the keys and selection it was bound to.</summary>
public sealed record ManualContactBatchAdmittedBinding(
    string BatchId,
    string RecipientUserId,
    string ManifestIdentity,
    string SelectionIdentity,
    long RelationshipPermissionGeneration,
    ContactBatchKeySet Sender,
    ContactBatchKeySet Recipient);

/// <summary>JSON, digests and refusals of the contact batch wire.</summary>
public static class ManualContactBatchProtocol
{
    public static JsonSerializerOptions Json => ManualTransferE2eProtocol.Json;

    /// <summary>SHA-256 (lower hex) of a value's JSON; the relay hashes the same bytes it received.</summary>
    public static string Digest<T>(T value) =>
        ManualTransferE2eProtocol.Hex(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, Json)));

    public static void Require(bool condition, string code)
    {
        if (!condition) throw new ManualTransferE2eException(code);
    }

    /// <summary>The item admission as the X-VellaTor-Manual-Admission header: base64url of its JSON, no padding.</summary>
    public static string Header(ManualContactBatchItemAdmission admission) =>
        Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(admission, Json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
