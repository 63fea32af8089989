namespace VellaTor.Agent;

/// <summary>The part of the local state store the preserved-local resolver reads and writes.</summary>
internal interface IPreservedLocalStateStore
{
    LocalStateEntry? Get(string relativePath);

    void Upsert(
        string relativePath,
        int version,
        string? lastSyncedHash,
        long? sizeBytes,
        long? lastWriteTicks,
        bool preservedLocal,
        string? peerArtifactPath,
        long? peerArtifactSize);
}
