// Own-device encrypted batch items (prefix /manual-transfer-batches, header X-VellaTor-Manual-E2E: 1):
//   GET /me/devices -> {devices[{deviceId, isThisDevice, isRevoked, e2ePublicKey, keyRevision}]}: the preflight;
//       a key root is {keySetHash: SHA-256 hex of the base64 SPKI key, epoch: the device's key revision}.
//   GET /manual-transfer-batches/lookup?clientBatchId= -> {outcome, batchId, receiverDeviceId, slots[{index, envelopeDigest}],
//       and when the relay reports them: sender{keySetHash, epoch}, recipient{..}, receiverKeyRevision}.
// Staging: root/outbox/<clientTransferId>/wire.tbe (TBE1) + item.json; the content key is sealed to the
// receiving device with FolderKeyEnvelope, bound to "manual-transfer:<client batch id>", the slot and the device.
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.Transfers;

/// <summary>Which recipient binding check refused (logged without identifiers).</summary>
public enum ManualTransferBindingStage
{
    EnvelopeMembership,
    PreflightOwner,
    DeviceCertificate,
    AccountCapability,
}

/// <summary>A refused recipient binding: the stage and which facts were present or matched.</summary>
public sealed record ManualTransferBindingDiagnostic(
    ManualTransferBindingStage Stage,
    bool OwnerPresent,
    bool OwnerMatched,
    bool LegacyParsed,
    bool LegacyMatched,
    bool DeviceEmpty,
    bool DeviceMatched,
    bool EpochMatched);

/// <summary>One side's key root: the key set hash and its epoch.</summary>
public sealed record ManualTransferKeyRoot(string KeySetHash, long Epoch)
{
    /// <summary>This root as the key set trusted on <paramref name="relay"/> (trimmed, no trailing slash).</summary>
    public ManualTransferTrustedKeySet PublicKeySet(string relay) =>
        new((relay ?? string.Empty).Trim().TrimEnd('/'), KeySetHash, Epoch);
}

/// <summary>A key root as trusted on one relay: the relay, the key set hash and its epoch.</summary>
public sealed record ManualTransferTrustedKeySet(string Relay, string KeySetHash, long Epoch);

/// <summary>The receiving device: id, published key and key revision.</summary>
public sealed record ManualTransferPreflightDevice(string DeviceId, string PublicKey, long KeyRevision);

/// <summary>An own-device preflight: both key roots and the receiving device.</summary>
public sealed record ManualTransferPreflight(ManualTransferKeyRoot Sender, ManualTransferKeyRoot Recipient, ManualTransferPreflightDevice? Device);

/// <summary>What the sender declared about one file: plaintext length, SHA-256 and the note.</summary>
public sealed record ManualTransferLogical(long Length, string Hash, string? Note);

/// <summary>One staged own-device item.</summary>
public sealed record ManualTransferPreparedItem(string WirePath, ManualTransferKeyEnvelope Envelope, ManualTransferLogical Logical);

/// <summary>One admitted slot of an own-device batch.</summary>
public sealed record ManualTransferAdmittedItem(int Index, string? AdmissionDigest);

/// <summary>The keys and slots the relay admitted an own-device batch under.</summary>
public sealed record ManualTransferAdmittedBinding(
    string BatchId, ManualTransferKeyRoot Sender, ManualTransferKeyRoot Recipient, long? ReceiverKeyRevision,
    IReadOnlyList<ManualTransferAdmittedItem> Items);

/// <summary>A binding lookup: the relay's outcome ("found", "not_found", "unknown") and the binding when it reported one.</summary>
public sealed record ManualTransferAdmittedLookup(ManualTransferAdmittedBinding? Binding, string Outcome);

/// <summary>Encrypted manual transfers of one signed-in device: preflight, staging and admitted bindings.</summary>
public sealed partial class ManualTransferE2eClient
{
    private static readonly TimeSpan AdmissionWindow = TimeSpan.FromDays(7);
    private readonly Func<DeviceKeyPair?> _readDeviceKey;
    private readonly Func<bool> _isCurrent;
    private readonly Func<string, DeviceKeyPair, bool, CancellationToken, Task> _publishDeviceKey;
    private readonly Action<ManualTransferBindingDiagnostic> _diagnostics;
    private readonly Action _refreshRecoveryStatus;

