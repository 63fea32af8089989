/*
 * Signs and checks LAN request tokens, and decides when LAN sync is refused for end-to-end
 * encrypted folders. A token is the uppercase hex HMAC-SHA256 of "method:path:timestamp", keyed by
 * the SHA-256 of the folder id. Each refusal is reported to telemetry at most once per folder and
 * side.
 */
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Agent.Lan;

internal static class LanAuth
{
    /// <summary>
    /// Holds "folderId:side" keys that were already reported. The set only grows, and it also
    /// serves as the lock object.
    /// </summary>
    private static readonly HashSet<string> ReportedRefusals = new(StringComparer.Ordinal);

    public static string ComputeToken(string folderId, string method, string path, long timestamp)
    {
        var key = SHA256.HashData(Encoding.UTF8.GetBytes(folderId));
        var payload = Encoding.UTF8.GetBytes($"{method}:{path}:{timestamp}");
        var hash = HMACSHA256.HashData(key, payload);
        return Convert.ToHexString(hash);
    }

    public static bool ValidateToken(string folderId, string method, string path, string token, long timestamp)
    {
        // A timestamp more than 60 seconds away from now, in either direction, is rejected before
        // any hashing is done.
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - timestamp) > 60) return false;
        byte[] tokenBytes;
        try { tokenBytes = Convert.FromHexString(token); }
        catch (FormatException) { return false; }
        // Comparing decoded bytes means the letter case of the token does not matter.
        // FixedTimeEquals returns false when the lengths differ.
        var expectedBytes = Convert.FromHexString(ComputeToken(folderId, method, path, timestamp));
        return CryptographicOperations.FixedTimeEquals(expectedBytes, tokenBytes);
    }

    public static bool IsRefusedForEncryptedFolder(string folderId, string folderRoot) =>
        E2ePolicyState.IsLatched(folderId, folderRoot) ||
        Core.Crypto.FolderKeyHandoff.TryReadConfigured(folderRoot) is not null;

    public static void ReportEncryptedFolderRefusal(string folderId, string side)
    {
        lock (ReportedRefusals)
        {
            if (!ReportedRefusals.Add(folderId + ":" + side)) return;
        }
        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
            $"[sync][LAN] Legacy LAN {side} refused for end-to-end encrypted folder {folderId}; the relay path is used.",
            "agent-lan", ["lan-refused-e2e-folder-" + side]);
    }
}
