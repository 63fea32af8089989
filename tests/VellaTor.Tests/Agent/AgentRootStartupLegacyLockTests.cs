/*
 * Checks the outcomes of AgentRootStartup.HoldLegacyServiceLock as a legacy tree is built up step
 * by step in a temporary folder. The call first sees no tree, then a state folder with no lock
 * file, then a lock file that another stream holds open, and finally a free lock file that the
 * call takes and holds.
 */
using VellaTor.Core.Paths;
using Xunit;

namespace VellaTor.Tests.Agent;

public sealed class AgentRootStartupLegacyLockTests
{
    [Fact]
    public void LegacyLock_HeldByARunningLegacyAgent_IsReported_AndTakenOnceFree()
    {
        var folder = Directory.CreateTempSubdirectory("legacy-lock").FullName;
        try
        {
            var serviceRoot = Path.Combine(folder, ".service");
            Assert.Equal(LegacyServiceLock.NoLegacyTree, AgentRootStartup.HoldLegacyServiceLock(folder, serviceRoot, out _));

            var lockPath = Path.Combine(folder, ".vellator", "state", "agent.lock");
            Directory.CreateDirectory(Path.GetDirectoryName(lockPath)!);
            Assert.Equal(LegacyServiceLock.NoLegacyLock, AgentRootStartup.HoldLegacyServiceLock(folder, serviceRoot, out _));

            File.WriteAllText(lockPath, "");
            // An open stream with FileShare.None keeps the empty lock file busy, so the call must
            // report HeldByLegacyAgent and give back no handle.
            using (new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.Equal(LegacyServiceLock.HeldByLegacyAgent, AgentRootStartup.HoldLegacyServiceLock(folder, serviceRoot, out var none));
                Assert.Null(none);
            }

            // Once that stream is disposed, the same file is free, so the call returns Held with a
            // non-null handle, which the using then disposes.
            Assert.Equal(LegacyServiceLock.Held, AgentRootStartup.HoldLegacyServiceLock(folder, serviceRoot, out var held));
            using (held)
                Assert.NotNull(held);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
