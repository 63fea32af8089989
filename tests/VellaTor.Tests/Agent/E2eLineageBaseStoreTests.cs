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
            File.WriteAllText(live, "twenty bytes of text");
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
            Assert.Null(E2eLineageBaseStore.TryLoad(folder, "folder-2", "docs/a.txt"));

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
}
