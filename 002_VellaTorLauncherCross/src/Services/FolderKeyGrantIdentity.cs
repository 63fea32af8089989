using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>How a folder- or account-key grant names the public key it was sealed to.</summary>
internal static class FolderKeyGrantIdentity
{
    /// <summary>Hex SHA-256 of the decoded base64 public key (of the text itself when it is not base64), as the relay computes it.</summary>
    internal static string FingerprintPublicKey(string publicKeyBase64)
    {
        var bytes = new byte[publicKeyBase64.Length];
        return Convert.ToHexString(SHA256.HashData(
            Convert.TryFromBase64String(publicKeyBase64, bytes, out var written)
                ? bytes.AsSpan(0, written)
                : Encoding.UTF8.GetBytes(publicKeyBase64)));
    }

    /// <summary>Both present and equal, ignoring hex case.</summary>
    internal static bool FingerprintsMatch(string? left, string? right) =>
        !string.IsNullOrWhiteSpace(left) && !string.IsNullOrWhiteSpace(right)
        && string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
}
