/*
 * Checks that the object-store sweep deletes an unreferenced entry that is a symbolic link without
 * following it, so the file it points at survives, while a referenced object is kept.
 */
using VellaTor.Agent;
using Xunit;

namespace VellaTor.Tests.Engine;

public class ObjectStoreGcTests
{
    [Fact]
    public void Sweep_RemovesAnUnreferencedLinkedObjectButNeverItsTarget()
    {
        var root = Directory.CreateTempSubdirectory("object-gc-").FullName;
        try
        {
            var objects = Directory.CreateDirectory(Path.Combine(root, "objects", "ab")).FullName;
            var outside = Path.Combine(root, "user-file.txt");
            File.WriteAllText(outside, "keep me");
            var linked = Path.Combine(objects, new string('a', 64));
            File.CreateSymbolicLink(linked, outside);
            var live = Path.Combine(objects, new string('b', 64));
            File.WriteAllText(live, "live");

            // The live set names the second object in upper case, yet that object survives, so
            // names match regardless of case.
            var result = ObjectStoreGc.Sweep(Path.Combine(root, "objects"),
                new HashSet<string>([new string('B', 64)]), DateTimeOffset.UtcNow.AddDays(1), TimeSpan.Zero);

            Assert.Equal(1, result.Swept);
            // Passes only when neither the file nor a dangling link remains at that path.
            Assert.False(File.Exists(linked) || new FileInfo(linked).LinkTarget is not null);
            Assert.Equal("keep me", File.ReadAllText(outside));
            Assert.True(File.Exists(live));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
