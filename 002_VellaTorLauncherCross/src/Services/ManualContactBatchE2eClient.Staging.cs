// Sender staging of contact batch items: stagingRoot/<clientTransferId>/ holds wire.tbe (the TBE1
// framed AES-GCM ciphertext of the file), item.json (envelope + logical facts) and refs (the
// client batch ids that still reference it). The content key travels sealed to the recipient's
// receive key with FolderKeyEnvelope, bound to "contact-batch:<selection identity>" and the slot.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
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
            await using (var source = TransferFileAccess.OpenSequentialRead(sourcePath))
            await using (var wire = new FileStream(wirePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                if (source.Length != logicalLength) throw new IOException("Source changed before encryption.");
                await EncryptAsync(source, wire, key, context.OperationId, ct);
            }
            var recipientKey = (await GetPreflightAsync(control, context.ReceiverAccount, SenderTrust.None, ct)).Recipient;
            // The sealed key must go to the receive key the selection names.
            if (recipientKey is null || recipientKey.KeySetHash != context.ReceiverKeyHash || recipientKey.KeySetId != context.ReceiverKeyId)
                throw new ManualTransferE2eException("batch_key_or_permission_changed");
            var sealedKey = FolderKeyEnvelope.Wrap(FolderKey.FromBytes(key), recipientKey.ReceivePublicKey,
                KeyContext(context), context.BatchIndex, context.ReceiverKeyId);
            var (wireLength, wireHash) = await HashFileAsync(wirePath, ct);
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
        var (length, hash) = await HashFileAsync(prepared.WirePath, ct);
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

    public void RegisterBatchOutboxReference(string clientTransferId, string clientBatchId)
    {
        var refs = Path.Combine(Directory.CreateDirectory(ItemDir(clientTransferId)).FullName, "refs");
        var current = File.Exists(refs) ? File.ReadAllLines(refs) : [];
        if (!current.Contains(clientBatchId)) File.WriteAllLines(refs, current.Append(clientBatchId));
    }

    /// <summary>Drops one batch's reference; staging nobody references any more is deleted.</summary>
    public async Task ReleaseBatchOutboxReferenceAsync(string clientTransferId, string clientBatchId, CancellationToken ct)
    {
        var dir = ItemDir(clientTransferId);
        var refs = Path.Combine(dir, "refs");
        var left = File.Exists(refs) ? (await File.ReadAllLinesAsync(refs, ct)).Where(id => id != clientBatchId).ToArray() : [];
        if (left.Length > 0) await File.WriteAllLinesAsync(refs, left, ct);
        else if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
    }

    /// <summary>Deletes unreferenced staging whose admission expired more than five minutes ago.</summary>
    public void SweepExpiredLocal(CancellationToken ct)
    {
        if (!Directory.Exists(_stagingRoot)) return;
        var cutoff = DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeSeconds();
        foreach (var dir in Directory.EnumerateDirectories(_stagingRoot))
        {
            ct.ThrowIfCancellationRequested();
            var refs = Path.Combine(dir, "refs");
            if (File.Exists(refs) && File.ReadAllLines(refs).Any(line => line.Length > 0)) continue;
            if (LocalSent(Path.GetFileName(dir)) is { } prepared && prepared.Envelope.Admission.Context.ExpiresAt > cutoff) continue;
            Directory.Delete(dir, recursive: true);
        }
    }

    private static async Task<(long Length, string Hash)> HashFileAsync(string path, CancellationToken ct)
    {
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous);
        return (file.Length, ManualTransferE2eProtocol.Hex(await SHA256.HashDataAsync(file, ct)));
    }

    // TBE1 framing (PayloadCipher): header magic|version|0|frame size, then per frame
    // final flag, index, length, nonce(12), tag(12) and the AES-GCM ciphertext; the associated data
    // is the transfer id, the final flag and the index.
    private static async Task EncryptAsync(Stream source, Stream wire, byte[] key, string transferId, CancellationToken ct)
    {
        const int nonceSize = 12, tagSize = 12;
        var frameSize = PayloadCipher.DefaultFrameSize;
        var header = new byte[PayloadCipher.HeaderSize];
        PayloadCipher.Magic.CopyTo(header);
        header[4] = 1;
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(5), frameSize);
        await wire.WriteAsync(header, ct);
        using var aes = new AesGcm(key, tagSize);
        var id = Encoding.UTF8.GetBytes(transferId);
        var associated = new byte[id.Length + 5];
        id.CopyTo(associated, 0);
        var slice = new byte[frameSize];
        var sealedSlice = new byte[frameSize];
        var frameHeader = new byte[PayloadCipher.FrameOverhead];
        var frames = (int)Math.Max(1, source.Length / frameSize + (source.Length % frameSize == 0 ? 0 : 1));
        for (var index = 0; index < frames; index++)
        {
            var length = await source.ReadAtLeastAsync(slice, frameSize, throwOnEndOfStream: false, ct);
            var final = index == frames - 1;
            if (!final && length != frameSize) throw new IOException("Source changed during encryption.");
            associated[id.Length] = final ? (byte)1 : (byte)0;
            BinaryPrimitives.WriteUInt32LittleEndian(associated.AsSpan(id.Length + 1), (uint)index);
            frameHeader[0] = associated[id.Length];
            BinaryPrimitives.WriteUInt32LittleEndian(frameHeader.AsSpan(1), (uint)index);
            BinaryPrimitives.WriteInt32LittleEndian(frameHeader.AsSpan(5), length);
            RandomNumberGenerator.Fill(frameHeader.AsSpan(9, nonceSize));
            aes.Encrypt(frameHeader.AsSpan(9, nonceSize), slice.AsSpan(0, length), sealedSlice.AsSpan(0, length),
                frameHeader.AsSpan(9 + nonceSize, tagSize), associated);
            await wire.WriteAsync(frameHeader, ct);
            await wire.WriteAsync(sealedSlice.AsMemory(0, length), ct);
        }
        if (source.Position != source.Length) throw new IOException("Source changed during encryption.");
    }
}