    /// <summary>
    /// The contact key history, directory and self identity readers serve contact trust, which the
    /// contact batch client checks through the relay preflight; own-device batches do not read them.
    /// </summary>
    public ManualTransferE2eClient(
        string server,
        string participant,
        string deviceId,
        string root,
        Func<CancellationToken, Task> contactDeviceKeyHistory,
        Func<string, CancellationToken, Task> contactDirectory,
        Func<DeviceKeyPair?> readDeviceKey,
        Func<bool> isCurrent,
        Func<string, DeviceKeyPair, bool, CancellationToken, Task> publishDeviceKey,
        Action<ManualTransferBindingDiagnostic> diagnostics,
        Func<CancellationToken, Task> contactSelfIdentityKeys,
        Action refreshRecoveryStatus)
    {
        BaseUrl = server.TrimEnd('/');
        Relay = ContactClipboardCanonical.NormalizeRelayOrigin(BaseUrl);
        Participant = participant;
        DeviceId = deviceId;
        Root = root;
        _readDeviceKey = readDeviceKey;
        _isCurrent = isCurrent;
        _publishDeviceKey = publishDeviceKey;
        _diagnostics = diagnostics;
        _refreshRecoveryStatus = refreshRecoveryStatus;
    }

    public string BaseUrl { get; }
    public string Relay { get; }
    public string Participant { get; }
    public string DeviceId { get; }

    /// <summary>This session's private manual-transfer folder.</summary>
    public string Root { get; }

    /// <summary>This device's E2E key pair, the one senders seal item keys to; null when it is unavailable.</summary>
    public DeviceKeyPair? ReadDeviceKey() => _readDeviceKey();

    private string ItemDir(string clientTransferId) => Path.Combine(Root, "outbox", ManualTransferE2eProtocol.Id(clientTransferId));

    /// <summary>Throws once the account session this client was built for is no longer current.</summary>
    public void CheckCurrent(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (!_isCurrent()) throw new ManualTransferE2eException("manual_e2e_session_changed");
    }

    private static string KeyHash(string publicKey) => ManualTransferE2eProtocol.Hex(SHA256.HashData(Convert.FromBase64String(publicKey)));

    private async Task<JsonElement> GetJsonAsync(ManualTransferControl control, string path, CancellationToken ct)
    {
        using var response = await control.Invoke(() =>
        {
            CheckCurrent(ct);
            var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + path);
            if (path.StartsWith("/manual-transfer-batches", StringComparison.Ordinal)) request.Headers.Add("X-VellaTor-Manual-E2E", "1");
            return request;
        }, ct);
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        if (!response.IsSuccessStatusCode)
        {
            var code = doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("code", out var value)
                && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            throw new ManualTransferE2eHttpException(response.StatusCode, code is null ? "relay_rejected" : "relay_" + code);
        }
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Both key roots from the account's device list. This device's published key must be the local
    /// key (it is published first when the relay has none); the target must be another live device with a key.
    /// </summary>
    public async Task<ManualTransferPreflight> GetPreflightAsync(ManualTransferControl control, string receiverDeviceId, CancellationToken ct)
    {
        var local = _readDeviceKey() ?? throw new ManualTransferE2eException("manual_e2e_local_key_unavailable");
        var localPublic = local.ExportPublicKeyBase64();
        var devices = await ReadDevicesAsync(control, ct);
        if (devices.FirstOrDefault(d => d.Id == DeviceId).Key is null)
        {
            await _publishDeviceKey(DeviceId, local, true, ct);
            devices = await ReadDevicesAsync(control, ct);
        }
        var self = devices.FirstOrDefault(d => d.Id == DeviceId);
        if (self.Key != localPublic)
        {
            _refreshRecoveryStatus();
            throw new ManualTransferE2eException("manual_e2e_local_key_mismatch", accountScoped: false);
        }
        var target = devices.FirstOrDefault(d => d.Id == receiverDeviceId && d.Id != DeviceId);
        if (target.Key is null)
        {
            _diagnostics(new ManualTransferBindingDiagnostic(ManualTransferBindingStage.PreflightOwner, true, target.Id is not null,
                false, false, string.IsNullOrEmpty(receiverDeviceId), target.Id is not null, false));
            throw new ManualTransferE2eException("batch_target_unavailable");
        }
        return new ManualTransferPreflight(new ManualTransferKeyRoot(KeyHash(self.Key), self.Revision),
            new ManualTransferKeyRoot(KeyHash(target.Key), target.Revision),
            new ManualTransferPreflightDevice(target.Id!, target.Key, target.Revision));
    }

