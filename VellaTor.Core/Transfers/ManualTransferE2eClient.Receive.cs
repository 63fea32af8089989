// The receiving device's side of an encrypted own-device item: the relay lists the item with its key
// envelope ("e2e"); this device opens the content key sealed to it, reads the item's logical facts
// (length, SHA-256 hex, note) sealed under that key, and opens the TBE1 wire bytes into the plain file.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.Transfers;

public sealed partial class ManualTransferE2eClient
{
    private const int LogicalNonceSize = 12;
    private const int LogicalTagSize = 16;
    private readonly ConcurrentDictionary<string, ManualTransferKeyEnvelope> _incoming = new(StringComparer.Ordinal);

    /// <summary>The item's logical facts sealed under its content key, bound to its operation id (base64 nonce|tag|ciphertext).</summary>
    private static string SealLogical(ReadOnlySpan<byte> key, string operationId, ManualTransferLogical logical)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(logical, ManualTransferE2eProtocol.Json);
        var sealedBytes = new byte[LogicalNonceSize + LogicalTagSize + plain.Length];
        var nonce = sealedBytes.AsSpan(0, LogicalNonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, LogicalTagSize);
        aes.Encrypt(nonce, plain, sealedBytes.AsSpan(LogicalNonceSize + LogicalTagSize), sealedBytes.AsSpan(LogicalNonceSize, LogicalTagSize),
            LogicalAssociatedData(operationId));
        return Convert.ToBase64String(sealedBytes);
    }

    private static byte[] LogicalAssociatedData(string operationId) => Encoding.UTF8.GetBytes("manual-transfer-logical:" + operationId);

    /// <summary>The content key sealed to this device; refused when the envelope names another device or this device has no key.</summary>
    private byte[] OpenItemKey(ManualTransferKeyEnvelope envelope)
    {
        var context = envelope.Admission.Context;
        if (envelope.ReceiverDeviceId != DeviceId || envelope.EphemeralPublicKey is null || envelope.SealedKey is null || envelope.Nonce is null)
            throw new ManualTransferE2eException("manual_e2e_envelope_not_for_device");
        var local = _readDeviceKey() ?? throw new ManualTransferE2eException("manual_e2e_local_key_unavailable");
        return FolderKeyEnvelope.Unwrap(new FolderKeyEnvelope.Sealed(envelope.EphemeralPublicKey, envelope.SealedKey, envelope.Nonce),
            local, "manual-transfer:" + context.ClientBatchId, context.BatchIndex, DeviceId).AsSpan().ToArray();
    }

    /// <summary>
    /// Opens a listed incoming item's logical facts with this device's key and remembers its envelope,
    /// so <see cref="DecryptIncomingAsync"/> can open the item's bytes.
    /// </summary>
    public ManualTransferLogical OpenIncomingItem(string transferId, ManualTransferKeyEnvelope envelope)
    {
        var key = OpenItemKey(envelope);
        try
        {
            var sealedBytes = Convert.FromBase64String(envelope.SealedLogical ?? throw new InvalidDataException("No sealed item facts."));
            if (sealedBytes.Length < LogicalNonceSize + LogicalTagSize) throw new InvalidDataException("Sealed item facts too short.");
            var plain = new byte[sealedBytes.Length - LogicalNonceSize - LogicalTagSize];
            using (var aes = new AesGcm(key, LogicalTagSize))
                aes.Decrypt(sealedBytes.AsSpan(0, LogicalNonceSize), sealedBytes.AsSpan(LogicalNonceSize + LogicalTagSize),
                    sealedBytes.AsSpan(LogicalNonceSize, LogicalTagSize), plain, LogicalAssociatedData(envelope.Admission.Context.OperationId));
            var logical = JsonSerializer.Deserialize<ManualTransferLogical>(plain, ManualTransferE2eProtocol.Json)
                ?? throw new InvalidDataException("Empty sealed item facts.");
            _incoming[transferId] = envelope;
            return logical;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>True once <see cref="OpenIncomingItem"/> opened this transfer's envelope.</summary>
    public bool IsIncomingListed(string transferId) => _incoming.ContainsKey(transferId);

    /// <summary>
    /// Writes a listed incoming item's wire bytes to this session's inbox and opens them; returns the
    /// plain file's path (the caller owns it). The wire must be exactly the admitted bytes.
    /// </summary>
    public async Task<string> DecryptIncomingAsync(string transferId, Stream wireBody, CancellationToken ct)
    {
        CheckCurrent(ct);
        if (!_incoming.TryGetValue(transferId, out var envelope)) throw new ManualTransferE2eException("manual_e2e_item_not_listed");
        var inbox = Directory.CreateDirectory(Path.Combine(Root, "inbox")).FullName;
        var wirePath = Path.Combine(inbox, ManualTransferE2eProtocol.Id(transferId) + ".tbe");
        var plainPath = Path.Combine(inbox, ManualTransferE2eProtocol.Id(transferId) + ".part");
        var key = OpenItemKey(envelope);
        try
        {
            await using (var wire = new FileStream(wirePath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
                await wireBody.CopyToAsync(wire, ct);
            var (length, hash) = await ManualTransferOutbox.HashFileAsync(wirePath, ct);
            if (length != envelope.Admission.WireLength || !string.Equals(hash, envelope.Admission.WireHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Incoming item does not match its admission.");
            await ManualTransferOutbox.DecryptAsync(wirePath, plainPath, key, envelope.Admission.Context.OperationId, ct);
            return plainPath;
        }
        catch
        {
            // A payload that does not open leaves nothing behind.
            File.Delete(plainPath);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            File.Delete(wirePath);
        }
    }
}
