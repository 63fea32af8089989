using System.Text.Json;
using VellaTor.Core.Paths;

namespace VellaTor.Agent;

/// <summary>
/// The server partition (relay origin, account, device) this cache was last activated against,
/// in partition-identity.json beside the cache database. The folder-server partition gate
/// compares it with the one this run observes.
/// </summary>
internal sealed partial class LocalStateStore
{
    private string PartitionIdentityPath => Path.Combine(Path.GetDirectoryName(_dbPath) ?? ".", "partition-identity.json");

    /// <summary>The partition recorded for this cache; null when none was recorded or the record is
    /// unreadable.</summary>
    internal FolderPartitionIdentity? ReadCachedPartitionIdentity()
    {
        if (!FolderSessionPathSafety.TryReadTextFile(PartitionIdentityPath, out var json)) return null;
        try
        {
            return JsonSerializer.Deserialize<FolderPartitionIdentity>(json, JsonSerializerOptions.Web);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The account and device pair of the recorded partition.</summary>
    internal (string? UserId, string? DeviceId)? ReadCachedPairIdentity()
        => ReadCachedPartitionIdentity() is { } partition ? (partition.UserId, partition.DeviceId) : null;

    /// <summary>Records the partition this run was admitted under.</summary>
    internal void RememberPartitionIdentity(FolderPartitionIdentity partition)
    {
        if (!FolderSessionPathSafety.TryWriteAtomicFile(PartitionIdentityPath, JsonSerializer.Serialize(partition, JsonSerializerOptions.Web)))
            throw new IOException("Refusing unsafe partition-identity path.");
    }
}
