/*
 * Tests E2eLineageBaseStore, which keeps a committed encrypted base for a synced file. A base
 * loads only for the folder id and path it was committed under, and pruning removes it once the
 * live file is deleted. Rebuilding the encrypted wire from the plaintext reproduces the committed
 * bytes only while the local file is unchanged.
 */
using System.Security.Cryptography;
using VellaTor.Agent;
using VellaTor.Core.Crypto;
using Xunit;

namespace VellaTor.Tests.Agent;

public sealed class E2eLineageBaseStoreTests
{
    [Fact]
    public void CommittedBase_LoadsForItsFolderAndPathOnly_AndIsPrunedOnceTheFileIsGone()
    {
        var folder = Directory.CreateTempSubdirectory("lineage-base").FullName;
        try
        {
            var live = Path.Combine(folder, "docs", "a.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(live)!);
            // The text is exactly 20 bytes, matching the plaintext size given to the manifest and
            // to CiphertextLength.
            File.WriteAllText(live, "twenty bytes of text");
            // The wire is random bytes of the right ciphertext length, since the store only has to
            // keep it and return its manifest, not decrypt it. The nonce counts match 16-byte
            // frames: two for 20 bytes here, three for 40 in the next test.
            var wire = RandomNumberGenerator.GetBytes((int)PayloadCipher.CiphertextLength(20, 16));
            var wirePath = Path.Combine(folder, "wire.bin");
            File.WriteAllBytes(wirePath, wire);
            var manifest = new TbeFrameManifest("folder-1", TbeLineage.NewLineageId(), 16, 20, wire.Length,
                Convert.ToHexStringLower(SHA256.HashData(wire)), [RandomNumberGenerator.GetBytes(12), RandomNumberGenerator.GetBytes(12)]);

            E2eLineageBaseStore.Commit(folder, "docs/a.txt", manifest, wirePath);

            var loaded = E2eLineageBaseStore.TryLoad(folder, "folder-1", "docs/a.txt");
            Assert.NotNull(loaded);
            Assert.Equal(manifest.WireSha256, loaded.Manifest.WireSha256);
            Assert.Equal(manifest.FrameNonces[1], loaded.Manifest.FrameNonces[1]);
            Assert.True(File.Exists(loaded.SignaturePath));
            // Another folder id gets nothing for the same path.
            Assert.Null(E2eLineageBaseStore.TryLoad(folder, "folder-2", "docs/a.txt"));

            // Pruning returns the number of bases it removed: none while docs/a.txt exists, one
            // after the file is deleted, and after that the base no longer loads.
            Assert.Equal(0, E2eLineageBaseStore.PruneOrphans(folder));
            File.Delete(live);
            Assert.Equal(1, E2eLineageBaseStore.PruneOrphans(folder));
            Assert.Null(E2eLineageBaseStore.TryLoad(folder, "folder-1", "docs/a.txt"));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void BaseRebuild_ReproducesTheWire_OnlyWhileTheLocalCopyIsUnchanged()
    {
        var folder = Directory.CreateTempSubdirectory("lineage-rebuild").FullName;
        try
        {
            // The folder key is written to the handoff file under the folder's service state
            // directory, since TryReconstructBase is given the folder rather than a key.
            var keyPath = Path.Combine(VellaTor.Core.Paths.SyncPathSafety.ResolveServiceDirectoryPath(folder), "state", FolderKeyHandoff.FileName);
            Directory.CreateDirectory(Path.GetDirectoryName(keyPath)!);
            var key = FolderKey.FromBytes(RandomNumberGenerator.GetBytes(FolderKey.SizeBytes));
            FolderKeyHandoff.WriteToPath(keyPath, key);
            var target = Path.Combine(folder, "doc.bin");
            File.WriteAllBytes(target, RandomNumberGenerator.GetBytes(40));
            byte[][] nonces = [RandomNumberGenerator.GetBytes(12), RandomNumberGenerator.GetBytes(12), RandomNumberGenerator.GetBytes(12)];
            var wireLength = PayloadCipher.CiphertextLength(40, 16);
            var wire = new MemoryStream();
            // The expected wire comes from TbeLineage.TryReconstructWire using the same plaintext,
            // key and nonces. The manifest built next records that output's SHA-256, so a rebuild
            // matches only if it produces exactly these bytes.
            using (var plaintext = File.OpenRead(target))
                TbeLineage.TryReconstructWire(new TbeFrameManifest("folder-1", "lineage", 16, 40, wireLength, new string('0', 64), nonces),
                    plaintext, wire, key.AsSpan(), "folder-1");
            var manifest = new TbeFrameManifest("folder-1", "lineage", 16, 40, wireLength, Convert.ToHexStringLower(SHA256.HashData(wire.ToArray())), nonces);
            var lineageBase = new E2eLineageBaseStore.Base(manifest, Path.Combine(folder, "unused.sig"), "doc.bin");
            var downloads = Directory.CreateDirectory(Path.Combine(folder, "downloads")).FullName;

            // A rebuild from the untouched file returns a path whose bytes equal the expected
            // wire.
            var rebuilt = E2eLineageBaseStore.TryReconstructBase(lineageBase, folder, target, downloads, "one");
            Assert.NotNull(rebuilt);
            Assert.Equal(wire.ToArray(), File.ReadAllBytes(rebuilt));

            // New random content no longer encrypts to the recorded hash, so the rebuild gives
            // null and leaves no file under the name ReconstructedBaseName gives for "two".
            File.WriteAllBytes(target, RandomNumberGenerator.GetBytes(40));
            Assert.Null(E2eLineageBaseStore.TryReconstructBase(lineageBase, folder, target, downloads, "two"));
            Assert.False(File.Exists(Path.Combine(downloads, E2eLineageBaseStore.ReconstructedBaseName("two"))));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
