/*
 * Checks that a process holding SingleInstanceGuard for a unique mutex name receives every link
 * sent with TryForwardUrl. Each link is forwarded right after a client has connected to the
 * guard's pipe and closed without writing. The pattern runs 20 times, with a 3-second wait for
 * each link.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using VellaTor.Launcher.Cross;
using Xunit;

namespace VellaTor.Tests.Launcher;

public class SingleInstanceGuardTests
{
    [Fact]
    public void ForwardedLinks_ReachTheRunningInstance_EachRightAfterASecondStartsProbe()
    {
        // A fresh GUID in the mutex name keeps this guard apart from other test runs and from a
        // running launcher.
        var mutexName = "VellaTor.Tests.SingleInstance." + Guid.NewGuid().ToString("N");
        using var guard = SingleInstanceGuard.TryAcquire(mutexName)!;
        // BlockingCollection lets the test wait for each link with a timeout instead of polling.
        var received = new BlockingCollection<string>();
        guard.UrlReceived += received.Add;
        guard.StartListening();

        for (var i = 0; i < 20; i++)
        {
            // A second start probes the pipe (connects, writes nothing), then hands its link over.
            using (var probe = new NamedPipeClientStream(".", SingleInstanceGuard.GetPipeName(mutexName), PipeDirection.Out))
                probe.Connect(500);
            var link = $"vellator://auth?authId=a{i}&secret=s";
            Assert.True(SingleInstanceGuard.TryForwardUrl(link, mutexName));
            // A timeout here means the probe's empty connection swallowed the link that followed
            // it.
            Assert.True(received.TryTake(out var got, TimeSpan.FromSeconds(3)), $"link {i} was lost");
            Assert.Equal(link, got);
        }
    }
}
