/*
 * Follows one file through the agent's content-addressed object store. It is staged under its
 * SHA-256 hex name, the displaced version is captured into local trash from that object, and the
 * object GC keeps or sweeps it by reference and age.
 */
extern alias agent;

using System.Security.Cryptography;
using System.Text;
using VellaTor.Agent;
using VellaTor.Core.Paths;
using VellaTor.Core.Trash;
using Xunit;
using AgentProgram = agent::Program;

namespace VellaTor.Tests.Agent;

public sealed class ObjectStoreLayoutTests
{
    [Fact]
    public async Task Staged_object_is_found_by_the_overwrite_capture_and_swept_by_the_gc_once_unreferenced()
    {
        var root = Directory.CreateTempSubdirectory("object-layout").FullName;
        try
        {
            var service = SyncPathSafety.ResolveServiceDirectoryPath(root);
            var objects = Path.Combine(service, "objects");
            var file = Path.Combine(root, "plan.txt");
            await File.WriteAllTextAsync(file, "plan v1");
            // Convert.ToHexString yields uppercase hex, and that exact string is the name the
            // staged object carries.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("plan v1")));

            var staged = await AgentProgram.StageObjectAsync(file, hash, objects);

            // The one layout: objects/ab/12/<hash>.ext, which the capture of a displaced version reads ...
            Assert.Equal(Path.Combine(objects, hash[..2], hash[2..4], hash + ".txt"), staged);
            var trash = new LocalTrashStore(Path.Combine(service, "trash"));
            // The old entry names the staged hash as its synced content, which the capture looks
            // up in the object store.
            var captured = await LocalOverwriteCapture.CaptureDisplacedAsync(trash, objects, "plan.txt", new LocalStateEntry("plan.txt", 1, hash), "NEWHASH", CancellationToken.None, null);
            Assert.NotNull(captured);
            // ... and the object GC parses: kept while referenced, swept once not (past its grace).
            Assert.Equal(1, ObjectStoreGc.Sweep(objects, new HashSet<string> { hash }, DateTimeOffset.UtcNow, TimeSpan.Zero).KeptLive);
            // With no references left and a clock two days on, the object is past the one-day
            // grace, so it is swept and its file removed.
            Assert.Equal(1, ObjectStoreGc.Sweep(objects, new HashSet<string>(), DateTimeOffset.UtcNow.AddDays(2), TimeSpan.FromDays(1)).Swept);
            Assert.False(File.Exists(staged));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
