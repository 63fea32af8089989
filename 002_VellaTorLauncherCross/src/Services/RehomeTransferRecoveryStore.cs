using System.Text.Json;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

public sealed record RehomedIdentity(string? UserId, string DeviceId, DateTimeOffset LeftAtUtc);

/// <summary>
/// The account user and device identities this install left through a re-home, kept on disk so
/// transfers still held under the old identity can be recovered after the new one is minted.
/// </summary>
public static class RehomeTransferRecoveryStore
{
    private static readonly object Gate = new();

    private static string StorePath => LauncherRuntimeOptions.GetVellaTorPath("rehome-transfer-recovery.json");

    public static void Remember(string? userId, string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return;
        lock (Gate)
        {
            var all = Load().Where(r => !string.Equals(r.DeviceId, deviceId, StringComparison.Ordinal)).ToList();
            all.Add(new RehomedIdentity(userId, deviceId, DateTimeOffset.UtcNow));
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
                var temp = StorePath + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(all));
                File.Move(temp, StorePath, overwrite: true);
            }
            catch (Exception ex)
            {
                DiagLog.Warn("JOIN", "could not remember the re-homed identity (" + ex.GetType().Name + ")");
            }
        }
    }

    /// <summary>Every identity left through a re-home; an unreadable file reads as none.</summary>
    public static IReadOnlyList<RehomedIdentity> Load()
    {
        try
        {
            return File.Exists(StorePath)
                ? JsonSerializer.Deserialize<List<RehomedIdentity>>(File.ReadAllText(StorePath)) ?? new()
                : new List<RehomedIdentity>();
        }
        catch (Exception)
        {
            return new List<RehomedIdentity>();
        }
    }
}
