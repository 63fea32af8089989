namespace VellaTor.Agent;

internal sealed partial class LocalStateStore
{
    /// <summary>
    /// The preserved-local resolver's write. The state row keeps no peer artifact of its own, so
    /// the artifact fields it clears (always null there) have nothing to write.
    /// </summary>
    void IPreservedLocalStateStore.Upsert(
        string relativePath,
        int version,
        string? lastSyncedHash,
        long? sizeBytes,
        long? lastWriteTicks,
        bool preservedLocal,
        string? peerArtifactPath,
        long? peerArtifactSize)
        => Upsert(relativePath, version, lastSyncedHash, sizeBytes, lastWriteTicks, preservedLocal);
}
