/*
 * Drives DownloadCandidateFinalizer.FinalizeAsync with two staged files aimed at the same target,
 * docs/a.txt. One file's bytes miss the expected hash and one matches. The test checks which file
 * gets installed and what stays in staging.
 */
using System.Security.Cryptography;
using System.Text;
using VellaTor.Agent;
using Xunit;

namespace VellaTor.Tests.Agent;

public sealed class DownloadFinalizationTests
{
    [Fact]
    public async Task StagedDownload_InstallsOnlyWhenItMatchesTheManifest()
    {
        var root = Directory.CreateTempSubdirectory("finalize").FullName;
        var downloads = Directory.CreateDirectory(Path.Combine(root, ".vellator", "downloads")).FullName;
        try
        {
            // The hex SHA-256 of "hello" serves as the expected hash, with 5 as its byte length.
            var hello = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("hello")));
            // The target is captured once before anything is staged, and each candidate reuses
            // that capture, so the staged path is the only difference between them.
            var target = await DownloadTargetCommitGuard.CaptureAsync(root, "docs/a.txt", CancellationToken.None);
            DownloadCandidate Candidate(string staged) => new(
                "id1", staged, Array.Empty<string>(), downloads, Path.Combine(root, "docs", "a.txt"), target, hello, null, null, null,
                hello, 5, null, DownloadPayloadRepresentation.AutoDetect, null);

            // Bytes that do not hash to the manifest are poison: never installed, never resumed.
            var bad = Path.Combine(downloads, "bad.part");
            // "hellp" has the expected length of 5 but a different hash, so only the hash check
            // can reject it.
            await File.WriteAllTextAsync(bad, "hellp");
            var poison = await Assert.ThrowsAsync<DownloadPoisonException>(() => DownloadCandidateFinalizer.FinalizeAsync(Candidate(bad), CancellationToken.None));
            Assert.Equal("content-hash-mismatch", poison.Reason);
            // A rejection deletes the staged bytes and creates no target file.
            Assert.False(File.Exists(bad));
            Assert.False(File.Exists(Path.Combine(root, "docs", "a.txt")));

            var good = Path.Combine(downloads, "good.part");
            await File.WriteAllTextAsync(good, "hello");
            // The matching file ends up at docs/a.txt and no longer exists at its staged path.
            await DownloadCandidateFinalizer.FinalizeAsync(Candidate(good), CancellationToken.None);
            Assert.Equal("hello", await File.ReadAllTextAsync(Path.Combine(root, "docs", "a.txt")));
            Assert.False(File.Exists(good));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
