/*
 * Covers clipboard rows in the Transfers view. Once a preview loader is configured, the row's note
 * gives way to the preview. The preview loads once on expansion and is dropped on collapse.
 * Retiring the row's clipboard actions hides the preview, brings the note back and cancels its
 * action token. The format label follows the content type. BuildClipboardRows marks a copy from
 * another device as received and this device's own copy as sent.
 */
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher;

public sealed class TransferClipboardPreviewTests
{
    [Fact]
    public async Task OpeningTheRowLoadsThePreviewInPlaceOfTheNote_AndRetiringBringsTheNoteBack()
    {
        var vm = new TransferViewModel { DetailsText = "note" };
        var loads = 0;
        // The loader counts its calls so the test can check that expanding loads exactly once.
        vm.ClipboardPreview.Configure(_ =>
        {
            loads++;
            return Task.FromResult(ClipboardHistoryPreview.PlainText("copied text"));
        }, CancellationToken.None);

        // With a preview configured, the note is empty, yet the row still reports detail content.
        Assert.Equal("", vm.DetailsNote);
        Assert.True(vm.HasDetailContent);

        // The row's details are expanded before SetExpandedAsync asks for the load.
        vm.IsDetailsExpanded = true;
        await vm.ClipboardPreview.SetExpandedAsync(true);
        Assert.Equal(1, loads);
        Assert.Equal("copied text", vm.ClipboardPreview.Preview?.Text);

        // Collapsing the row's details clears the loaded preview at once.
        vm.IsDetailsExpanded = false;
        Assert.Null(vm.ClipboardPreview.Preview);

        vm.RetireClipboardHistoryActions();
        Assert.False(vm.ClipboardPreview.IsVisible);
        Assert.Equal("note", vm.DetailsNote);
        Assert.True(vm.ClipboardHistoryActionToken.IsCancellationRequested);
    }

    [Fact]
    public void ClipboardRowsNameTheirFormat()
    {
        Assert.Equal("Image", new TransferViewModel { ClipboardContentType = "image/png" }.ClipboardFormatLabel);
        Assert.Equal("Formatted text", new TransferViewModel { ClipboardContentType = "text/html" }.ClipboardFormatLabel);
        Assert.Equal("Text", new TransferViewModel { ClipboardContentType = "text/plain" }.ClipboardFormatLabel);
    }

    [Fact]
    public void AnotherDevicesCopyIsAReceivedRowFromIt_AndThisDevicesOwnIsSent()
    {
        var now = DateTimeOffset.UtcNow;
        // Builds a 4-byte plain-text copy event with the given id and origin device; all other
        // fields are fixed.
        ClipboardRecentEventDto Copy(long id, string origin) =>
            new(id, "linux", origin, "text/plain", now, 4, 0, false, "c" + id, 0);
        // "alpha" is this device, and the label delegate maps "bravo" to "Bravo". Events are
        // listed newest id first, and the rows keep that order, so row 0 is bravo's copy.
        var rows = TransferActivityProjection.BuildClipboardRows(
            new ClipboardRecentResponse(50, [Copy(2, "bravo"), Copy(1, "alpha")], []),
            "alpha", id => id == "bravo" ? "Bravo" : id, now);

        Assert.True(rows[0].IsReceived);
        Assert.Equal("From Bravo", rows[0].DeviceLabel);
        Assert.True(rows[1].IsSent);
        // Filtering by the Received direction with no other filter keeps only bravo's row.
        Assert.Equal([rows[0]], TransferActivityProjection.Filter(rows, null, TransferDirection.Received));
    }
}
