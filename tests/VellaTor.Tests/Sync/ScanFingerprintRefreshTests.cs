/*
 * Checks that RefreshFingerprint rewrites a stale stored stat from the file on disk, after which
 * ScanFingerprint reports the file unchanged. It also checks that an edit keeping the same size
 * and write time is still caught, because the content sample differs.
 */
using System.Security.Cryptography;
using VellaTor.Agent;
using VellaTor.Core.Sync;
using Xunit;

namespace VellaTor.Tests.Sync;

public class ScanFingerprintRefreshTests
{
    [Fact]
    public void RefreshedFingerprint_TrustsTheFileUntilASameSizeSameTimeEdit()
    {
        string root = Path.Combine(Path.GetTempPath(), "fp-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            string file = Path.Combine(root, "a.txt");
            File.WriteAllText(file, "hello world");
            string hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));
            using (var store = new LocalStateStore(Path.Combine(root, "state.db")))
            {
                // The committed stat is stale (a quarantine mark touched the file), the content is not.
                store.Upsert("a.txt", 3, hash, 11, 1);
                // The refresh must succeed when the given hash matches the file's content.
                Assert.True(InboundQuarantineMarker.RefreshFingerprint(store, root, "a.txt", hash));

                var state = store.Get("a.txt")!;
                var info = new FileInfo(file);
                // Compares the refreshed stored size, ticks and sample with the file's current
                // values.
                Assert.True(ScanFingerprint.Unchanged(state.SizeBytes, state.LastWriteTicks, state.ContentSample,
                    info.Length, info.LastWriteTimeUtc.Ticks, ScanFingerprint.TryComputeSample(file, info.Length)));

                // Same size, same write time, different bytes: only the sample tells.
                File.WriteAllText(file, "hello WORLD");
                // Restores the earlier write time, so size and time both match the stored entry.
                File.SetLastWriteTimeUtc(file, info.LastWriteTimeUtc);
                Assert.False(ScanFingerprint.Unchanged(state.SizeBytes, state.LastWriteTicks, state.ContentSample,
                    info.Length, info.LastWriteTimeUtc.Ticks, ScanFingerprint.TryComputeSample(file, info.Length)));
            }
        }
        finally
        {
            // Clears SQLite's pooled connections so state.db is released before the folder is
            // deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(root, true);
        }
    }
}
