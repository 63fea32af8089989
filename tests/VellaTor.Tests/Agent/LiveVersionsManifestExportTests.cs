using VellaTor.Agent;
using VellaTor.Core.Paths;
using Xunit;

namespace VellaTor.Tests.Agent;

public sealed class LiveVersionsManifestExportTests
{
    [Fact]
    public void Export_AnswersUsageNotBoundHeldAndOkWithSysexitsCodes_AndTakesTheLastFolderFlag()
    {
        var root = Directory.CreateTempSubdirectory("export").FullName;
        try
        {
            var output = new StringWriter();
            Assert.Equal(64, LiveVersionsManifestExport.Run(["--export-live-versions-manifest", "--folder", Path.Combine(root, "missing")], output));
            Assert.Equal(64, LiveVersionsManifestExport.Run(["--export-live-versions-manifest", "--folder"], output));
            Assert.Equal(66, LiveVersionsManifestExport.Run(["--export-live-versions-manifest", "--folder", root], output));

            var serviceRoot = SyncPathSafety.ResolveServiceDirectoryPath(root);
            Directory.CreateDirectory(Path.Combine(serviceRoot, "state"));
            string[] args = ["--export-live-versions-manifest", "--folder", Path.Combine(root, "missing"), "--folder", root];
            Assert.True(LiveVersionsManifestExport.IsExportInvocation(args));

            // A running folder agent holds the instance lock; the one-shot stands back.
            var resident = new OneShotFolderCommand("usage", "unbound", "resident", "failed", "export failed", "agent", "f", "export");
            Assert.Equal(0, OneShotFolderLock.TryAcquire(args, TextWriter.Null, resident, out var held));
            using (held)
                Assert.Equal(75, LiveVersionsManifestExport.Run(args, output));

            Assert.Equal(0, LiveVersionsManifestExport.Run(args, output));
            Assert.True(File.Exists(Path.Combine(serviceRoot, LiveVersionsManifest.ManifestFileName)));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
