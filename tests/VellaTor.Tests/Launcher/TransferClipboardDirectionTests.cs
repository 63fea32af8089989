using VellaTor.Launcher.Cross;
using Xunit;

namespace VellaTor.Tests.Launcher;

public sealed class TransferClipboardDirectionTests
{
    [Fact]
    public void ClipboardFromAnotherDeviceIsReceivedAndTheDirectionFiltersSplitTheRows()
    {
        var now = DateTimeOffset.UtcNow;
        ClipboardRecentEventDto Event(long id, string origin) =>
            new(id, "linux", origin, "text/plain", now, 5, 0, false, "c" + id, 1, ["other"]);
        var rows = TransferActivityProjection.BuildClipboardRows(
            new ClipboardRecentResponse(10, [Event(1, "other"), Event(2, "this")], []),
            "this", device => device, now);

        var received = Assert.Single(TransferActivityProjection.Filter(rows, null, TransferDirection.Received));
        Assert.Equal("clipboard:1", received.Id);
        Assert.True(received.IsReceived);
        Assert.Equal("clipboard:2", Assert.Single(TransferActivityProjection.Filter(rows, null, TransferDirection.Sent)).Id);
    }
}
