/*
 * Runs the live-versions manifest export as a one-shot command on temporary folders. The first
 * test checks its exit codes for bad arguments, an unbound folder, a held instance lock and
 * success. The second checks that daemon state kept in the folder's service directory is read by
 * both the export and the agent's signature hash lookup.
 */
extern alias agent;

using Microsoft.Data.Sqlite;
using VellaTor.Agent;
using VellaTor.Core.Paths;
using Xunit;
using AgentProgram = agent::Program;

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
            // A folder that does not exist and a --folder flag with no value both end in 64, the
            // sysexits usage code.
            Assert.Equal(64, LiveVersionsManifestExport.Run(["--export-live-versions-manifest", "--folder", Path.Combine(root, "missing")], output));
            Assert.Equal(64, LiveVersionsManifestExport.Run(["--export-live-versions-manifest", "--folder"], output));
            // An existing folder whose service directory has no state directory yet gets 66
            // instead.
            Assert.Equal(66, LiveVersionsManifestExport.Run(["--export-live-versions-manifest", "--folder", root], output));

            var serviceRoot = SyncPathSafety.ResolveServiceDirectoryPath(root);
            Directory.CreateDirectory(Path.Combine(serviceRoot, "state"));
            // The missing path comes first and the real folder last, so the success below shows
            // that the last --folder flag is the one taken.
            string[] args = ["--export-live-versions-manifest", "--folder", Path.Combine(root, "missing"), "--folder", root];
            Assert.True(LiveVersionsManifestExport.IsExportInvocation(args));

            // A running folder agent holds the instance lock; the one-shot stands back.
            var resident = new OneShotFolderCommand("usage", "unbound", "resident", "failed", "export failed", "agent", "f", "export");
            // Taking the lock returns 0 and hands back a disposable holder. While it is held the
            // export answers 75; once it is disposed, the same arguments export and write the
            // manifest into the service directory.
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

    [Fact]
    public void DaemonState_IsKeptInTheFolder_AcrossInstanceIds_WhereTheExportAndTheSignatureLookupRead()
    {
        var root = Directory.CreateTempSubdirectory("export-state").FullName;
        try
        {
            var first = new SyncProfile(root, "http://127.0.0.1:1", AgentStateChannelSelector.Create("run-1", []));
            // Two different instance ids resolve to the same cache path, so state written by one
            // run is found by the next.
            Assert.Equal(first.DefaultCachePath, new SyncProfile(root, "http://127.0.0.1:1", AgentStateChannelSelector.Create("run-2", [])).DefaultCachePath);
            var database = DiagnosticsCacheDatabaseFileReaderMode.ConfigureInspectableOpenCache(first.DefaultCachePath);
            using (var store = new LocalStateStore(database, first.DefaultCachePath))
                store.Upsert("docs/a.txt", 2, "hash-a", sizeBytes: 3, lastWriteTicks: 1);
            // Drops pooled SQLite connections so the database file is not still held open when the
            // export reads it and the directory is deleted.
            SqliteConnection.ClearAllPools();

            Assert.Equal(0, LiveVersionsManifestExport.Run(["--export-live-versions-manifest", "--folder", root], TextWriter.Null));
            var manifest = File.ReadAllText(Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(root), LiveVersionsManifest.ManifestFileName));
            Assert.Contains("docs/a.txt", manifest);

            var signatures = DeltaSignatureWriter.FolderSignaturesRoot(root);
            var signature = AgentProgram.GetSignatureFilePath(signatures, "docs/a.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(signature)!);
            File.WriteAllText(signature, "sig");
            // The file holds the text sig, yet the lookup returns the hash stored for the path, so
            // it reads the same folder-kept state database.
            Assert.Equal("hash-a", AgentProgram.TryGetSignatureHash(signatures, "docs/a.txt"));
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(root, recursive: true);
        }
    }
}
