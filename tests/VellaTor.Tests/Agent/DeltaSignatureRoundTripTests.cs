using FastRsync.Core;
using FastRsync.Delta;
using FastRsync.Signature;
using VellaTor.Agent;
using Xunit;

namespace VellaTor.Tests.Agent;

public sealed class DeltaSignatureRoundTripTests
{
    [Fact]
    public void SavedSignature_YieldsASmallDeltaThatRebuildsTheNewFile_AndAWrongBaseIsRefused()
    {
        var dir = Directory.CreateTempSubdirectory("delta-rt").FullName;
        try
        {
            var old = new byte[400_000];
            new Random(7).NextBytes(old);
            var changed = old[..1000].Concat(new byte[] { 1, 2, 3 }).Concat(old[1000..250_000]).Concat(old[251_000..]).ToArray();
            changed[300_000] ^= 0xFF;
            string oldPath = Path.Combine(dir, "old.bin"), newPath = Path.Combine(dir, "new.bin"), sigPath = Path.Combine(dir, "sig", "old.sig");
            File.WriteAllBytes(oldPath, old);
            File.WriteAllBytes(newPath, changed);

            DeltaSignatureWriter.Save(oldPath, sigPath);

            // The delta is built with the calls Program.TryCreateUploadDelta makes.
            var delta = new MemoryStream();
            using (var signature = DeltaSignatureWriter.OpenForRead(sigPath))
            using (var newFile = File.OpenRead(newPath))
                new DeltaBuilder().BuildDelta(newFile, new SignatureReader(signature, null),
                    new AggregateCopyOperationsDecorator(new BinaryDeltaWriter(delta, 1024 * 1024)), CancellationToken.None);
            Assert.True(delta.Length < changed.Length / 20, $"delta {delta.Length} bytes");

            // Applied the way Program.TryDownloadDeltaAsync applies it.
            var output = new MemoryStream();
            delta.Position = 0;
            using (var basis = File.OpenRead(oldPath))
                new DeltaApplier().Apply(basis, new BinaryDeltaReader(delta, null), output);
            Assert.Equal(changed, output.ToArray());

            // A basis of the same length with one byte changed is not the one the delta was built against.
            var wrongBase = (byte[])old.Clone();
            wrongBase[123_456] ^= 1;
            delta.Position = 0;
            Assert.ThrowsAny<IOException>(() => new DeltaApplier().Apply(new MemoryStream(wrongBase), new BinaryDeltaReader(delta, null), new MemoryStream()));
        }
        finally { Directory.Delete(dir, true); }
    }
}
