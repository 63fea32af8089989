/*
 * Runs the agent's delta path end to end. A signature saved for the old file yields a small upload
 * delta for the changed bytes. The download side gets that delta from a fake HTTP handler and
 * rebuilds the new file over the local base. A base that differs by one byte is refused with
 * FastRsync's BasisMismatchException, and both that file and the downloads folder are left
 * untouched. The extern alias lets the test name the agent assembly's Program type as
 * AgentProgram.
 */
extern alias agent;

using System.Net;
using System.Security.Cryptography;
using VellaTor.Agent;
using Xunit;
using AgentProgram = agent::Program;

namespace VellaTor.Tests.Agent;

public sealed class DeltaSignatureRoundTripTests
{
    [Fact]
    public async Task UploadDelta_IsSmall_AndTheDownloadSideRebuildsTheNewFile_ButRefusesAWrongBase()
    {
        var root = Directory.CreateTempSubdirectory("delta-rt").FullName;
        var service = Path.Combine(root, ".vellator");
        var downloads = Directory.CreateDirectory(Path.Combine(service, "downloads")).FullName;
        try
        {
            // Seed 7 makes the old content the same on every run.
            var old = new byte[400_000];
            new Random(7).NextBytes(old);
            // The changed copy inserts three bytes at offset 1000, drops old bytes 250,000 to
            // 251,000, and flips the byte at 300,000 of the new array. That gives 1000 + 3 +
            // 249,000 + 149,000 = 399,003 bytes, most of which still line up with blocks of the
            // old file.
            var changed = old[..1000].Concat(new byte[] { 1, 2, 3 }).Concat(old[1000..250_000]).Concat(old[251_000..]).ToArray();
            changed[300_000] ^= 0xFF;
            string target = Path.Combine(root, "doc.bin"), signatures = Path.Combine(service, "signatures");
            File.WriteAllBytes(target, old);
            DeltaSignatureWriter.Save(target, AgentProgram.GetSignatureFilePath(signatures, "doc.bin"));

            // Upload side: the delta of the changed bytes against the saved signature.
            var built = AgentProgram.TryCreateUploadDelta(signatures, "doc.bin", target, service, changed.Length, () => new MemoryStream(changed), CancellationToken.None);
            Assert.NotNull(built);
            var (deltaPath, deltaSize, deltaHash) = built.Value;
            // A twentieth of 399,003 is 19,950 bytes, so these three local edits must cost far
            // less than resending the whole file.
            Assert.True(deltaSize < changed.Length / 20, $"delta {deltaSize} bytes");
            var delta = File.ReadAllBytes(deltaPath);
            // The delta is held in memory and its file removed, so the download side sees only the
            // bytes the handler returns.
            File.Delete(deltaPath);

            // Download side: the relay answers the base-hash request with that delta.
            using var http = new HttpClient(new DeltaRelay(delta, deltaHash));
            var newHash = Convert.ToHexString(SHA256.HashData(changed));
            // Both calls expect the new file's hash and length and name the old file's hash as the
            // base. Requests go to the handler, not over the network, so the loopback URL is never
            // reached.
            Task<bool> Apply(string id, string path) => AgentProgram.TryDownloadDeltaAsync(
                http, "http://127.0.0.1:1", id, path, downloads, newHash, changed.Length, Convert.ToHexString(SHA256.HashData(old)),
                path, 0, TimeSpan.Zero, CancellationToken.None, expectedLogicalSizeBytes: changed.Length);

            Assert.True(await Apply("id1", target));
            Assert.Equal(changed, File.ReadAllBytes(target));

            // A local base one byte off is not the one the delta was built against: refused, nothing installed or left staged.
            var wrongBase = (byte[])old.Clone();
            wrongBase[123_456] ^= 1;
            var other = Path.Combine(root, "other.bin");
            File.WriteAllBytes(other, wrongBase);
            await Assert.ThrowsAsync<FastRsync.Patcher.BasisMismatchException>(() => Apply("id2", other));
            Assert.Equal(wrongBase, File.ReadAllBytes(other));
            Assert.Empty(Directory.GetFiles(downloads));
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// Answers every request with the delta and its transfer headers. The status is 200 only when
    /// the request carries X-Delta-Base-Hash and 400 otherwise, so a download that leaves out the
    /// base hash fails.
    /// </summary>
    private sealed class DeltaRelay(byte[] delta, string deltaHash) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = new HttpResponseMessage(request.Headers.Contains("X-Delta-Base-Hash") ? HttpStatusCode.OK : HttpStatusCode.BadRequest)
            {
                Content = new ByteArrayContent(delta),
            };
            response.Headers.Add("X-Transfer-Type", "delta");
            response.Headers.Add("X-Delta-Wire-Size", delta.Length.ToString());
            response.Headers.Add("X-Delta-Wire-Content-Hash", deltaHash);
            return Task.FromResult(response);
        }
    }
}
