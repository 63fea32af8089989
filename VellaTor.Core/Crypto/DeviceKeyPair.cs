using System.Security.Cryptography;

namespace VellaTor.Core.Crypto;

/// <summary>
/// A device's end-to-end key agreement pair (ECDH on P-256). The public key travels as base64
/// SubjectPublicKeyInfo, the private key as base64 PKCS#8.
/// </summary>
public sealed class DeviceKeyPair : IDisposable
{
    private readonly ECDiffieHellman _key;

    private DeviceKeyPair(ECDiffieHellman key) => _key = key;

    internal ECDiffieHellman Key => _key;

    public static DeviceKeyPair Generate() => new(ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256));

    public static DeviceKeyPair FromPrivateKeyBase64(string privateKeyBase64)
    {
        var key = ECDiffieHellman.Create();
        try
        {
            key.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyBase64), out _);
            if (key.KeySize != 256) throw new CryptographicException("A device key is a P-256 key.");
            return new DeviceKeyPair(key);
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// <summary>This device's pair from its key store, created and kept there on first use.</summary>
    public static DeviceKeyPair LoadOrCreate(IDeviceKeyPairStore store) => store.GetOrCreateDeviceKeyPair();

    public string ExportPublicKeyBase64() => Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo());

    public string ExportPrivateKeyBase64() => Convert.ToBase64String(_key.ExportPkcs8PrivateKey());

    public void Dispose() => _key.Dispose();
}

/// <summary>Where a device keeps its key pair (the launcher's secure folder-key store).</summary>
public interface IDeviceKeyPairStore
{
    DeviceKeyPair GetOrCreateDeviceKeyPair();
}

/// <summary>A short code both sides of a pairing compare by eye: derived from the joining device's public key.</summary>
public static class PairingFingerprint
{
    /// <summary>Six groups of four digits from SHA-256 of the key, or null when the text is not a P-256 public key.</summary>
    public static string? TryFromPublicKeyBase64(string? publicKeyBase64)
    {
        if (string.IsNullOrWhiteSpace(publicKeyBase64)) return null;
        try
        {
            var spki = Convert.FromBase64String(publicKeyBase64.Trim());
            using var key = ECDiffieHellman.Create();
            key.ImportSubjectPublicKeyInfo(spki, out _);
            if (key.KeySize != 256) return null;
            var hash = SHA256.HashData(spki);
            var groups = new string[6];
            for (var i = 0; i < groups.Length; i++)
                groups[i] = (BitConverter.ToUInt32(hash, i * 4) % 10000).ToString("D4", System.Globalization.CultureInfo.InvariantCulture);
            return string.Join(' ', groups);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null;
        }
    }
}
