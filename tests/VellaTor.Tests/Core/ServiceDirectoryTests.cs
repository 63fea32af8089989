/*
 * Tests OneShotFolderLock.TryAcquire on a fresh temporary folder that Dispose deletes recursively.
 * A folder with the legacy .vellator service directory is expected to be moved to .pelverel and
 * locked there with agent.lock. A folder with neither directory gets ExitNotBound, no handle and
 * no new directory.
 */
using VellaTor.Agent;
using Xunit;

namespace VellaTor.Tests.Core;

/// <summary>The agent's one-shot folder lock over the Core service-directory rules.</summary>
public sealed class ServiceDirectoryTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("vt-svc-").FullName;
    /// <summary>
    /// Output goes to TextWriter.Null, so these tests check only exit codes, the returned handle
    /// and the directories on disk.
    /// </summary>
    private static readonly OneShotFolderCommand Command = new("invalid", "not bound", "resident", "failed", "summary", "test", "test-fp", "test-proc");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void LegacyServiceDirectoryIsMigratedAndLockedUnderTheCurrentName()
    {
        // Only the legacy layout exists before the call: .vellator/state with no .pelverel beside
        // it.
        Directory.CreateDirectory(Path.Combine(_folder, ".vellator", "state"));

        var code = OneShotFolderLock.TryAcquire(["--folder", _folder], TextWriter.Null, Command, out var held);

        Assert.Equal(OneShotFolderLock.ExitOk, code);
        // The lock file is checked while the handle is held; the handle is disposed at the end of
        // this block, before the test's Dispose removes the folder.
        using (held)
        {
            Assert.Equal(Path.Combine(_folder, ".pelverel"), held!.ServiceRoot);
            Assert.True(File.Exists(Path.Combine(_folder, ".pelverel", "state", "agent.lock")));
        }
        Assert.False(Directory.Exists(Path.Combine(_folder, ".vellator")));
    }

    [Fact]
    public void FolderWithoutServiceDirectoryIsNotBound()
    {
        var code = OneShotFolderLock.TryAcquire(["--folder", _folder], TextWriter.Null, Command, out var held);

        Assert.Equal(OneShotFolderLock.ExitNotBound, code);
        Assert.Null(held);
        Assert.False(Directory.Exists(Path.Combine(_folder, ".pelverel")));
    }
}