    private async Task<List<(string? Id, string? Key, long Revision)>> ReadDevicesAsync(ManualTransferControl control, CancellationToken ct)
    {
        var element = await GetJsonAsync(control, "/me/devices", ct);
        if (!element.TryGetProperty("devices", out var devices) || devices.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Invalid device list.");
        return devices.EnumerateArray()
            .Where(d => !(d.TryGetProperty("isRevoked", out var revoked) && revoked.ValueKind == JsonValueKind.True))
            .Select(d => (d.TryGetProperty("deviceId", out var id) ? id.GetString() : null,
                d.TryGetProperty("e2ePublicKey", out var key) && key.ValueKind == JsonValueKind.String ? key.GetString() : null,
                d.TryGetProperty("keyRevision", out var revision) && revision.ValueKind == JsonValueKind.Number ? revision.GetInt64() : 0L))
            .ToList();
    }

    public ManualTransferPreparedItem? LocalSent(string clientTransferId)
    {
        var path = Path.Combine(ItemDir(clientTransferId), "item.json");
        if (!File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<ManualTransferPreparedItem>(File.ReadAllBytes(path), ManualTransferE2eProtocol.Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>A received transfer committed to its final local path: what was kept, written before the relay is acked.</summary>
    public sealed record NativeCommit(string TransferId, string LocalPath, long Length, string Hash, DateTimeOffset CommittedAtUtc);

    /// <summary>
    /// Journals that a received transfer now stands at <paramref name="localPath"/> (its length and
    /// SHA-256 as read back), so the commit outlives a failed or interrupted ack.
    /// </summary>
    public async Task RecordNativeCommitAsync(string transferId, string localPath, CancellationToken ct)
    {
        CheckCurrent(ct);
        var (length, hash) = await ManualTransferOutbox.HashFileAsync(localPath, ct).ConfigureAwait(false);
        var dir = Directory.CreateDirectory(Path.Combine(Root, "received")).FullName;
        var path = Path.Combine(dir, ManualTransferE2eProtocol.Id(transferId) + ".json");
        var temp = path + ".tmp";
        await File.WriteAllBytesAsync(temp, JsonSerializer.SerializeToUtf8Bytes(
            new NativeCommit(transferId, localPath, length, hash, DateTimeOffset.UtcNow), ManualTransferE2eProtocol.Json), ct).ConfigureAwait(false);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>Encrypts one file for the receiving device and stages it under its transfer id.</summary>
    public async Task<ManualTransferPreparedItem> PrepareBatchItemAsync(
        ManualTransferControl control, string sourcePath, string fileName, string clientTransferId, string receiverDeviceId,
        string? note, string clientBatchId, int index, long logicalLength, string? logicalHash, CancellationToken ct)
    {
        CheckCurrent(ct);
        var preflight = await GetPreflightAsync(control, receiverDeviceId, ct);
        var dir = Directory.CreateDirectory(ItemDir(clientTransferId)).FullName;
        var wirePath = Path.Combine(dir, "wire.tbe");
        var key = RandomNumberGenerator.GetBytes(FolderKey.SizeBytes);
        try
        {
            long wireLength;
            string wireHash;
            await using (var source = TransferFileAccess.OpenSequentialRead(sourcePath))
            {
                if (source.Length != logicalLength) throw new IOException("Source changed before encryption.");
                (wireLength, wireHash) = await ManualTransferOutbox.EncryptAsync(source, wirePath, key, clientTransferId, ct);
            }
            var sealedKey = FolderKeyEnvelope.Wrap(FolderKey.FromBytes(key), preflight.Device!.PublicKey,
                "manual-transfer:" + clientBatchId, index, receiverDeviceId);
            // The batch count is not part of an own-device item binding (0); the fingerprint covers the item set.
            var context = new ManualTransferAdmissionContext(clientBatchId, index, 0, clientTransferId, fileName, null,
                preflight.Sender.KeySetHash, preflight.Recipient.KeySetHash, preflight.Sender.Epoch, preflight.Recipient.Epoch, null,
                DateTimeOffset.UtcNow.Add(AdmissionWindow).ToUnixTimeSeconds());
            var logical = new ManualTransferLogical(logicalLength, logicalHash ?? "", note);
            var prepared = new ManualTransferPreparedItem(wirePath,
                new ManualTransferKeyEnvelope(new ManualTransferAdmission(context, wireLength, wireHash),
                    sealedKey.EphemeralPublicKeyBase64, sealedKey.CiphertextBase64, sealedKey.NonceBase64, receiverDeviceId,
                    SealLogical(key, clientTransferId, logical)),
                logical);
            await File.WriteAllBytesAsync(Path.Combine(dir, "item.json"), JsonSerializer.SerializeToUtf8Bytes(prepared, ManualTransferE2eProtocol.Json), ct);
            return prepared;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>The staged item with exactly these facts; staging is never re-encrypted on resume.</summary>
    public async Task<ManualTransferPreparedItem> LoadPreparedBatchItemForResumeAsync(
        ManualTransferControl control, string clientTransferId, string fileName, string receiverDeviceId, string? note,
        string clientBatchId, int index, long logicalLength, string? logicalHash, CancellationToken ct)
    {
        CheckCurrent(ct);
        var prepared = LocalSent(clientTransferId);
        var context = prepared?.Envelope.Admission.Context;
        if (prepared is null || context!.ClientBatchId != clientBatchId || context.BatchIndex != index || context.FileName != fileName
            || prepared.Envelope.ReceiverDeviceId != receiverDeviceId || prepared.Logical.Length != logicalLength
            || prepared.Logical.Hash != (logicalHash ?? "") || prepared.Logical.Note != note)
            throw new IOException("Payload unavailable.");
        var (length, hash) = await ManualTransferOutbox.HashFileAsync(prepared.WirePath, ct);
        if (length != prepared.Envelope.Admission.WireLength || hash != prepared.Envelope.Admission.WireHash)
            throw new IOException("Payload unavailable.");
        return prepared;
    }

    /// <summary>
    /// The relay's record for a client batch id. A binding is returned only when the relay reports the
    /// key roots it admitted the batch under, for this receiving device; a failed lookup is "unknown".
    /// </summary>
    public async Task<ManualTransferAdmittedLookup> GetOwnBatchAdmittedBindingAsync(
        ManualTransferControl control, string receiverDeviceId, string clientBatchId, CancellationToken ct)
    {
        JsonElement element;
        try { element = await GetJsonAsync(control, "/manual-transfer-batches/lookup?clientBatchId=" + Uri.EscapeDataString(clientBatchId), ct); }
        catch (Exception ex) when (ex is HttpRequestException or ManualTransferE2eHttpException or JsonException) { return new(null, "unknown"); }
        var outcome = element.TryGetProperty("outcome", out var o) && o.ValueKind == JsonValueKind.String ? o.GetString()! : "unknown";
        if (outcome != "found" || !element.TryGetProperty("sender", out var sender) || !element.TryGetProperty("recipient", out var recipient)
            || !element.TryGetProperty("receiverDeviceId", out var receiver) || receiver.GetString() != receiverDeviceId)
            return new(null, outcome);
        var slots = element.TryGetProperty("slots", out var s) && s.ValueKind == JsonValueKind.Array ? s.EnumerateArray()
            .Select(slot => new ManualTransferAdmittedItem(slot.GetProperty("index").GetInt32(),
                slot.TryGetProperty("envelopeDigest", out var digest) ? digest.GetString() : null)).ToArray() : [];
        return new(new ManualTransferAdmittedBinding(element.GetProperty("batchId").GetString()!,
            sender.Deserialize<ManualTransferKeyRoot>(ManualTransferE2eProtocol.Json)!,
            recipient.Deserialize<ManualTransferKeyRoot>(ManualTransferE2eProtocol.Json)!,
            element.TryGetProperty("receiverKeyRevision", out var revision) && revision.ValueKind == JsonValueKind.Number ? revision.GetInt64() : null,
            slots), outcome);
    }

    public void RegisterBatchOutboxReference(string clientTransferId, string clientBatchId) =>
        ManualTransferOutbox.Register(ItemDir(clientTransferId), clientBatchId);

    public Task ReleaseBatchOutboxReferenceAsync(string clientTransferId, string clientBatchId, CancellationToken ct) =>
        ManualTransferOutbox.ReleaseAsync(ItemDir(clientTransferId), clientBatchId, ct);

    private int _verifiedOperations;

    /// <summary>
    /// Checks the session and hands out a lease for one batch operation; while any lease is held the
    /// background sweep leaves staging alone. Returns this client as the operation's service.
    /// </summary>
    public ManualTransferE2eClient CreateVerifiedOperation(out IDisposable lease)
    {
        CheckCurrent();
        Interlocked.Increment(ref _verifiedOperations);
        lease = new OperationLease(this);
        return this;
    }

    private sealed class OperationLease(ManualTransferE2eClient owner) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) Interlocked.Decrement(ref owner._verifiedOperations);
        }
    }

    /// <summary>The construction-time sweep: expired unreferenced staging, skipped while a verified operation runs.</summary>
    public Task SweepStaleResumableWires() =>
        Volatile.Read(ref _verifiedOperations) == 0 ? SweepExpiredBatchPayloadsAsync(CancellationToken.None) : Task.CompletedTask;

    /// <summary>Deletes unreferenced staging whose admission expired more than five minutes ago.</summary>
    public Task SweepExpiredBatchPayloadsAsync(CancellationToken ct)
    {
        var outbox = Path.Combine(Root, "outbox");
        if (!Directory.Exists(outbox)) return Task.CompletedTask;
        var cutoff = DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeSeconds();
        foreach (var dir in Directory.EnumerateDirectories(outbox))
        {
            ct.ThrowIfCancellationRequested();
            if (ManualTransferOutbox.IsReferenced(dir)) continue;
            if (LocalSent(Path.GetFileName(dir)) is { } prepared && prepared.Envelope.Admission.Context.ExpiresAt > cutoff) continue;
            Directory.Delete(dir, recursive: true);
        }
        return Task.CompletedTask;
    }
}
