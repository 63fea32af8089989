using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Activation of a prepared own-key custody generation on macOS.</summary>
internal static partial class MacOwnKeyActivation
{
    /// <summary>Lower-case hex SHA-256 of the text's UTF-8 bytes: what approvals and custody carriers compare.</summary>
    internal static string Digest(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
