using System.Security.Cryptography;
using System.Text.Json;

namespace VellaTor.Core.Transfers;

/// <summary>
/// What one encrypted manual-transfer item is bound to: its batch slot, file name and the sender
/// and receiver key roots (hash and epoch) it was sealed between. <see cref="ExpiresAt"/> is Unix seconds.
/// </summary>
public sealed record ManualTransferAdmissionContext(
    string ClientBatchId,
    int BatchIndex,
    int BatchCount,
    string OperationId,
    string FileName,
    string? SelectionIdentity,
    string? SenderKeyHash,
    string? ReceiverKeyHash,
    long? SenderEpoch,
    long? ReceiverEpoch,
    long? RelationshipPermissionGeneration,
    long ExpiresAt);

/// <summary>The admission of one encrypted wire payload: its binding and the exact bytes (length, SHA-256 hex) the relay may accept.</summary>
public sealed record ManualTransferAdmission(ManualTransferAdmissionContext Context, long WireLength, string WireHash)
{
    /// <summary>SHA-256 (lower hex) of the admission's JSON, the identity journals and relays compare.</summary>
    public string Digest() => ManualTransferE2eProtocol.Hex(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(this, ManualTransferE2eProtocol.Json)));
}

/// <summary>
/// The key envelope sent with an encrypted manual-transfer item: the admission and the content key
/// sealed to the receiving device (ephemeral key, ciphertext, nonce; base64), and the item's logical
/// facts (length, hash, note) sealed under the content key, which only the receiving device opens.
/// </summary>
public sealed record ManualTransferKeyEnvelope(
    ManualTransferAdmission Admission,
    string? EphemeralPublicKey = null,
    string? SealedKey = null,
    string? Nonce = null,
    string? ReceiverDeviceId = null,
    string? SealedLogical = null);
