using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.RemoteAccess;

/// <summary>
/// The initiator's request for one managed Remote Desktop session, bound by key agreement. The
/// target derives the same session keys from its device key, <see cref="InitiatorPublicKeyBase64"/>
/// and <see cref="Nonce"/>; a different key on either side yields keys that fail the first frame.
/// </summary>
public sealed record RemoteDesktopOffer(
    string OfferId,
    int ProtocolVersion,
    string AccountId,
    string InitiatorDeviceId,
    string TargetDeviceId,
    string BackendProfileId,
    string InitiatorPublicKeyBase64,
    string Nonce,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// One session's frame keys, one AES-GCM key per direction. A frame is an 8-byte big-endian
/// sequence number, the ciphertext and a 16-byte tag; sequence numbers start at 0 and must arrive
/// in order, so a dropped, replayed or reordered frame fails authentication.
/// </summary>
public sealed class RemoteDesktopSessionKeys : IDisposable
{
    private const int SequenceBytes = 8;
    private const int TagBytes = 16;
    private readonly AesGcm _send;
    private readonly AesGcm _receive;
    private ulong _nextSend;
    private ulong _nextReceive;

    internal RemoteDesktopSessionKeys(byte[] sendKey, byte[] receiveKey)
    {
        _send = new AesGcm(sendKey, TagBytes);
        _receive = new AesGcm(receiveKey, TagBytes);
        CryptographicOperations.ZeroMemory(sendKey);
        CryptographicOperations.ZeroMemory(receiveKey);
    }

    public byte[] Seal(ReadOnlySpan<byte> plaintext)
    {
        var frame = new byte[SequenceBytes + plaintext.Length + TagBytes];
        var sequence = _nextSend++;
        BinaryPrimitives.WriteUInt64BigEndian(frame, sequence);
        _send.Encrypt(Nonce(sequence), plaintext, frame.AsSpan(SequenceBytes, plaintext.Length),
            frame.AsSpan(SequenceBytes + plaintext.Length), frame.AsSpan(0, SequenceBytes));
        return frame;
    }

    /// <exception cref="CryptographicException">The frame is out of order or fails authentication.</exception>
    public byte[] Open(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < SequenceBytes + TagBytes)
            throw new CryptographicException("Remote Desktop frame is truncated.");
        var sequence = BinaryPrimitives.ReadUInt64BigEndian(frame);
        if (sequence != _nextReceive)
            throw new CryptographicException("Remote Desktop frame is out of sequence.");
        var plaintext = new byte[frame.Length - SequenceBytes - TagBytes];
        _receive.Decrypt(Nonce(sequence), frame.Slice(SequenceBytes, plaintext.Length),
            frame[^TagBytes..], plaintext, frame[..SequenceBytes]);
        _nextReceive++;
        return plaintext;
    }

    public void Dispose()
    {
        _send.Dispose();
        _receive.Dispose();
    }

    private static byte[] Nonce(ulong sequence)
    {
        var nonce = new byte[12];
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), sequence);
        return nonce;
    }
}

/// <summary>An offer and the initiator's keys for it; disposing releases the keys.</summary>
public sealed class RemoteDesktopMintedOffer(RemoteDesktopOffer offer, RemoteDesktopSessionKeys keys) : IDisposable
{
    public RemoteDesktopOffer Offer { get; } = offer;
    public RemoteDesktopSessionKeys Keys { get; } = keys;

    public void Dispose() => Keys.Dispose();
}

/// <summary>
/// Mints session offers: ECDH between the initiator's device key and the target's published key,
/// HKDF-SHA256 salted with a fresh nonce and bound to every offer field, split into one key per
/// direction.
/// </summary>
public static class RemoteDesktopSessionNegotiation
{
    public static readonly TimeSpan OfferLifetime = TimeSpan.FromMinutes(2);

    public static RemoteDesktopMintedOffer Mint(
        string accountId, string initiatorDeviceId, DeviceKeyPair keyPair, string targetDeviceId,
        string targetPublicKeyBase64, string backendProfileId, DateTimeOffset nowUtc)
    {
        var offer = new RemoteDesktopOffer(
            Guid.NewGuid().ToString("N"),
            RemoteDesktopProtocol.CurrentVersion,
            accountId,
            initiatorDeviceId,
            targetDeviceId,
            backendProfileId,
            keyPair.ExportPublicKeyBase64(),
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            nowUtc,
            nowUtc + OfferLifetime);
        var (initiatorToTarget, targetToInitiator) = DeriveKeys(offer, keyPair, targetPublicKeyBase64);
        return new RemoteDesktopMintedOffer(offer, new RemoteDesktopSessionKeys(initiatorToTarget, targetToInitiator));
    }

    /// <summary>
    /// The target's half: checks the offer is for this device, on this protocol and unexpired, and
    /// derives the same keys with the directions swapped.
    /// </summary>
    /// <exception cref="CryptographicException">The offer may not be accepted.</exception>
    public static RemoteDesktopSessionKeys Accept(
        RemoteDesktopOffer offer, DeviceKeyPair targetKeyPair, string targetDeviceId, DateTimeOffset nowUtc)
    {
        if (!RemoteDesktopProtocol.IsProtocolVersionSupported(offer.ProtocolVersion)
            || !string.Equals(offer.TargetDeviceId, targetDeviceId, StringComparison.Ordinal)
            || nowUtc < offer.IssuedAtUtc - TimeSpan.FromMinutes(1) || nowUtc > offer.ExpiresAtUtc)
            throw new CryptographicException("Remote Desktop offer is not valid for this device now.");
        var (initiatorToTarget, targetToInitiator) = DeriveKeys(offer, targetKeyPair, offer.InitiatorPublicKeyBase64);
        return new RemoteDesktopSessionKeys(targetToInitiator, initiatorToTarget);
    }

    private static (byte[] InitiatorToTarget, byte[] TargetToInitiator) DeriveKeys(
        RemoteDesktopOffer offer, DeviceKeyPair own, string peerPublicKeyBase64)
    {
        using var peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(Convert.FromBase64String(peerPublicKeyBase64), out _);
        var shared = own.Key.DeriveRawSecretAgreement(peer.PublicKey);
        try
        {
            var info = Encoding.UTF8.GetBytes(string.Join('\n',
                "remote-desktop/v" + offer.ProtocolVersion, offer.OfferId, offer.AccountId, offer.InitiatorDeviceId,
                offer.TargetDeviceId, offer.BackendProfileId, offer.ExpiresAtUtc.ToUnixTimeSeconds()));
            var material = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 64, Convert.FromBase64String(offer.Nonce), info);
            return (material[..32], material[32..]);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(shared);
        }
    }
}
