// Sender staging of contact batch items: stagingRoot/<clientTransferId>/ holds wire.tbe (the TBE1
// framed AES-GCM ciphertext of the file), item.json (envelope + logical facts) and refs (the
// client batch ids that still reference it). The content key travels sealed to the recipient's
// receive key with FolderKeyEnvelope, bound to "contact-batch:<selection identity>" and the slot.
using System.Security.Cryptography;
using System.Text.Json;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>What the sender declared about one file: plaintext length, SHA-256 and the batch note.</summary>
public sealed record ManualContactBatchLogical(long Length, string Hash, string? Note);

/// <summary>One staged item: its wire file, envelope and logical facts.</summary>
public sealed record ManualContactBatchPrepared(string WirePath, ManualContactBatchEnvelope Envelope, ManualContactBatchLogical Logical);

internal sealed partial class ManualContactBatchE2eClient
{
    private readonly string _stagingRoot = Path.Combine(Path.GetTempPath(), "vellator-contact-batches");

    private readonly Action<CancellationToken>? _check;

    /// <summary>A client whose staging lives under <paramref name="stagingRoot"/>; <paramref name="check"/> throws once its account session is no longer current.</summary>
    internal ManualContactBatchE2eClient(string baseUrl, string stagingRoot, Action<CancellationToken>? check = null) : this(baseUrl)
    {
        _stagingRoot = stagingRoot;
        _check = check;
    }

    public void CheckCurrent(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        _check?.Invoke(ct);
    }

    private string ItemDir(string clientTransferId) => Path.Combine(_stagingRoot, ManualTransferE2eProtocol.Id(clientTransferId));

    internal static string KeyContext(ManualContactBatchContext context) => "contact-batch:" + context.SelectionIdentity;

    public ManualContactBatchPrepared? LocalSent(string clientTransferId)
    {
        var path = Path.Combine(ItemDir(clientTransferId), "item.json");
        if (!File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<ManualContactBatchPrepared>(File.ReadAllBytes(path), ManualContactBatchProtocol.Json); }
        catch (JsonException) { return null; }
    }

    public async Task<ManualContactBatchPrepared> PrepareBatchItemAsync(
        ManualTransferControl control, string sourcePath, ManualContactBatchContext context,
        long logicalLength, string? logicalHash, string? note, CancellationToken ct)
    {
        CheckCurrent(ct);
        var dir = Directory.CreateDirectory(ItemDir(context.OperationId)).FullName;
        var wirePath = Path.Combine(dir, "wire.tbe");
        var key = RandomNumberGenerator.GetBytes(FolderKey.SizeBytes);
        try
        {
            long wireLength;
            string wireHash;
            await using (var source = TransferFileAccess.OpenSequentialRead(sourcePath))
            {
                if (source.Length != logicalLength) throw new IOException("Source changed before encryption.");
                (wireLength, wireHash) = await ManualTransferOutbox.EncryptAsync(source, wirePath, key, context.OperationId, ct);
            }
            var recipientKey = (await GetPreflightAsync(control, context.ReceiverAccount, SenderTrust.None, ct)).Recipient;
            // The sealed key must go to the receive key the selection names.
            if (recipientKey is null || recipientKey.KeySetHash != context.ReceiverKeyHash || recipientKey.KeySetId != context.ReceiverKeyId)
                throw new ManualTransferE2eException("batch_key_or_permission_changed");
            var sealedKey = FolderKeyEnvelope.Wrap(FolderKey.FromBytes(key), recipientKey.ReceivePublicKey,
                KeyContext(context), context.BatchIndex, context.ReceiverKeyId);
            var envelope = new ManualContactBatchEnvelope(new ManualContactBatchItemAdmission(context, wireLength, wireHash),
                sealedKey.EphemeralPublicKeyBase64, sealedKey.CiphertextBase64, sealedKey.NonceBase64);
            var prepared = new ManualContactBatchPrepared(wirePath, envelope,
                new ManualContactBatchLogical(logicalLength, logicalHash ?? "", note));
            await File.WriteAllBytesAsync(Path.Combine(dir, "item.json"),
                JsonSerializer.SerializeToUtf8Bytes(prepared, ManualContactBatchProtocol.Json), ct);
            return prepared;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>The staged item for this exact context and content; staging is never re-encrypted on resume.</summary>
    public async Task<ManualContactBatchPrepared> LoadPreparedBatchItemForResumeAsync(
        ManualTransferControl control, ManualContactBatchContext context, long logicalLength, string? logicalHash,
        string? note, CancellationToken ct)
    {
        var prepared = LocalSent(context.OperationId);
        if (prepared is null || prepared.Envelope.Admission.Context != context || prepared.Logical.Length != logicalLength
            || prepared.Logical.Hash != (logicalHash ?? "") || prepared.Logical.Note != note)
            throw new IOException("Payload unavailable.");
        var (length, hash) = await ManualTransferOutbox.HashFileAsync(prepared.WirePath, ct);
        if (length != prepared.Envelope.Admission.WireLength || hash != prepared.Envelope.Admission.WireHash)
            throw new IOException("Payload unavailable.");
        return prepared;
    }

    /// <summary>The batch admission: every envelope of the selection, in slot order.</summary>
    public Task<ManualContactBatchAdmission> CreateAdmissionAsync(
        ContactBatchSelection selection, IReadOnlyList<ManualContactBatchEnvelope> envelopes, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var identity = selection.Identity();
        ManualContactBatchProtocol.Require(envelopes.Count == selection.ItemCount && envelopes.Select((envelope, index) =>
                envelope.Admission.Context.SelectionIdentity == identity && envelope.Admission.Context.BatchIndex == index).All(ok => ok),
            "contact_batch_admission_invalid");
        return Task.FromResult(new ManualContactBatchAdmission(identity, envelopes.Select(envelope => new ContactBatchAdmissionItem(
            envelope.Admission.Context.BatchIndex, envelope.Admission.Digest(), envelope.Admission.WireLength,
            envelope.Admission.WireHash)).ToArray()));
    }

    public void RegisterBatchOutboxReference(string clientTransferId, string clientBatchId) =>
        ManualTransferOutbox.Register(ItemDir(clientTransferId), clientBatchId);

    public Task ReleaseBatchOutboxReferenceAsync(string clientTransferId, string clientBatchId, CancellationToken ct) =>
        ManualTransferOutbox.ReleaseAsync(ItemDir(clientTransferId), clientBatchId, ct);

    /// <summary>Deletes unreferenced staging whose admission expired more than five minutes ago.</summary>
    public void SweepExpiredLocal(CancellationToken ct)
    {
        if (!Directory.Exists(_stagingRoot)) return;
        var cutoff = DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeSeconds();
        foreach (var dir in Directory.EnumerateDirectories(_stagingRoot))
        {
            ct.ThrowIfCancellationRequested();
            if (ManualTransferOutbox.IsReferenced(dir)) continue;
            if (LocalSent(Path.GetFileName(dir)) is { } prepared && prepared.Envelope.Admission.Context.ExpiresAt > cutoff) continue;
            Directory.Delete(dir, recursive: true);
        }
    }
}

internal static class ManualTransferE2eClientContactBatches
{
    /// <summary>The contact batch client of this session: same relay, staging beside the own-device outbox, same currency.</summary>
    internal static ManualContactBatchE2eClient CreateContactBatchClient(this ManualTransferE2eClient client) =>
        new(client.BaseUrl, Path.Combine(client.Root, "contact-outbox"), client.CheckCurrent) { ReadDeviceKey = client.ReadDeviceKey };
}
