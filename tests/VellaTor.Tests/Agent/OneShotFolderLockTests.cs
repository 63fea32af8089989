using VellaTor.Agent;
using VellaTor.Core.Paths;
using Xunit;

namespace VellaTor.Tests.Agent;

public sealed class OneShotFolderLockTests
{
    private static readonly OneShotFolderCommand Command = new(
        InvalidFolderMessage: "usage",
        NotBoundMessage: "unbound",
        ResidentMessage: "resident",
        FailureMessagePrefix: "failed",
        FailureSummary: "export failed",
        TelemetryDomain: "agent",
        TelemetryFingerprint: "export-failed",
        ProcessFingerprint: "export");

    [Fact]
    public void OneShot_AnswersUsageNotBoundAndHeldWithSysexitsCodes_AndTakesTheLastFolderFlag()
    {
        var root = Directory.CreateTempSubdirectory("oneshot").FullName;
        try
        {
            var output = new StringWriter();
            Assert.Equal(64, OneShotFolderLock.TryAcquire(["--folder", Path.Combine(root, "missing")], output, Command, out var none));
            Assert.Null(none);
            Assert.Equal(64, OneShotFolderLock.TryAcquire(["--folder"], output, Command, out _));
            Assert.Equal(66, OneShotFolderLock.TryAcquire(["--folder", root], output, Command, out _));

            Directory.CreateDirectory(Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(root), "state"));
            string[] args = ["--folder", Path.Combine(root, "missing"), "--folder", root];
            Assert.Equal(0, OneShotFolderLock.TryAcquire(args, output, Command, out var held));
            using (held)
            {
                Assert.NotNull(held);
                Assert.Equal(75, OneShotFolderLock.TryAcquire(args, output, Command, out var second));
                Assert.Null(second);
            }
            Assert.Equal(0, OneShotFolderLock.TryAcquire(args, output, Command, out var again));
            again!.Dispose();
            Assert.Equal(["usage", "usage", "unbound", "resident"], output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
