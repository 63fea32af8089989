/*
 * Checks that browsing stays allowed while at least one approved root still exists, and is blocked
 * once none does. It also checks that a permission failure wrapped inside an IOException still
 * yields the permission advice.
 */
using VellaTor.Agent.RemoteAccess;
using Xunit;

namespace VellaTor.Tests.Engine;

public class BrowseRootTests
{
    [Fact]
    public void BlockingError_AllowsBrowseWhileAnyApprovedRootIsReadable()
    {
        var ready = Directory.CreateTempSubdirectory("browse-root-").FullName;
        // This path is never created, so it plays the part of a root that was moved or deleted.
        var gone = Path.Combine(ready, "moved-away");
        try
        {
            Assert.Null(BrowseRootMonitor.BlockingError([gone, ready]));
            Assert.StartsWith("BROWSE_ROOT_MISSING", BrowseRootMonitor.BlockingError([gone]));
        }
        finally
        {
            Directory.Delete(ready, recursive: true);
        }
    }

    [Fact]
    public void ErrorMessage_PermissionDeniedGetsThePermissionAdvice()
    {
        var message = RemoteBrowseErrorMessage.For(new IOException("wrapped", new UnauthorizedAccessException()), isMacOS: false);
        Assert.Contains("denied access", message);
    }
}
