using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VellaTor.Core.Crypto;

namespace VellaTor.Core.Transfers;

/// <summary>What the creator of a share link keeps of it: the full link (with its key fragment), the file name and plain size.</summary>
public sealed record ShareLinkOwnerContent(string Url, string? OriginalFileName, long? PlainSizeBytes);

/// <summary>
/// The owner copy the relay keeps for a link: the content sealed with the account key. The header
/// fields are bound into the seal, so none can be changed without the copy failing to open.
/// </summary>
public sealed record ShareLinkOwnerCopy(int Version, int KeyVersion, string AccountId, string LinkId, string NonceBase64, string CiphertextBase64);

/// <summary>Seals and opens share link owner copies, and places a link's address on a relay base.</summary>
public static class ShareLinkOwnerCopyProtocol
{
    public const int Version = 1;
    private static readonly byte[] KeyInfo = Encoding.UTF8.GetBytes("vellator-sharelink-owner-copy-v1");

    /// <summary>The link token of a share link address (".../s/{token}"), null for any other address.</summary>
    public static string? TokenOf(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            return null;
        var segments = uri.AbsolutePath.Trim('/').Split('/');
        return segments.Length == 2 && segments[0] == "s" && segments[1].Length > 0 ? segments[1] : null;
    }

    /// <summary>The same link on another base, its key fragment kept; null when the address is not a share link.</summary>
    public static string? Rebase(string? url, string baseUrl)
    {
        var token = TokenOf(url);
        if (token is null || !Uri.TryCreate(baseUrl, UriKind.Absolute, out _))
            return null;
        var fragment = new Uri(url!).Fragment;
        return baseUrl.TrimEnd('/') + "/s/" + token + fragment;
    }

    /// <summary>The address the relay advertised for the link, on this relay; null when it is no share link or carries a key fragment.</summary>
    public static string? AdvertisedUrl(string? expectedUrl, string serverUrl)
    {
        if (expectedUrl is null || expectedUrl.Contains('#'))
            return null;
        return Rebase(expectedUrl, serverUrl);
    }

    public static ShareLinkOwnerCopy Seal(ShareLinkOwnerContent content, AccountKey key, int keyVersion, string accountId, string linkId, string serverUrl)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(linkId);
        if (keyVersion <= 0) throw new ArgumentOutOfRangeException(nameof(keyVersion));
        if (Rebase(content.Url, serverUrl) is null) throw new ArgumentException("The owner copy must hold a share link address.", nameof(content));
        var plain = JsonSerializer.SerializeToUtf8Bytes(content);
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var cipher = new byte[plain.Length + AesGcm.TagByteSizes.MaxSize];
        using (var aes = new AesGcm(DeriveKey(key), AesGcm.TagByteSizes.MaxSize))
            aes.Encrypt(nonce, plain, cipher.AsSpan(0, plain.Length), cipher.AsSpan(plain.Length), Aad(Version, keyVersion, accountId, linkId));
        CryptographicOperations.ZeroMemory(plain);
        return new ShareLinkOwnerCopy(Version, keyVersion, accountId, linkId, Convert.ToBase64String(nonce), Convert.ToBase64String(cipher));
    }

    /// <summary>Opens a copy; a changed header, another key or a damaged body throws CryptographicException.</summary>
    public static ShareLinkOwnerContent Open(ShareLinkOwnerCopy copy, AccountKey key)
    {
        if (copy.Version != Version) throw new CryptographicException("Unknown owner copy version.");
        var nonce = Convert.FromBase64String(copy.NonceBase64);
        var cipher = Convert.FromBase64String(copy.CiphertextBase64);
        if (cipher.Length < AesGcm.TagByteSizes.MaxSize) throw new CryptographicException("Owner copy is truncated.");
        var plain = new byte[cipher.Length - AesGcm.TagByteSizes.MaxSize];
        try
        {
            using (var aes = new AesGcm(DeriveKey(key), AesGcm.TagByteSizes.MaxSize))
                aes.Decrypt(nonce, cipher.AsSpan(0, plain.Length), cipher.AsSpan(plain.Length), plain,
                    Aad(copy.Version, copy.KeyVersion, copy.AccountId, copy.LinkId));
            return JsonSerializer.Deserialize<ShareLinkOwnerContent>(plain) is { Url.Length: > 0 } content
                ? content
                : throw new CryptographicException("Owner copy holds no link.");
        }
        catch (JsonException ex)
        {
            throw new CryptographicException("Owner copy is not readable.", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    private static byte[] DeriveKey(AccountKey key) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, key.AsSpan().ToArray(), 32, salt: null, info: KeyInfo);

    private static byte[] Aad(int version, int keyVersion, string accountId, string linkId) =>
        Encoding.UTF8.GetBytes($"{version}|{keyVersion}|{accountId}|{linkId}");
}
