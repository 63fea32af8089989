using System.Text.Json;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>What the daemon does with the store at the edges of its run: the known-hash rows
/// deferred at startup, and the manifest round flushed at shutdown.</summary>
internal sealed partial class LocalStateStore
{
    public const string ManifestRoundFileName = "manifest-round.json";

    /// <summary>The in-memory known-hash map starts empty: the stored synced hashes are only
    /// counted (and reported as deferred) until the relay handshake.</summary>
    internal void SeedEmptyKnownHashes() => global::Program.LogDeferredKnownHashes(this);

    /// <summary>
    /// Writes the folder digest of the synced rows this run ends with (files, bytes and the
    /// SHA-256 fingerprint two devices compare) beside the cache database: the record of what
    /// this run settled. A removed folder gets none (its state directory is not made again).
    /// </summary>
    internal Task FlushManifestRoundStateAsync() => Task.Run(() =>
    {
        var manifest = ConvergenceManifest.Build(ListAll(), _ => false, _ => null);
        var digest = FolderDigest.Compute(manifest);
        FolderSessionPathSafety.TryWriteAtomicFileExistingParent(
            Path.Combine(Path.GetDirectoryName(_dbPath) ?? ".", ManifestRoundFileName),
            JsonSerializer.Serialize(new { digest.Digest, digest.Files, digest.Bytes, flushedAtUtc = DateTimeOffset.UtcNow }, JsonSerializerOptions.Web));
    });
}
